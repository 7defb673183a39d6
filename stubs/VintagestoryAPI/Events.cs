// A stand-in of the game's event API, run from the host's tick.
namespace Vintagestory.API.Common;

public delegate bool ActionBoolReturn();

public class IEventAPI
{
    private readonly Dictionary<long, (Action<float> Action, int Interval, long Due, bool Once)> timers = new();
    private long lastId, now;
    private long Add(Action<float> action, int interval, int delay, bool once) { timers[++lastId] = (action, interval, now + delay, once); return lastId; }
    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => Add(onGameTick, millisecondInterval, millisecondInterval + initialDelayOffsetMs, false);
    public void UnregisterGameTickListener(long listenerId) => timers.Remove(listenerId);
    public long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay) => Add(OnTimePassed, millisecondDelay, millisecondDelay, true);
    internal void Advance(int milliseconds)
    {
        now += milliseconds;
        foreach ((long id, var timer) in timers.Where(t => t.Value.Due <= now).ToList())
        {
            if (timer.Once) timers.Remove(id); else timers[id] = timer with { Due = now + timer.Interval };
            // Each callback gets its nominal interval in seconds as dt, not the time actually
            // elapsed as in the game.
            timer.Action(timer.Interval / 1000f);
        }
    }
}
