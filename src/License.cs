/*
 * The licence and the free trial, worked out as a pure function of the app's major version, the
 * key read from the settings, the trial start, the last time the app was seen running and the
 * clock. The trial runs TrialDays from its start; a clock set back before the last-seen time
 * counts as the last-seen time, so it gives no days back. This copy holds no data that could
 * verify a key, so Read accepts none and only the trial unlocks the paid tools.
 */
namespace CalvaVex;

/// <summary>Whether this copy may use the paid tools: licensed, in its free trial, or past it.</summary>
internal static class License
{
    /// <summary>The length of the free trial, counted from its start.</summary>
    public const int TrialDays = 30;

    /// <summary>
    /// The running copy's major version, which each trial start is kept under. Never below 1: a
    /// major below 1 means no licences written yet, and Evaluate then switches licensing off.
    /// </summary>
    public static int AppMajor { get; } = Math.Max(1, typeof(License).Assembly.GetName().Version?.Major ?? 1);

    /// <summary>What a licence state says: nothing yet, the trial, a licence, or the trial over.</summary>
    public enum Kind { None, Trial, Licensed, Expired }

    /// <summary>A state of the licence; Everything is the one gate the paid tools ask.</summary>
    public sealed record State(Kind Kind, int DaysLeft, bool Everything);

    /// <summary>
    /// A licence key that has been checked. Only Read could make one, and with nothing here to check
    /// a key against, it makes none.
    /// </summary>
    public sealed class Key
    {
        private Key() { }
    }

    /// <summary>The key the text holds, or null when it holds none — which, with no way here to
    /// verify a key, is every text.</summary>
    public static Key? Read(string? text) => null;

    /// <summary>
    /// The state for these facts. A missing trial start counts as a trial starting now; a clock
    /// earlier than lastSeen counts as lastSeen. A trial with part of a day left shows that day.
    /// </summary>
    public static State Evaluate(int appMajor, Key? key, DateTime? trialStart, DateTime? lastSeen, DateTime utcNow)
    {
        if (appMajor < 1) return new State(Kind.None, 0, true);
        if (key != null) return new State(Kind.Licensed, 0, true);
        var now = lastSeen is { } seen && seen > utcNow ? seen : utcNow;
        var left = ((trialStart ?? now).AddDays(TrialDays) - now).TotalDays;
        // Clamped to the trial's length, so a start after the clock gives no extra days either.
        var days = (int)Math.Min(TrialDays, Math.Ceiling(left));
        return days > 0 ? new State(Kind.Trial, days, true) : new State(Kind.Expired, 0, false);
    }
}
