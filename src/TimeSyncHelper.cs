using System;
using System.Runtime.InteropServices;

namespace SmartClass_Student_AGENT
{
    public static class TimeSyncHelper
    {
        /// <summary>
        /// Field order and ushort widths must match the Win32 SYSTEMTIME layout field for field.
        /// Reordering or resizing any field would scramble the date that reaches the kernel.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Milliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SYSTEMTIME time);

        /// <summary>
        /// Sets the clock from unix seconds (UTC). The reason is "" on success, else why it failed.
        /// </summary>
        public static bool SetSystemTimeFromUnix(long unixSeconds, out string reason)
        {
            reason = "";

            try
            {
                DateTime utc;
                try
                {
                    // Seconds outside the DateTimeOffset range (years 1 to 9999) throw here. For
                    // example, long.MaxValue is reported as "Timestamp mimo rozsah".
                    utc = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
                }
                catch (ArgumentOutOfRangeException)
                {
                    reason = "Timestamp mimo rozsah";
                    return false;
                }

                // Milliseconds stays zero, so the clock is set to a whole second.
                SYSTEMTIME time = new SYSTEMTIME();
                time.Year = (ushort)utc.Year;
                time.Month = (ushort)utc.Month;
                time.DayOfWeek = (ushort)utc.DayOfWeek;
                time.Day = (ushort)utc.Day;
                time.Hour = (ushort)utc.Hour;
                time.Minute = (ushort)utc.Minute;
                time.Second = (ushort)utc.Second;

                // SetSystemTime takes UTC, which is why the UtcDateTime is used above.
                if (!SetSystemTime(ref time))
                {
                    // GetLastWin32Error is meaningful only because the import sets SetLastError =
                    // true.
                    reason = "SetSystemTime selhal, Win32 chyba " + Marshal.GetLastWin32Error();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                AgentLogger.Log("SYNC CLOCK ERROR : " + ex.Message);
                return false;
            }
        }
    }
}
