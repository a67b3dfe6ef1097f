using System.Collections.Generic;

namespace SunscapeLib
{
    /// <summary>
    /// The device's clock alarms, read from the registry when the instance is made. The device
    /// keeps alarm N under HKCU\ControlPanel\Clock\AlarmN: Enabled, Time in minutes after
    /// midnight, Days with one bit a day (bit 0 Sunday) and Text.
    /// </summary>
    public class Alarms
    {
        private const string ClockKey = @"\ControlPanel\Clock\Alarm";
        private const int MinutesPerDay = 24 * 60;

        /// <summary>
        /// dayTranslator[j] is the Days bit of day j, Sunday 0, as in SYSTEMTIME.wDayOfWeek.
        /// </summary>
        public readonly int[] dayTranslator = { 1, 2, 4, 8, 16, 32, 64 };

        /// <summary>
        /// Alarm N's time in minutes after midnight: 450 is 7:30.
        /// </summary>
        public readonly int[] timeSet;

        /// <summary>
        /// The Days bit of the day on which alarm N fires next; 0 when it has no day.
        /// </summary>
        public readonly int[] daysSet;

        /// <summary>
        /// Alarm N's text.
        /// </summary>
        public readonly string[] textSet;

        /// <summary>
        /// The enabled alarm that fires next, later today included; -1 when none is on.
        /// </summary>
        public readonly int alarmIndex = -1;

        /// <summary>
        /// True while an enabled alarm's minute is the current minute on one of its days.
        /// </summary>
        public readonly bool alarmNow;

        public Alarms()
        {
            var now = new NativeMethods.SYSTEMTIME();
            NativeMethods.GetLocalTime(ref now);
            int nowMinute = now.wHour * 60 + now.wMinute;

            var times = new List<int>();
            var days = new List<int>();
            var texts = new List<string>();
            int nextOffset = int.MaxValue;

            for (int n = 0; Registry.KeyExists(Registry.HKCU, ClockKey + n); n++)
            {
                uint enabled = 0, time = 0, dayBits = 0;
                string text = null;
                Registry.GetDWORDValue(Registry.HKCU, ClockKey + n, "Enabled", ref enabled);
                Registry.GetDWORDValue(Registry.HKCU, ClockKey + n, "Time", ref time);
                Registry.GetDWORDValue(Registry.HKCU, ClockKey + n, "Days", ref dayBits);
                Registry.GetStringValue(Registry.HKCU, ClockKey + n, "Text", ref text);

                // The first of the coming days, today to the same day next week, on which the
                // alarm is set and its time is not yet past.
                int nextDay = 0;
                int offset = int.MaxValue;
                for (int d = 0; d <= 7; d++)
                {
                    int day = (now.wDayOfWeek + d) % 7;
                    int minutes = d * MinutesPerDay + (int) time - nowMinute;
                    if ((dayBits & this.dayTranslator[day]) != 0 && minutes >= 0)
                    {
                        nextDay = this.dayTranslator[day];
                        offset = minutes;
                        break;
                    }
                }

                if (enabled != 0 && offset < nextOffset)
                {
                    nextOffset = offset;
                    this.alarmIndex = n;
                }
                if (enabled != 0 && offset == 0)
                {
                    this.alarmNow = true;
                }

                times.Add((int) time);
                days.Add(nextDay);
                texts.Add(text);
            }

            this.timeSet = times.ToArray();
            this.daysSet = days.ToArray();
            this.textSet = texts.ToArray();
        }
    }
}
