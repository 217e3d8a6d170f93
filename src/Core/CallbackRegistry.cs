/*
 * Keeps at most one callback per plugin GUID in a list ordered by first registration, and invokes
 * them one at a time through Call. Callers take a Snapshot, loop over that copy, and pass each
 * entry to Call together with a fallback value. A throw then becomes that fallback, and the
 * failure is logged only the first time that entry throws. Because the Reported flag lives on the
 * Entry, replacing a callback with Set creates a fresh Entry and re-enables reporting for the new
 * callback.
 */
using System;
using System.Collections.Generic;

namespace PeglinQuickRestart.Core;

/// <summary>
/// Callbacks other plugins registered, keyed by the registering plugin's GUID.
///
/// Each plugin has <i>one</i> callback per kind. Registering again replaces the previous
/// one in place, so a plugin that registers repeatedly needs no teardown logic. Passing
/// null or calling Remove takes the callback out.
///
/// Callbacks are snapshotted before being called, so a handler that registers or
/// removes a callback while it runs changes the next call, not the current one. A
/// throwing callback is logged once (telling the user which plugin to contact), and the
/// caller falls back to its own default for that call. Other plugins' callbacks are
/// unaffected.
/// </summary>
public sealed class CallbackRegistry<T> where T : class
{
    /// <summary>
    /// _kind only labels log messages, such as "restart handler". _log may be null, and then
    /// failures and ignored registrations go unlogged.
    /// </summary>
    private readonly string _kind;
    private readonly Action<string>? _log;
    private readonly List<Entry> _entries = [];

    public CallbackRegistry(string kind, Action<string>? log)
    {
        _kind = kind;
        _log = log;
    }

    public int Count => _entries.Count;

    /// <summary>Sets the callback a plugin contributes. Pass null to remove it.</summary>
    public void Set(string guid, T? callback)
    {
        if (string.IsNullOrEmpty(guid))
        {
            _log?.Invoke("Ignored a " + _kind + " registered without a plugin GUID.");
            return;
        }

        // Gives -1 when this plugin has nothing registered yet. Example: A then B register, then A
        // registers again; index is 0, so A keeps first place ahead of B.
        int index = _entries.FindIndex(e => e.Guid == guid);
        if (callback is null)
        {
            if (index >= 0)
                _entries.RemoveAt(index);
            return;
        }

        var entry = new Entry(guid, callback);
        if (index >= 0)
            _entries[index] = entry; // replaces in place, keeping registration order
        else
            _entries.Add(entry);
    }

    /// <summary>
    /// A GUID with nothing registered is a no-op. Set never stores two entries for one GUID, so at
    /// most one entry is removed.
    /// </summary>
    public void Remove(string guid) => _entries.RemoveAll(e => e.Guid == guid);

    /// <summary>The callbacks to use for one invocation round, oldest first.</summary>
    public IReadOnlyList<Entry> Snapshot() => [.. _entries];

    /// <summary>
    /// Invokes one callback, turning a throw into <paramref name="noOpinion"/> after logging it once.
    /// </summary>
    public TResult Call<TResult>(Entry entry, Func<T, TResult> invoke, TResult noOpinion)
    {
        try
        {
            return invoke(entry.Callback);
        }
        catch (Exception ex)
        {
            // Reported is kept per Entry, so a callback that throws on every call is logged once.
            // A later Set builds a new Entry with the flag cleared.
            if (!entry.Reported)
            {
                entry.Reported = true;
                _log?.Invoke("The " + _kind + " from " + entry.Guid + " threw and is being ignored: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
            return noOpinion;
        }
    }

    public sealed class Entry
    {
        internal Entry(string guid, T callback)
        {
            Guid = guid;
            Callback = callback;
        }

        public string Guid { get; }
        public T Callback { get; }
        internal bool Reported { get; set; }
    }
}
