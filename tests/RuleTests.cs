/*
 * Checks the formatting, mapping and decision rules behind the jobs by driving private members of
 * the live form on its own thread. A format field is swapped for a test string, the clock is set,
 * an update method is called, and the format is put back before the result is read. Each test
 * restores the fields and device state it changed, in finally where a failure could skip that,
 * because the form is shared with every other test. AppointmentOn and PaintGauge wrap the two
 * set-ups that recur.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SunscapeLib;
using Xunit;

namespace Sunscape.Tests
{
    /// <summary>
    /// The rules the jobs rest on, on the running program.
    /// </summary>
    public class RuleTests : OnProgram
    {
        public RuleTests(ProgramFixture program) : base(program)
        {
        }

        [Theory]
        [InlineData(12, 5, "12 12 05 pm PM")]
        [InlineData(0, 7, "0 00 07 am AM")]
        [InlineData(15, 30, "3 15 30 pm PM")]
        public void ClockLetters(int hour, int minute, string expected)
        {
            Assert.Equal(expected, this.Ui(() =>
            {
                var format = (string) this.TextField("clockText", "format");
                this.SetTextField("clockText", "format", "h H m i I");
                this.SetTime(new DateTime(2027, 3, 1, hour, minute, 0));
                // tmpMinute is set to 99, a minute no clock reaches, both before the update and
                // after the format is restored. Neither this update nor the program's next one
                // then finds the minute unchanged.
                this.Set("tmpMinute", (ushort) 99);
                this.Call("UpdateClockSafe");
                this.SetTextField("clockText", "format", format);
                this.Set("tmpMinute", (ushort) 99);
                return (string) this.Get("currentTime");
            }));
        }

        [Fact]
        public void DateLetters()
        {
            // In the format, d is the two-digit day, M the month name, m the two-digit month, w
            // the weekday name and y the full year.
            string date = this.Ui(() =>
            {
                var format = (string) this.TextField("dateText", "format");
                this.SetTextField("dateText", "format", "d M m w y");
                this.Call("UpdateOfficeSafe");
                this.SetTextField("dateText", "format", format);
                return (string) this.Get("currentDate");
            });
            DateTime now = DateTime.Now;
            // The expected text is built with the invariant culture, so the month name is the
            // English one.
            Assert.Equal(string.Format(CultureInfo.InvariantCulture, "{0:dd} {0:MMMM} {0:MM} {1} {0:yyyy}", now, now.DayOfWeek), date);
        }

        [Fact]
        public void TheAlarmsDayIsTomorrowAcrossTheWeeksEndOrToday()
        {
            // An alarm on Sundays at 7:05, seen on a Saturday, a Sunday and a Wednesday.
            Device.SetState(JobTests.Alarm(0, 1, 425, 1, "Wake up"));
            // Days = 1 is Sunday only, and the base day is a Sunday. Offsets 6, 0 and 3 give a
            // Saturday (tomorrow across the week's end), the Sunday itself (today) and a Wednesday
            // (the weekday name).
            foreach (var day in new[] { Tuple.Create(6, "Tomorrow"), Tuple.Create(0, "Today"), Tuple.Create(3, "Sunday") })
            {
                Assert.Equal(day.Item2 + " 7:05 Wake up", this.Ui(() =>
                {
                    this.SetTime(new DateTime(2027, 2, 28, 12, 0, 0).AddDays(day.Item1));
                    this.Call("UpdateOfficeSafe");
                    return (string) this.Get("currentAlarm");
                }));
            }
        }

        [Fact]
        public void AppointmentLetters()
        {
            // A Sunday, seen on a Saturday.
            Device.SetState(JobTests.Appointment(new DateTime(2027, 3, 7, 9, 5, 0)));
            // From the expected text: S is the subject, H the hour without padding, D the day, M
            // the month name, o the month number, m the two-digit minute, W
            // Tomorrow/Today/weekday, Y the year, P the location, and l a line break.
            Assert.Equal("Dentist|9|7|March|3|05|Tomorrow|2027|High Street|\n", this.AppointmentOn(new DateTime(2027, 3, 6, 12, 0, 0), "S|H|D|M|o|m|W|Y|P|l"));
            // A week before, the same weekdays are neither tomorrow nor today.
            Assert.Equal("Sunday", this.AppointmentOn(new DateTime(2027, 2, 27, 12, 0, 0), "W"));
            // A Sunday a week before the appointment still gets the weekday name, so Today needs
            // the same date, not just the same weekday.
            Assert.Equal("Sunday", this.AppointmentOn(new DateTime(2027, 2, 28, 12, 0, 0), "W"));
        }

        [Fact]
        public void PhoneLettersForAKnownAndAnUnknownCaller()
        {
            // The phone format is changed outside Ui, and it is restored in finally even if a wait
            // times out.
            var format = (string) this.TextField("phoneText", "format");
            this.SetTextField("phoneText", "format", "m|g|f|n|t|o|l");
            try
            {
                Device.SetState("PhoneIncomingCall=true", "PhoneActiveCallCount=1", "PhoneIncomingCallerID=7");
                // With caller 7, the letters m, g, f, n and t give the parts of the contact's
                // name, o the number, and l a line break.
                Device.Until(() => (string) this.Get("phoneCallString") == "King|Countess|Ada|Lovelace|Lady|555-0123|\n");
                Device.SetState();
                Device.Until(() => !(bool) this.Get("phoneRinging"));

                // No caller id: the unknown strings, over the unknown caller's picture.
                Device.SetState("PhoneIncomingCall=true", "PhoneActiveCallCount=1");
                // Without a caller id, the name parts come out as Unknown and Caller with the rest
                // empty, while the number still shows.
                Device.Until(() => (string) this.Get("phoneCallString") == "||Unknown|Caller||555-0123|\n");
                // The unknown-caller picture is checked at the same screen point used for a known
                // caller's photo.
                Device.Until(() => this.Drawn(120, 250) == Pixel("img/msc/unknowncaller.png", 30, 40));
            }
            finally
            {
                this.SetTextField("phoneText", "format", format);
                Device.SetState();
            }
        }

        [Fact]
        public void HexStringToColorNeedsSixDigitsAndTakesNonHexPairsAsZero()
        {
            // HexStringToColor is private and static, so it is called by reflection with no
            // target.
            MethodInfo hex = typeof(SunscapeMain).GetMethod("HexStringToColor", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(Color.FromArgb(255, 128, 0), hex.Invoke(null, new object[] { "#FF8000" }));
            // No leading # is needed, and the non-hex pair GG becomes 0 instead of failing.
            Assert.Equal(Color.FromArgb(0, 128, 0), hex.Invoke(null, new object[] { "GG8000" }));
            // Reflection wraps the method's exception, so the NotSupportedException for a
            // three-digit colour is the inner one.
            var error = Assert.Throws<TargetInvocationException>(() => hex.Invoke(null, new object[] { "#FFF" }));
            Assert.IsType<NotSupportedException>(error.InnerException);
        }

        [Fact]
        public void PressureBarsShowItsTenthsAndDrainAndTheDPadAddsPressure()
        {
            bool[] shown = this.Ui(() =>
            {
                // 50 presses light the first five of the ten bars, one bar per ten presses.
                this.Set("numPresses", 50);
                this.Call("UpdatePressurePointsSafe");
                return Enumerable.Range(0, 10).Select(i => this.Bar(i).Visible).ToArray();
            });
            Assert.Equal(new[] { true, true, true, true, true, false, false, false, false, false }, shown);
            // Left alone, the count drains to 0 and the first bar hides.
            Device.Until(() => (int) this.Get("numPresses") == 0 && this.Ui(() => !this.Bar(0).Visible));

            // The pointer is moved to the screen centre and the count waited back to 0, so the
            // D-pad's effect is measured from zero.
            Device.Xdotool("mousemove 120 160");
            Device.Until(() => (int) this.Get("numPresses") == 0);
            Device.Xdotool("key Right");
            // A single Right key press adds more than five presses.
            Device.Until(() => (int) this.Get("numPresses") > 5);
        }

        [Fact]
        public void TheSliderRejectsWhenTheGestureReachesTheRejectPoint()
        {
            // The log length is taken first, so only entries written during this test are
            // searched.
            int mark = Device.Log.Length;
            Device.Xdotool("mousemove 120 160");
            Device.SetState("PhoneIncomingCall=true", "PhoneActiveCallCount=1");
            Color reject = Pixel("img/ppts/pp_reject.png", 0, 0);
            // Bar 8 showing the reject image means the call screen has set up its bars.
            Device.Until(() => this.Ui(() => ((Bitmap) this.Bar(8).Image).GetPixel(0, 0)) == reject);
            // 95 presses reach bar 8, the ninth of ten, so the reject point is lit before the tap.
            this.Set("numPresses", 95);
            Device.Until(() => this.Ui(() => this.Bar(8).Visible));
            Device.Xdotool("click 1");
            Device.Until(() => Device.Log.Substring(mark).Contains("keybd_event: key 115 down reached the system"));
            // No key 114 may follow, so the call is rejected and not answered.
            Assert.DoesNotContain("key 114", Device.Log.Substring(mark));
        }

        [Fact]
        public void TheHookPassesTheCallKeysWhileRingingOnlyWithoutTheSlider()
        {
            Device.SetState("PhoneIncomingCall=true", "PhoneActiveCallCount=1");
            Color reject = Pixel("img/ppts/pp_reject.png", 0, 0);
            Device.Until(() => this.Ui(() => ((Bitmap) this.Bar(8).Image).GetPixel(0, 0)) == reject);
            try
            {
                // quitOnAnswer and noKeyPress are turned off for the test. With the slider still
                // on, key 114 must be swallowed.
                this.Set("quitOnAnswer", false);
                this.Set("noKeyPress", false);
                int mark = Device.Log.Length;
                Device.Press("114");
                Device.Until(() => Device.Log.Substring(mark).Contains("pressed: key 114 up"));
                Assert.Contains("pressed: key 114 down swallowed by the hook", Device.Log.Substring(mark));

                // With both the slider and the D-pad off, key 114 goes through and starts the
                // dialer, while key 39 is now swallowed.
                this.Set("sliderAnswer", false);
                this.Set("enableDPAD", false);
                mark = Device.Log.Length;
                Device.Press("114 39");
                Device.Until(() => Device.Log.Substring(mark).Contains("pressed: key 39 up"));
                Assert.Contains("pressed: key 114 down reached the system", Device.Log.Substring(mark));
                Assert.Contains("dialer started", Device.Log.Substring(mark));
                Assert.Contains("pressed: key 39 down swallowed by the hook", Device.Log.Substring(mark));
            }
            finally
            {
                // dialerStarted is reset and the flags put back so that later call tests begin
                // from the default settings.
                this.Set("dialerStarted", false);
                this.Set("quitOnAnswer", true);
                this.Set("sliderAnswer", true);
                this.Set("enableDPAD", true);
                Device.SetState();
            }
        }

        [Fact]
        public void GaugeIconsFollowTheBatteryAndTheRingerVolume()
        {
            // Each case holds a battery percent, a ringer value and the expected battery and
            // volume icons. Ringer values 0, 2147483648 and 4294967295 map to volume icons 0, 2
            // and 5.
            foreach (var level in new[] { Tuple.Create("10", "0", "bat/verylow", "vol/0"), Tuple.Create("100", "2147483648", "bat/veryhigh", "vol/2"), Tuple.Create("50", "4294967295", "bat/medium", "vol/5") })
            {
                Device.SetState("BatteryLifePercent=" + level.Item1, @"HKCU\ControlPanel\Volume\Ringer=" + level.Item2);
                // The paint handler is run on a 26×31 bitmap, and one pixel is compared with the
                // icon file.
                Assert.Equal(Pixel("img/" + level.Item3 + ".png", 2, 28), this.PaintGauge("DisplayBatteryPercent").GetPixel(2, 28));
                Assert.Equal(Pixel("img/" + level.Item4 + ".png", 2, 28), this.PaintGauge("DisplayCurrentVolume").GetPixel(2, 28));
            }
        }

        [Fact]
        public void WeatherKeepsThePreviousForecastForAnUnknownLocationAndConvertsOnlyForCelsius()
        {
            string now = Path.Combine(Device.Bin, "img/wtr/now.png");
            // Waits for the first forecast to be written and converted to 10.
            Device.Until(() => File.Exists(now) && (int) this.Get("weatherTemperature") == 10, 20);
            var location = (string) this.Get("weatherLocation");
            try
            {
                byte[] before = File.ReadAllBytes(now);
                // An unknown location must leave now.png unchanged byte for byte and the
                // temperature as it was.
                this.Set("weatherLocation", "NOWHERE");
                this.Ui(() => this.Call("UpdateWeatherSafe"));
                Assert.Equal(before, File.ReadAllBytes(now));
                Assert.Equal(10, this.Get("weatherTemperature"));

                this.Set("weatherLocation", location);
                // With the standard set to 'f', the feed's 50 is kept as it is.
                this.Set("weatherStandard", 'f');
                this.Ui(() => this.Call("UpdateWeatherSafe"));
                Assert.Equal(50, this.Get("weatherTemperature"));
            }
            finally
            {
                // The location and 'c' are restored, and a fresh update is run, in finally.
                this.Set("weatherLocation", location);
                this.Set("weatherStandard", 'c');
                this.Ui(() => this.Call("UpdateWeatherSafe"));
            }
        }

        [Fact]
        public void TheNextAlarmAcrossMidnightAndTheWeeksEnd()
        {
            // The alarms lie a minute either side of now, in one day: from 23:58:50 that is 130 s away.
            Device.Until(() => DateTime.Now.Second < 50 && DateTime.Now.TimeOfDay.TotalMinutes >= 1 && DateTime.Now.TimeOfDay.TotalMinutes < 1439, 130);
            // Seconds below 50 leave time for the set-up to finish in the same minute, and minutes
            // 1..1438 keep minute − 1 and minute + 1 inside one day.
            DateTime now = DateTime.Now;
            int minute = now.Hour * 60 + now.Minute;
            // The bit for today's weekday; for example, 8 on a Wednesday (DayOfWeek 3).
            int today = 1 << (int) now.DayOfWeek;
            Alarms alarms;
            try
            {
                // Alarm 0 was a minute ago and today only, so it next rings in a week. Alarm 1 was
                // a minute ago every day, so it rings tomorrow. Alarm 2 is now but disabled, and
                // alarm 3 is a minute from now, today.
                Device.SetState(JobTests.Alarm(0, 1, minute - 1, today, "next week")
                    .Concat(JobTests.Alarm(1, 1, minute - 1, 127, "tomorrow"))
                    .Concat(JobTests.Alarm(2, 0, minute, 127, "off"))
                    .Concat(JobTests.Alarm(3, 1, minute + 1, today, "soon")).ToArray());
                // The Alarms object is built while this state is set; the finally resets the state
                // before the asserts.
                alarms = new Alarms();
            }
            finally
            {
                Device.SetState();
            }
            // Alarm 3, a minute away, is the next to ring.
            Assert.Equal(3, alarms.alarmIndex);
            Assert.Equal(today, alarms.daysSet[0]);
            // % binds tighter than <<, so this is the bit for tomorrow's weekday. daysSet holds
            // the day each alarm next rings, not the every-day mask 127 it was given.
            Assert.Equal(1 << ((int) now.DayOfWeek + 1) % 7, alarms.daysSet[1]);
            // The only alarm at this minute is disabled, so none is ringing now.
            Assert.False(alarms.alarmNow);
            Assert.Equal(new[] { "next week", "tomorrow", "off", "soon" }, alarms.textSet);
        }

        [Fact]
        public void TheRegistryLeavesAMissingValueAlone()
        {
            uint value = 42;
            // A missing value and a missing key both return false and leave the ref argument
            // unchanged.
            Assert.False(Registry.GetDWORDValue(Registry.HKCU, @"\ControlPanel\Volume", "Missing", ref value));
            Assert.False(Registry.GetDWORDValue(Registry.HKCU, @"\No\Such\Key", "Ringer", ref value));
            Assert.Equal(42u, value);
            Assert.True(Registry.GetDWORDValue(Registry.HKCU, @"\ControlPanel\Volume", "Ringer", ref value));
            // An existing value is read as an unsigned 32-bit number, here the largest one.
            Assert.Equal(4294967295u, value);
        }

        /// <summary>
        /// Runs one office update at a chosen moment with a chosen appointment format, then
        /// restores the format and doDate and returns the appointment text.
        /// </summary>
        private string AppointmentOn(DateTime now, string letters)
        {
            return this.Ui(() =>
            {
                var format = (string) this.TextField("appointmentText", "format");
                this.SetTextField("appointmentText", "format", letters);
                this.Set("doDate", false);
                this.SetTime(now);
                this.Call("UpdateOfficeSafe");
                this.Set("doDate", true);
                this.SetTextField("appointmentText", "format", format);
                return (string) this.Get("appointment");
            });
        }

        /// <summary>
        /// Paints one gauge through its handler onto a fresh 26×31 bitmap and returns that bitmap
        /// to the caller.
        /// </summary>
        private Bitmap PaintGauge(string handler)
        {
            var picture = new Bitmap(26, 31);
            this.Ui(() =>
            {
                using (Graphics g = Graphics.FromImage(picture))
                {
                    // The handler is called directly with a null sender and a paint event covering
                    // the whole bitmap.
                    this.Call(handler, null, new PaintEventArgs(g, new Rectangle(0, 0, 26, 31)));
                }
            });
            return picture;
        }
    }
}
