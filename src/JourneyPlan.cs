/*
 * Schedules and describes journeys that run for Duration after a start time, all times being
 * millisecond counts on the thirty-minute grid. JourneySchedule keeps one Active plan and the next
 * slot. Tick ends, expires and starts scheduled journeys, Preview starts an immediate one, and
 * Cancel clears it.
 */
namespace evveZo.Desktop;

sealed record JourneyPlan(string Id, long StartsAt)
{
    internal const int Duration = 240000;
    internal object Message => new { type = "journey-state", id = Id, startsAt = StartsAt, duration = Duration };
}

// Schedules recurring journeys. The first slot is aligned twelve minutes after the UTC epoch, which stays on
// the same thirty-minute grid across Middle-European winter and summer time. The rule is interpreted in UTC.
sealed class JourneySchedule(long now) {
    internal const int Interval = 1_800_000;
    internal const int Offset = 720_000;
    internal const int Lead = 1_500;
    long nextSlot = Following(now);
    internal JourneyPlan? Active { get; private set; }
    internal long NextSlot => nextSlot;
    /// <summary>
    /// Returns the first slot strictly after time: for 1,000,000, (1,000,000 − 720,000) / 1,800,000
    /// floors to 0, giving 2,520,000, and a time exactly on a slot yields the following one.
    /// </summary>
    static long Following(long time) => (long)Math.Floor((time - Offset) / (double)Interval) * Interval + Offset + Interval;

    internal (JourneyPlan? started, string? expired, bool ended) Tick(long time, bool ready, bool automatic = true) {
        string? expired = null;
        var ended = false;
        // Only a journey dropped because ready went false is reported as expired; one that ran its
        // full Duration just ends.
        if (Active is not null && (!ready || time >= Active.StartsAt + JourneyPlan.Duration)) {
            if (!ready) expired = Active.Id;
            Active = null;
            ended = true;
        }
        // Skips passed slots, so a journey starts only while time is within Lead before nextSlot,
        // and a slot first seen at or after its start is dropped.
        if (time >= nextSlot) nextSlot = Following(time);
        if (automatic && ready && Active is null && time >= nextSlot - Lead) {
            // Hashing the slot time gives every schedule that starts this slot the same id.
            var hash = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes("evvezo-journey:" + nextSlot));
            Active = new(Convert.ToHexString(hash).ToLowerInvariant()[..32], nextSlot);
            nextSlot += Interval;
            return (Active, expired, true);
        }
        return (null, expired, ended);
    }

    internal JourneyPlan? Preview(long time, bool ready) {
        // A finished journey still held in Active is replaced here, and the new one starts Lead
        // after now with a random id.
        if (!ready || Active is not null && time < Active.StartsAt + JourneyPlan.Duration) return null;
        return Active = new(Guid.NewGuid().ToString("N"), time + Lead);
    }

    internal string? Cancel() {
        var id = Active?.Id;
        Active = null;
        return id;
    }
}
