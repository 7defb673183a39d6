// A stand-in of the game's client API: no GPU; the render API records what each RenderMesh drew.
using ProtoBuf;

namespace Vintagestory.API.Client;

public enum EnumShaderType { FragmentShader, VertexShader }
public enum EnumDrawMode { Lines = 1 }

public interface IClientPlayer : IPlayer { }

public class IClientWorldAccessor(ICoreAPI api, GameHost host) : IWorldAccessor(api, host) { public IClientPlayer Player { get; internal set; } }

public class IClientEventAPI : IEventAPI { public ActionBoolReturn ReloadShader; }

public class IClientNetworkChannel(string name, GameHost host)
{
    public IClientNetworkChannel RegisterMessageType<T>() => this;
    public void SendPacket<T>(T message)
    {
        using MemoryStream stream = new();
        Serializer.Serialize(stream, message);
        stream.Position = 0;
        // The packet goes through protobuf and reaches the server handler before SendPacket
        // returns. In the game it travels over the network and the server handles it later.
        host.Sapi.Network.Channels[name].Receive(host.Player, Serializer.Deserialize<T>(stream));
    }
}

public class IClientNetworkAPI(GameHost host)
{
    private readonly Dictionary<string, IClientNetworkChannel> channels = new();
    public IClientNetworkChannel RegisterChannel(string channelName) => channels[channelName] = new(channelName, host);
    public IClientNetworkChannel GetChannel(string channelName) => channels.GetValueOrDefault(channelName);
}

public class IShader { public string Code { get; set; } }

public class IShaderProgram(IRenderAPI render)
{
    public IShader VertexShader { get; set; }
    public IShader FragmentShader { get; set; }
    public Dictionary<string, object> Uniforms { get; } = new();
    /// <summary>
    /// Returns true when both shader sources are non-empty. The game compiles the GLSL and gives
    /// false on errors.
    /// </summary>
    public bool Compile() => !string.IsNullOrEmpty(VertexShader?.Code) && !string.IsNullOrEmpty(FragmentShader?.Code);
    public void Use() => render.CurrentActiveShader = this;
    public void Stop() => render.CurrentActiveShader = null;
    public void UniformMatrix(string uniformName, float[] matrix) => Uniforms[uniformName] = matrix;
}

public class IShaderAPI(IRenderAPI render)
{
    public Dictionary<string, IShaderProgram> Programs { get; } = new();
    public IShaderProgram NewShaderProgram() => new(render);
    /// <summary>
    /// The shader type is ignored here, whereas the game creates a shader of that type.
    /// </summary>
    public IShader NewShader(EnumShaderType shaderType) => new();
    public int RegisterMemoryShaderProgram(string name, IShaderProgram program) { Programs[name] = program; return Programs.Count; }
}

public class MeshData
{
    public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true) { }
    public List<float> xyz = new();
    public List<int> Indices = new();
    public EnumDrawMode mode;
    public void AddVertexSkipTex(float x, float y, float z, int color = -1) => xyz.AddRange([x, y, z]);
    public void AddIndex(int index) => Indices.Add(index);
}

public record MeshRef(MeshData Data);

public class IRenderAPI
{
    public List<MeshRef> Meshes { get; } = new();
    public List<(float[] Xyz, IShaderProgram Program, Dictionary<string, object> Uniforms)> Drawn { get; } = new();
    public IShaderProgram CurrentActiveShader { get; internal set; }
    public float[] CurrentProjectionMatrix { get; } = new float[16];
    public float[] CameraMatrixOriginf { get; } = new float[16];
    public MeshRef UploadMesh(MeshData data) { Meshes.Add(new(data)); return Meshes[^1]; }
    public void DeleteMesh(MeshRef vao) => Meshes.Remove(vao);
    public void RenderMesh(MeshRef meshRef) => Drawn.Add((meshRef.Data.xyz.ToArray(), CurrentActiveShader, new(CurrentActiveShader.Uniforms)));
}

public class ICoreClientAPI : ICoreAPI
{
    internal ICoreClientAPI(string folder, GameHost host) : base(EnumAppSide.Client, folder)
    {
        base.World = new IClientWorldAccessor(this, host);
        Network = new(host);
        Shader = new(Render);
    }
    public new IClientWorldAccessor World => (IClientWorldAccessor)base.World;
    public IClientNetworkAPI Network { get; }
    public IClientEventAPI Event { get; } = new();
    public IRenderAPI Render { get; } = new();
    public IShaderAPI Shader { get; }
    public void RegisterEntityRendererClass(string className, Type rendererType) => ClassRegistry.Types[className] = rendererType;
}
