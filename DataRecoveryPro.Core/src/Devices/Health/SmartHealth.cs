namespace DataRecoveryPro.Core.Devices.Health;

/// <summary>
/// Collapses raw SMART attribute values into a single 1..100 health percentage for display. Pure logic --
/// everything after reading the attributes.
/// </summary>
public static class SmartHealth
{
    // The attribute ids folded into the health score.
    private const byte Reallocated = 5;
    private const byte ReallocationEvents = 196;
    private const byte PendingSectors = 197;
    private const byte OfflineUncorrectable = 198;
    private const byte ReportedUncorrectable = 187;

    // "Life remaining" attribute ids, in the order they are tried.
    private static readonly byte[] LifeRemainingIds = [231, 233, 232, 202, 180];

    /// <summary>
    /// Returns the 1..100 health percentage for the disk as a whole, or <c>null</c> when the list is empty or
    /// holds nothing to score.
    /// </summary>
    public static int? Evaluate(IReadOnlyList<SmartReading> attributes)
    {
        if (attributes is null || attributes.Count == 0)
        {
            return null;
        }

        // 1. A "life remaining" counter, where present, is the drive's own normalised answer (vendors use
        //    several ids, hence an ordered fallback).
        foreach (byte id in LifeRemainingIds)
        {
            // The outer loop order sets the priority. Only the first matching id in
            // LifeRemainingIds that has a usable value wins, whatever order the readings arrive
            // in.
            foreach (SmartReading attribute in attributes)
            {
                if (attribute.Id != id)
                {
                    continue;
                }

                int value = attribute.Current;
                if (value > 0 && value <= 100) // some SSDs report a negative or zero counter
                {
                    // An out-of-range value falls through to the next id in the list rather than
                    // ending the search.
                    return attribute.Current;
                }
            }
        }

        // 2. Otherwise, a defect attribute whose normalised value has reached its threshold means the drive
        //    is failing.
        bool sawDefectAttribute = false;
        foreach (SmartReading attribute in attributes)
        {
            if (!IsDefectAttribute(attribute.Id))
            {
                continue;
            }

            sawDefectAttribute = true;
            // A threshold of 0 is skipped so a zero threshold never triggers a failure. A current
            // value of 0 is skipped so a reading of 0 is never treated as having crossed the
            // threshold.
            if (attribute.Threshold > 0 && attribute.Current > 0 && attribute.Current <= attribute.Threshold)
            {
                return 1;
            }
        }

        // With no defect attribute present, every raw count would read 0 and the score would be a
        // misleading 100, so null is returned instead.
        if (!sawDefectAttribute)
        {
            return null; // nothing to score
        }

        // 3. Otherwise score the defect attributes' raw counts -- a clean drive is 100, each attribute that
        //    reports a defect takes off its own points, and the result never drops below 1.
        long sectors = RawOf(attributes, Reallocated);
        long events = RawOf(attributes, ReallocationEvents);
        long pending = RawOf(attributes, PendingSectors);
        long offlineBad = RawOf(attributes, OfflineUncorrectable);
        long cablingBad = RawOf(attributes, ReportedUncorrectable);

        int health = 100;
        if (pending > 0)
        {
            // Each of pending and offline-uncorrectable costs between 26 and 60 points. Having
            // both at their caps alone takes health to -20, which the final clamp then lifts.
            health -= 25 + (int)Math.Min(35, pending);
        }

        if (offlineBad > 0)
        {
            health -= 25 + (int)Math.Min(35, offlineBad);
        }

        // Reallocated sectors are scored on a log scale, so a handful costs far less than thousands.
        if (sectors > 0)
        {
            // Worked example: 9 reallocated sectors gives 10 + 10 * log10(10) = 20 points off, and
            // 999 gives 10 + 30 = 40. The log term is capped at 40, so the most this attribute can
            // cost is 50.
            health -= 10 + (int)Math.Min(40, 10 * Math.Log10(sectors + 1));
        }

        // Each reallocation event takes off a point, up to ten.
        if (events > 0)
        {
            health -= (int)Math.Min(10L, events);
        }

        if (cablingBad > 0)
        {
            health -= (int)Math.Min(10L, cablingBad);
        }

        // The five penalties can total 180, so without this clamp a bad drive would go negative.
        // The floor of 1 keeps 1 as the lowest reported score, the same value step 2 returns for a
        // failing drive.
        return Math.Clamp(health, 1, 100);
    }

    /// <summary>
    /// Whether <paramref name="id"/> is one of the attribute ids this class folds into a single health score.
    /// </summary>
    private static bool IsDefectAttribute(byte id) => id is Reallocated or ReallocationEvents or PendingSectors or OfflineUncorrectable or ReportedUncorrectable;

    /// <summary>
    /// The raw value of the attribute with the given <paramref name="id"/>, or <c>0</c> when the disk did not
    /// report it.
    /// </summary>
    private static long RawOf(IReadOnlyList<SmartReading> attributes, byte id)
    {
        // If an id appears more than once, only its first reading is used.
        foreach (SmartReading attribute in attributes)
        {
            if (attribute.Id == id)
            {
                return attribute.Raw;
            }
        }

        return 0;
    }
}
