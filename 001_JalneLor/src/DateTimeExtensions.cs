namespace JalneLor
{
    internal static class DateTimeExtensions
    {
        // the ticks serve as encryption salts: whole milliseconds survive every database's round trip
        internal static DateTime RoundToMilliseconds(this DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, time.Kind);
        }
    }
}
