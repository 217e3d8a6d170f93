/*
 * Puts three CallbackRegistry instances (handlers, blockers and listeners) behind one facade keyed
 * by plugin GUID. Blockers and handlers are asked in registration order, and the first to answer
 * yes decides. Listeners are all called after a restart. A shared _asking flag guards IsBlocked
 * and FindHandler: a callback that calls back into either while it is being asked gets false or
 * null instead of recursing. RemoveAll clears one plugin from all three registries.
 */
using System;

namespace PeglinQuickRestart.Core;

/// <summary>
/// How other plugins take part in this mod's restart.
///
/// A handler takes the restart over while it says it can, for a screen of its own. A blocker
/// keeps the restart from firing while it asks to. A listener is told whenever a restart was
/// started or handed over. Without any of these, this mod's restart runs normally.
///
/// Handlers, blockers and listeners each keep one callback per plugin and snapshot before
/// invoking, so a callback that registers or removes one while it runs changes the next round
/// rather than this one. A callback that throws is logged once and counts as having no opinion.
/// One plugin's failure never reaches another's, or this mod's own restart.
/// </summary>
public sealed class RestartRegistry
{
    private readonly CallbackRegistry<Handler> _handlers;
    private readonly CallbackRegistry<Func<bool>> _blockers;
    private readonly CallbackRegistry<Action<string>> _listeners;
    /// <summary>
    /// Shared by the blocker and handler queries. While IsBlocked is running, AnyCanHandle and
    /// TryHandle also find no handler, and the reverse holds as well.
    /// </summary>
    private bool _asking;

    public RestartRegistry(Action<string>? log)
    {
        _handlers = new CallbackRegistry<Handler>("restart handler", log);
        _blockers = new CallbackRegistry<Func<bool>>("restart blocker", log);
        _listeners = new CallbackRegistry<Action<string>>("restart listener", log);
    }

    public void SetListener(string guid, Action<string>? listener) => _listeners.Set(guid, listener);

    /// <summary>Tells every plugin a restart happened, with the hold or hotkey that asked for it.</summary>
    public void NotifyRestart(string source)
    {
        // Listeners return nothing, so the lambda returns true only to fit Call's result type.
        // Every listener in the snapshot is called, even after an earlier one threw.
        foreach (CallbackRegistry<Action<string>>.Entry entry in _listeners.Snapshot())
            _listeners.Call(entry, listener => { listener(source); return true; }, false);
    }

    /// <summary>
    /// If either delegate is null, Set receives null and removes any handler this GUID had, so no
    /// half-built handler is ever stored.
    /// </summary>
    public void RegisterHandler(string guid, Func<bool> canHandle, Action restart)
        => _handlers.Set(guid, canHandle is null || restart is null ? null : new Handler(canHandle, restart));

    /// <summary>
    /// A null block reaches Set as null and removes this plugin's blocker.
    /// </summary>
    public void SetBlocker(string guid, Func<bool> block) => _blockers.Set(guid, block);

    public void RemoveAll(string guid)
    {
        _handlers.Remove(guid);
        _blockers.Remove(guid);
        _listeners.Remove(guid);
    }

    /// <summary>True while any blocker asks to keep the restart from firing.</summary>
    public bool IsBlocked()
    {
        if (_asking)
            return false; // a callback asking back in mid-decision gets no answer
        _asking = true;
        try { return AnyBlocker(); }
        finally { _asking = false; }
    }

    private bool AnyBlocker()
    {
        foreach (CallbackRegistry<Func<bool>>.Entry entry in _blockers.Snapshot())
        {
            // A throwing blocker yields false here and so does not block. The loop stops at the
            // first blocker that returns true.
            if (_blockers.Call(entry, block => block(), false))
                return true;
        }
        return false;
    }

    /// <summary>True while some plugin's handler says it can take the restart over.</summary>
    public bool AnyCanHandle() => FindHandler() is not null;

    /// <summary>
    /// Hands the restart to the first registered handler that says it can take it.
    ///
    /// A handler whose restart throws still counts as having taken it.
    /// </summary>
    /// <returns>True if a handler took it; the caller restarts normally when this is false.</returns>
    public bool TryHandle()
    {
        CallbackRegistry<Handler>.Entry? entry = FindHandler();
        if (entry is null)
            return false;
        // The fallback true makes a throwing Restart still count as handled, so Decide returns
        // Handled and does not also start this mod's own teardown.
        _handlers.Call(entry, handler => { handler.Restart(); return true; }, true);
        return true;
    }

    private CallbackRegistry<Handler>.Entry? FindHandler()
    {
        if (_asking)
            return null; // a callback asking this mid-decision must not restart twice
        _asking = true;
        try { return FirstHandler(); }
        finally { _asking = false; }
    }

    private CallbackRegistry<Handler>.Entry? FirstHandler()
    {
        foreach (CallbackRegistry<Handler>.Entry entry in _handlers.Snapshot())
        {
            // Handlers are asked in snapshot order. A throwing CanHandle counts as false, so the
            // next handler is tried.
            if (_handlers.Call(entry, handler => handler.CanHandle(), false))
                return entry;
        }
        return null;
    }

    private sealed class Handler
    {
        public Handler(Func<bool> canHandle, Action restart)
        {
            CanHandle = canHandle;
            Restart = restart;
        }

        public Func<bool> CanHandle { get; }
        public Action Restart { get; }
    }
}
