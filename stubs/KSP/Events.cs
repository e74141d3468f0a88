// Stand-in for the game's events: GameEvents, the event kinds EventVoid and EventData<T>, and
// EventReport. A plain stand-in holding only what the add-on and the start use.
using System;
using System.Collections.Generic;

// An event without data: handlers are called in the order they were added.
public class EventVoid
{
    readonly List<Action> handlers = new List<Action>();

    public void Add(Action handler)
    {
        handlers.Add(handler);
    }

    // Handlers added while it fires take effect from the next firing.
    public void Fire()
    {
        foreach (Action handler in handlers.ToArray()) handler();
    }
}

// An event carrying one value to its handlers.
public class EventData<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();

    public void Add(Action<T> handler)
    {
        handlers.Add(handler);
    }

    public void Remove(Action<T> handler)
    {
        handlers.Remove(handler);
    }

    public void Fire(T data)
    {
        foreach (Action<T> handler in handlers.ToArray()) handler(data);
    }
}

// What happened in flight, and to which part.
public class EventReport
{
    public Part origin;

    public EventReport(Part origin)
    {
        this.origin = origin;
    }
}

public static class GameEvents
{
    public static readonly EventData<EventReport> onCrashSplashdown = new EventData<EventReport>();
    public static readonly EventVoid onGamePause = new EventVoid();
    public static readonly EventVoid onGameUnpause = new EventVoid();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}
