/*
 * Holds a millisecond count taken from the high-resolution Stopwatch clock, and compares and adds
 * such counts by their raw value. A value of zero is reserved to mean unset.
 */
using System.Diagnostics;

/// <summary>
/// Milliseconds on a monotonic clock. Zero means unset.
/// </summary>
internal struct TimeStamp {
    public static readonly TimeStamp Zero = new TimeStamp(0);

    readonly ulong milliseconds;

    public TimeStamp(ulong milliseconds) {
        this.milliseconds = milliseconds;
    }

    public static TimeStamp Now() {
        // Ticks are converted to milliseconds, then 1 is added so a real reading can never equal
        // Zero. For example, 25,000,000 ticks at 10,000,000 per second gives 2500 + 1 = 2501.
        return new TimeStamp((ulong)(Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency) + 1);
    }

    /// <summary>
    /// Adds the raw counts, so a stamp plus a duration built with the ulong constructor gives a
    /// later stamp.
    /// </summary>
    public static TimeStamp operator +(TimeStamp a, TimeStamp b) {
        return new TimeStamp(a.milliseconds + b.milliseconds);
    }

    public static bool operator >(TimeStamp a, TimeStamp b) {
        return a.milliseconds > b.milliseconds;
    }

    public static bool operator <(TimeStamp a, TimeStamp b) {
        return a.milliseconds < b.milliseconds;
    }

    public static bool operator ==(TimeStamp a, TimeStamp b) {
        return a.milliseconds == b.milliseconds;
    }

    public static bool operator !=(TimeStamp a, TimeStamp b) {
        return a.milliseconds != b.milliseconds;
    }

    /// <summary>
    /// Agrees with the == operator, and with the hash below, which also uses only the count.
    /// </summary>
    public override bool Equals(object o) {
        return o is TimeStamp && ((TimeStamp)o).milliseconds == milliseconds;
    }

    public override int GetHashCode() {
        return milliseconds.GetHashCode();
    }
}
