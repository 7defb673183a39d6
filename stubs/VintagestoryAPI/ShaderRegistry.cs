// A stand-in of the game's non-public shader registry, reached by reflection.
namespace Vintagestory.Client.NoObf;

public class ShaderRegistry
{
    static string HandleIncludes(IShaderProgram program, string code, HashSet<string> filenames) => code;
}
