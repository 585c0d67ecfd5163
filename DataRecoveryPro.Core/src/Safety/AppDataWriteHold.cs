namespace DataRecoveryPro.Core.Safety;

/// <summary>
/// The process-wide notion of whether the app's own working data is mid-write.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this is a static and not something each caller holds.</b> It can be
/// asked, cold, from any thread, by code that holds no reference to whichever
/// writer currently has the app's data open, so a process-wide hold is the
/// correct scope.
/// </para>
/// <para>
/// <b>Ownership is tracked per owner, not a bool that one owner assigns.</b>
/// A bool written by whichever holder finished last would release another
/// holder's hold. Each holder registers an owner instead; the hold lifts only
/// when the last one lets go.
/// </para>
/// </remarks>
public static class AppDataWriteHold
{
    // The owners that currently hold the hold. The set deduplicates, so an
    // owner registered twice still counts as one claim and one release lifts it.
    private static readonly HashSet<object> Holders = new();
    /// <summary>
    /// A Lock rather than a plain object monitor; EnterScope is not reentrant here, which is why
    /// nothing inside the section reads IsHeld or raises the event.
    /// </summary>
    private static readonly Lock Gate = new();

    /// <summary>
    /// Raised each time the hold becomes fully released — the last claim on it
    /// lifting — at most once per such transition.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>What the notification is for.</b> A caller that has to wait for the
    /// hold to lift can wait on this event instead of polling
    /// <see cref="IsHeld"/>, so it wakes the instant the last holder lets go.
    /// </para>
    /// <para>
    /// <b>Why releases land on this event and acquisitions do not.</b> The event
    /// fires only on the transition from held to not held; a call that releases
    /// an owner that was never held is not a release and raises nothing.
    /// </para>
    /// <para>
    /// <b>Delivery.</b> Raised <b>outside <see cref="Gate"/></b>, on whichever
    /// thread dropped the last claim: firing inside the lock would run the
    /// subscriber's code while this class's critical section is open, and a
    /// subscriber that reached back for <see cref="IsHeld"/> would take the same
    /// non-reentrant lock. Subscribers must marshal anything they need
    /// themselves rather than assume the raising thread.
    /// </para>
    /// <para>
    /// <b>Handler exceptions are swallowed.</b> A handler that throws must not
    /// unwind into the releasing holder's own cleanup. No subscriber can veto a
    /// release.
    /// </para>
    /// </remarks>
    public static event Action? Released;

    /// <summary>
    /// Whether any holder currently claims the hold.
    /// </summary>
    public static bool IsHeld
    {
        // Taken under the lock so the count is never read while another thread is mid-way through
        // adding or removing a holder.
        get { using var scope = Gate.EnterScope(); return Holders.Count > 0; }
    }

    /// <summary>
    /// Registers or releases <paramref name="owner"/>'s claim on the hold.
    /// </summary>
    /// <remarks>
    /// <paramref name="owner"/> is compared with its own equality, so distinct
    /// instances of a type that does not override Equals never release each
    /// other's hold.
    /// </remarks>
    public static void Set(object owner, bool held)
    {
        // A null owner is rejected up front because the set could not track its claim, and later
        // releases could never match it.
        ArgumentNullException.ThrowIfNull(owner);
        bool released;
        using (Gate.EnterScope())
        {
            // Capture the true→idle edge inside the critical section: after the
            // mutation below, "was held" is no longer observable any other way,
            // and reading IsHeld here would re-enter the non-reentrant lock.
            var wasHeld = Holders.Count > 0;
            // Add and Remove are no-ops for an owner already present or absent, so repeated calls
            // with the same flag never change the count twice.
            if (held) Holders.Add(owner);
            else Holders.Remove(owner);

            // An idempotent Set(owner, false) for an owner that was never held is
            // not a release — the transition has to be observed, not the verb.
            released = wasHeld && Holders.Count == 0;
        }

        // Outside the lock (see Released's remarks). A throwing handler must not
        // unwind into the holder's cleanup, so the invocation cannot propagate.
        if (released)
        {
            // A handler that subscribes or unsubscribes at this moment may or may not be called;
            // the null-conditional invoke reads the delegate once.
            try { Released?.Invoke(); }
            catch { /* a subscriber's failure never vetoes a release */ }
        }
    }

    /// <summary>
    /// Releases <b>every</b> claim on the hold at once.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>This preempts every holder, by design.</b> A holder whose write
    /// completes later finds its normal Set(owner, false) an idempotent no-op.
    /// </para>
    /// <para>
    /// <b>Event on the transition only — same rule as <see cref="Set"/>.</b> Fired
    /// only when the hold was actually held: an unconditional raise would wake a
    /// waiter whose predicate was already satisfied, for nothing.
    /// </para>
    /// </remarks>
    public static void ReleaseAll()
    {
        bool released;
        // Counting before clearing is what makes a call on an already empty hold raise nothing.
        using (Gate.EnterScope()) { released = Holders.Count > 0; Holders.Clear(); }
        if (released)
        {
            try { Released?.Invoke(); }
            catch { /* a subscriber's failure never vetoes a release */ }
        }
    }
}
