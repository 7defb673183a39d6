// A stand-in of the game's server API.
namespace Vintagestory.API.Server;

public delegate void PlayerDelegate(IServerPlayer byPlayer);
public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

public interface IServerPlayer : IPlayer { void BroadcastPlayerData(bool sendInventory = false); }

public class IServerEventAPI : IEventAPI
{
    public PlayerDelegate PlayerNowPlaying, PlayerDisconnect;
    public Action<IServerPlayer, ActiveSlotChangeEventArgs> AfterActiveSlotChanged;
}

public class IServerNetworkChannel
{
    private readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = new();
    /// <summary>
    /// Registers nothing, so handlers and packets work for any type here; the game needs each
    /// message type registered on the channel before it is used.
    /// </summary>
    public IServerNetworkChannel RegisterMessageType<T>() => this;
    public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> messageHandler) { handlers[typeof(T)] = (player, packet) => messageHandler(player, (T)packet); return this; }
    internal void Receive(IServerPlayer fromPlayer, object packet) => handlers[packet.GetType()](fromPlayer, packet);
}

public class IServerNetworkAPI
{
    internal readonly Dictionary<string, IServerNetworkChannel> Channels = new();
    public IServerNetworkChannel RegisterChannel(string channelName) => Channels[channelName] = new();
}

public class ICoreServerAPI : ICoreAPI
{
    internal ICoreServerAPI(string folder, GameHost host) : base(EnumAppSide.Server, folder) { World = new IWorldAccessor(this, host); }
    public IServerNetworkAPI Network { get; } = new();
    public IServerEventAPI Event { get; } = new();
}
