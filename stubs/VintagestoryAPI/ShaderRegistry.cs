// A stand-in of the game's non-public shader registry, which the mod reaches by reflection.
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf;

public class ShaderRegistry
{
    // The rope shaders use no include directives, so the code comes back as it is.
    static string HandleIncludes(IShaderProgram program, string code, HashSet<string> filenames) => code;
}
