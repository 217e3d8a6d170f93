/*
 * Counts continuous hold time from per-frame calls and returns true exactly once per press, on the
 * update where the total reaches HoldSeconds. Releasing the key resets both the total and the
 * fired latch. The three-argument Update lets the caller zero the count whenever an attempt would
 * not be accepted, so a hold only starts counting again once it is allowed.
 */
using System;

namespace PeglinQuickRestart.Core;

/// <summary>
/// Fires once <see cref="HoldSeconds"/> of contiguous holding pass.
///
/// Losing the key for even one update zeroes the accumulator and re-arms the
/// timer, which is what makes "hold for 1 second" mean one second rather than
/// the sum of every press over a minute — and what keeps an attempt that just
/// got blocked (a run end starting) from landing on the next run.
/// </summary>
public sealed class HoldTimer
{
    private bool _fired;

    public HoldTimer(float holdSeconds)
    {
        // Negative values clamp to zero. With zero, the first held update fires, since Held >= 0
        // is true at once.
        HoldSeconds = Math.Max(0f, holdSeconds);
    }

    public float HoldSeconds { get; }

    /// <summary>Seconds of continuous holding accumulated so far.</summary>
    public float Held { get; private set; }

    /// <summary>0..1, for a progress readout.</summary>
    public float Progress => _fired ? 1f : (HoldSeconds <= 0f ? 0f : Math.Min(1f, Held / HoldSeconds));

    /// <summary>True once the key has been held for at least one step without firing yet.</summary>
    public bool Charging => Held > 0f && !_fired;

    /// <summary>
    /// Returns true on the single update where the hold completes.
    /// </summary>
    /// <param name="keyHeld">Whether the key is currently down.</param>
    /// <param name="deltaTime">Seconds since the last call.</param>
    public bool Update(bool keyHeld, float deltaTime)
    {
        return Update(keyHeld, allowed: true, deltaTime);
    }

    /// <param name="keyHeld">Whether the key is currently down.</param>
    /// <param name="allowed">False while an attempt would be rejected (mid-restart, run ended); holds restart.</param>
    /// <param name="deltaTime">Seconds since the last call.</param>
    public bool Update(bool keyHeld, bool allowed, float deltaTime)
    {
        if (!keyHeld)
        {
            Held = 0f;
            _fired = false; // re-arm after release
            return false;
        }

        // Checked before allowed, so once the timer has fired, nothing changes until the key is
        // released.
        if (_fired)
            return false; // already fired; wait for release

        if (!allowed)
        {
            Held = 0f; // a failed attempt restarts the whole countdown
            return false;
        }

        // Example: with HoldSeconds 1 and 0.4 s frames, Held goes 0.4, 0.8, 1.2, so the third held
        // update fires. A negative delta adds nothing.
        Held += Math.Max(0f, deltaTime);
        if (Held >= HoldSeconds)
        {
            _fired = true;
            return true;
        }
        return false;
    }
}
