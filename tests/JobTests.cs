/*
 * Runs end-to-end checks against the live Sunscape form held by the shared program fixture. It
 * reads, sets and calls its private members through the Get, Set, Call and Ui helpers. Device
 * state is changed with Device.SetState, and results are observed in fields, in drawn pixels, or
 * in the device log that records native calls such as taskbar hiding and key injection. Tests that
 * must watch the process start or end use a separate Child process with its own display and log,
 * driven by xdotool input. The Alarm and Appointment helpers build state entries that RuleTests
 * reuses too.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Sunscape.Tests
{
    /// <summary>
    /// One test for each job of the program, on the running program.
    /// </summary>
    public class JobTests : OnProgram
    {
        /// <summary>
        /// Names of the gauge controls, read by reflection. The hour-change test waits for all of
        /// them to be visible and expects each to repaint.
        /// </summary>
        private static readonly string[] Gauges =
        {
            "batteryGauge", "volumeGauge", "taskGauge", "emailGauge", "messGauge", "callsGauge", "weatherGauge", "signalGauge"
        };

        public JobTests(ProgramFixture program) : base(program)
        {
        }

        [Fact]
        public void StartShowsTheSplashThenTheLockScreenFullScreen()
        {
            string log = Device.Log;
            // The splash hides the taskbar before SunscapeMain starts, and SunscapeMain closed it.
            Assert.True(log.IndexOf("SHFullScreen: no window: hide taskbar") < log.IndexOf("SetCursor: cursor hidden"));
            Assert.Contains("ShowWindow: the taskbar (HHTaskBar) hidden", log);
            Assert.Contains("EnableWindow: the taskbar (HHTaskBar) disabled", log);
            // A null static splashForm is taken to mean the splash has been closed.
            Assert.Null(SunscapeMain.splashForm);
            // Ui runs the check on the form's thread; the form must cover the whole primary
            // screen.
            Assert.True(this.Ui(() => this.Form.Visible && this.Form.Bounds == Screen.PrimaryScreen.Bounds));

            // The splash draws the embedded loader image centred.
            Color loader = new Bitmap(typeof(Splash).Assembly.GetManifestResourceStream("Sunscape.img.msc.loader.png")).GetPixel(0, 0);
            // A 240×320 canvas stands in for the portrait screen.
            using (var picture = new Bitmap(240, 320))
            {
                this.Ui(() =>
                {
                    using (var splash = new Splash())
                    using (Graphics g = Graphics.FromImage(picture))
                    {
                        // OnPaint is protected, so it is invoked by reflection with a paint event
                        // targeting the test's own canvas.
                        typeof(Splash).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(splash, new object[] { new PaintEventArgs(g, new Rectangle(0, 0, 240, 320)) });
                    }
                });
                // The loader fills x 70..169 and y 110..209, a 100×100 square centred on the
                // canvas: (240−100)/2 = 70 and (320−100)/2 = 110.
                Assert.Equal(loader, picture.GetPixel(70, 110));
                Assert.Equal(loader, picture.GetPixel(169, 209));
                // Just outside that square the canvas is untouched, so its alpha is still 0.
                Assert.Equal(0, picture.GetPixel(69, 110).A);
                Assert.Equal(0, picture.GetPixel(170, 210).A);
            }
        }

        [Fact]
        public void ATapOrAKeyOnTheSplashEndsTheProcessAndGivesTheTaskbarBack()
        {
            // Both a tap and a key press must end the process while the splash is up.
            foreach (string input in new[] { "mousemove 120 160 click 1", "mousemove 120 160 key x" })
            {
                // The device never answers, so the splash stays while SunscapeMain waits.
                using (var child = new Child(null))
                {
                    // The test waits until the child has logged hiding the taskbar, so the splash
                    // is showing before any input is sent.
                    Device.Until(() => child.Log.Contains("hidden"));
                    // The input is retried, each time waiting 300 ms for the child to exit, until
                    // it ends or the limit of 20 runs out.
                    Device.Until(() =>
                    {
                        Device.Xdotool(input, child.Display);
                        return child.Program.WaitForExit(300);
                    }, 20);
                    Assert.Contains("ShowWindow: the taskbar (HHTaskBar) shown", child.Log);
                    Assert.Contains("EnableWindow: the taskbar (HHTaskBar) enabled", child.Log);
                }
            }
        }

        [Fact]
        public void TheHourlyWallpaperAndTheGaugesRepaintOnTheHourChange()
        {
            // The expected colour comes from the wallpaper file for the current hour; for example,
            // hour 14 reads portrait_14.jpg.
            Color hourly = Pixel("img/walls/portrait/portrait_" + DateTime.Now.Hour + ".jpg", 5, 250);
            // A turn of the hour changes which file is expected, so reaching minute 0 also ends
            // the wait instead of letting it time out.
            Device.Until(() => this.Drawn(5, 250) == hourly || DateTime.Now.Minute == 0);

            // A repaint releases the frame before.
            Bitmap frame = this.Ui(() => (Bitmap) this.Get("bbuffer"));
            this.Ui(() => this.Form.Refresh());
            // Reading Width on a disposed Bitmap throws ArgumentException, which is how the
            // release of the old frame is detected.
            Assert.Throws<ArgumentException>(() => frame.Width);

            // All eight gauges must be visible first, because a hidden control raises no Paint.
            Device.Until(() => this.Ui(() => Gauges.All(g => ((Control) this.Get(g)).Visible)), 20);
            var painted = new System.Collections.Generic.HashSet<string>();
            // A set, so several repaints of one gauge count only once.
            PaintEventHandler count = (sender, e) => painted.Add(((Control) sender).Name);
            this.Ui(() => Array.ForEach(Gauges, g => ((Control) this.Get(g)).Paint += count));
            try
            {
                // -1 is no real hour, so the program's next hour check sees a change.
                this.Set("currentHour", -1);
                Device.Until(() => this.Ui(() => painted.Count) == Gauges.Length);
            }
            finally
            {
                // The handler is removed in finally so that later tests on the shared form are not
                // counted.
                this.Ui(() => Array.ForEach(Gauges, g => ((Control) this.Get(g)).Paint -= count));
            }
        }

        [Fact]
        public void TheClockText()
        {
            // The clock uses a 12-hour hour without padding and a two-digit minute: 15:07 gives
            // "3:07 pm", 12:30 gives "12:30 pm", and 0:07 keeps hour 0, giving "0:07 am".
            Device.Until(() =>
            {
                DateTime now = DateTime.Now;
                return (string) this.Get("currentTime") ==
                       string.Format("{0}:{1:00} {2}", now.Hour > 12 ? now.Hour - 12 : now.Hour, now.Minute, now.Hour >= 12 ? "pm" : "am");
            });
        }

        [Fact]
        public void TheDateText()
        {
            Device.Until(() =>
            {
                DateTime now = DateTime.Now;
                // The weekday name comes first, then the two-digit day and month and the full
                // year, separated by dots.
                return (string) this.Get("currentDate") == string.Format("{0} {1:00}.{2:00}.{3}", now.DayOfWeek, now.Day, now.Month, now.Year);
            });
        }

        [Fact]
        public void TheAlarmText()
        {
            // Days is a bit mask with bit n for DayOfWeek n, Sunday being 0. Tomorrow on a
            // Saturday is (6+1)%7 = 0, so the mask is 1.
            int tomorrow = 1 << (((int) DateTime.Now.DayOfWeek + 1) % 7);
            // 425 minutes after midnight is 7:05; Enabled=1 makes the alarm show.
            Device.SetState(Alarm(0, 1, 425, tomorrow, "Wake up"));
            Device.Until(() => (string) this.Get("currentAlarm") == "Tomorrow 7:05 Wake up");

            // The same alarm, disabled, must give an empty text.
            Device.SetState(Alarm(0, 0, 425, tomorrow, "Wake up"));
            Device.Until(() => (string) this.Get("currentAlarm") == string.Empty);
        }

        [Fact]
        public void TheAppointmentText()
        {
            // Tomorrow plus 9×60+30 = 570 minutes, that is 9:30.
            Device.SetState(Appointment(DateTime.Today.AddDays(1).AddMinutes(9 * 60 + 30)));
            // The three lines are joined with | for comparison. A null array counts as empty while
            // the program has not yet filled it.
            Device.Until(() => string.Join("|", (string[]) this.Get("multipleAppointmentStrings") ?? new string[0]) == "Dentist|Tomorrow 9:30|High Street");

            Device.SetState();
            Device.Until(() => (string) this.Get("appointment") == string.Empty && this.Get("multipleAppointmentStrings") == null);
        }

        [Fact]
        public void TheWeatherGauge()
        {
            // Once the gauge shows, the conversion is (50 − 32) × 5 / 9 = 10.
            Device.Until(() => this.Ui(() => ((Control) this.Get("weatherGauge")).Visible), 20);
            // 50 F is drawn as 10 C on the icon of condition 28.
            Assert.Equal(10, this.Get("weatherTemperature"));
            // now.png, written by the program, must match the icon for condition 28 at a sampled
            // pixel.
            Assert.Equal(Pixel("img/wtr/28.png", 13, 28), Pixel("img/wtr/now.png", 13, 28));

            // Each office update shows the file afresh and releases the image before.
            Image shown = this.Ui(() => ((PictureBox) this.Get("weatherGauge")).Image);
            Device.Until(() => this.Ui(() => ((PictureBox) this.Get("weatherGauge")).Image) != shown);
            // The old image's Width throwing ArgumentException shows it was disposed.
            Assert.Throws<ArgumentException>(() => shown.Width);

            // A forecast that is slow to come holds up the weather thread, not the screen.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port; the listener then acts as the HTTP proxy
            // for every web request made in this process.
            proxy.Start();
            IWebProxy network = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint) proxy.LocalEndpoint).Port);
            // UpdateWeather runs on its own background thread so the test can act as the server
            // while the update waits.
            var weather = new Thread(() => this.Call("UpdateWeather")) { IsBackground = true };
            weather.Start();
            try
            {
                bool forecast = false;
                // Connections are served one at a time until the forecast request arrives; each
                // request before it gets an empty 200 reply.
                while (!forecast)
                {
                    using (TcpClient client = proxy.AcceptTcpClient())
                    {
                        var reader = new StreamReader(client.GetStream());
                        // The first line of an HTTP request sent through a proxy carries the full
                        // URL, so the forecast feed is recognised by its path.
                        forecast = reader.ReadLine().Contains("forecastrss");
                        if (forecast)
                        {
                            // The forecast request is left unanswered. Meanwhile the form's thread
                            // must still run a queued empty action within 3 s, showing the screen
                            // is not blocked.
                            Assert.True(this.Form.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(3000));
                        }
                        else
                        {
                            // The connection probe is answered.
                            while (reader.ReadLine() != string.Empty)
                            {
                            }
                            // Once the header lines have been read up to the blank line, a minimal
                            // HTTP/1.0 200 response with an empty body is written.
                            byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n");
                            client.GetStream().Write(ok, 0, ok.Length);
                        }
                    }
                }
            }
            finally
            {
                // The still-waiting weather thread is aborted and the previous default proxy
                // restored before the listener stops.
                weather.Abort();
                WebRequest.DefaultWebProxy = network;
                proxy.Stop();
            }
        }

        [Fact]
        public void TheStatusGaugesShowTheirCounts()
        {
            // These are the base device state's counts; the battery percent is held as a string,
            // the others as ints.
            Device.Until(() => this.Ui(() => ((Control) this.Get("taskGauge")).Visible && ((Control) this.Get("callsGauge")).Visible));
            Assert.Equal("100", this.Get("batteryPercent"));
            Assert.Equal(100, this.Get("signalCount"));
            Assert.Equal(2, this.Get("taskCount"));
            Assert.Equal(3, this.Get("emailCount"));
            Assert.Equal(2, this.Get("messCount"));
            Assert.Equal(1, this.Get("callsCount"));

            // Zero counts must hide exactly the task and call gauges, while the email and message
            // gauges stay visible.
            Device.SetState("TasksActive=0", "PhoneMissedCalls=0");
            Device.Until(() => this.Ui(() => !((Control) this.Get("taskGauge")).Visible && !((Control) this.Get("callsGauge")).Visible));
            Assert.True(this.Ui(() => ((Control) this.Get("emailGauge")).Visible && ((Control) this.Get("messGauge")).Visible));

            // The same counts again show them again.
            Device.SetState();
            Device.Until(() => this.Ui(() => ((Control) this.Get("taskGauge")).Visible && ((Control) this.Get("callsGauge")).Visible));
        }

        [Fact]
        public void FingerMovesUnlock()
        {
            using (var child = new Child(Device.Base))
            {
                // A key the hook swallowed before does not keep the process alive.
                File.WriteAllText(Path.Combine(child.Dir, "keys.txt"), "65");
                // Thirty moves at y = 150, 6 px apart from x = 20 to x = 194 and 20 ms apart, form
                // the unlock stroke. EndsOn reports whether the child exited.
                Assert.True(child.EndsOn(string.Join(" ", Enumerable.Range(0, 30).Select(i => "mousemove " + (20 + i * 6) + " 150 sleep 0.02"))));
                Assert.Contains("ShowWindow: the taskbar (HHTaskBar) shown", child.Log);
            }
        }

        [Fact]
        public void AnIncomingCallShowsTheCaller()
        {
            // A 30×40 picture in one known colour is saved as the contact's photo, so the drawn
            // caller picture can be recognised by a single pixel.
            string picture = Path.Combine(Device.Dir, "ada.png");
            using (var bitmap = new Bitmap(30, 40))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.FromArgb(48, 96, 192));
                }
                bitmap.Save(picture);
            }
            // Caller id 7 selects the test contact; its name and number are expected to be joined
            // by a carriage return.
            Device.SetState("PhoneIncomingCall=true", "PhoneActiveCallCount=1", "PhoneIncomingCallerID=7", "Contact.7.Picture=" + picture);
            Device.Until(() => (string) this.Get("phoneCallString") == "Ada Lovelace\r555-0123" && this.Drawn(120, 250) == Color.FromArgb(48, 96, 192));

            Device.SetState();
            // Clearing the state stops the ringing, and the photo colour must no longer be drawn
            // at that point.
            Device.Until(() => !(bool) this.Get("phoneRinging") && this.Drawn(120, 250) != Color.FromArgb(48, 96, 192));
        }

        [Fact]
        public void TheSliderAnswersACall()
        {
            // The child starts with a ringing call already in its state.
            using (var child = new Child(new[] { "PhoneIncomingCall=true", "PhoneActiveCallCount=1" }))
            {
                // Five tenths of the pressure reach the answer point (3) and not the reject point (8).
                string gesture = "mousemove 20 100 mousedown 1 " + string.Join(" ", Enumerable.Range(0, 10).Select(i => "mousemove " + (30 + i * 10) + " 100 sleep 0.02")) + " sleep 0.3 mouseup 1 sleep 3";
                // The mouse is pressed at x = 20, dragged to x = 120 in ten steps, held for 0.3 s
                // and released. The closing 3 s sleep gives the child time to act within the 30 s
                // limit.
                Assert.True(child.EndsOn(gesture, 30));
                // Key 114 reaching the system is the answer, and no key 115 may be sent.
                Assert.Contains("keybd_event: key 114 down reached the system", child.Log);
                Assert.Contains("dialer started", child.Log);
                Assert.DoesNotContain("key 115", child.Log);
            }
        }

        [Fact]
        public void AnIncomingCallQuitsWhenThePhoneIsOff()
        {
            // The XML edit sets phone/portrait/enabled to false; the test then expects an incoming
            // call to end the process.
            using (var child = new Child(Device.Base, xml => xml.Replace("<phone>\n    <portrait>\n      <enabled>true", "<phone>\n    <portrait>\n      <enabled>false")))
            {
                // The collector runs in these seconds: the program must hold the call's watcher.
                Assert.False(child.EndsOn(null, 3));
                // The call arrives only after the child has stayed up for 3 s; it must then exit
                // within 10 s and give the taskbar back.
                child.State("PhoneIncomingCall=true");
                Assert.True(child.Program.WaitForExit(10000));
                Assert.Contains("ShowWindow: the taskbar (HHTaskBar) shown", child.Log);
            }
        }

        [Fact]
        public void TheHookSwallowsTheHardwareKeys()
        {
            // Key 65 is swallowed by the hook while 39 and 223 pass. Waiting for 223's release
            // means all three have been handled.
            Device.Press("65 39 223");
            Device.Until(() => Device.Log.Contains("pressed: key 223 up"));
            Assert.Contains("pressed: key 65 down swallowed by the hook", Device.Log);
            Assert.Contains("pressed: key 39 down reached the system", Device.Log);
            Assert.Contains("pressed: key 223 down reached the system", Device.Log);
        }

        [Fact]
        public void TheScreenGoesOffWithNoPressureAndNoCall()
        {
            // With no call and no pressure, the program itself sends key 223 through keybd_event
            // within the limit of 40.
            Device.Until(() => Device.Log.Contains("keybd_event: key 223 down reached the system"), 40);
        }

        [Fact]
        public void AFiringAlarmQuits()
        {
            // Starting with at least 15 s left in the minute keeps the alarm's minute current
            // while the child starts.
            Device.Until(() => DateTime.Now.Second < 45, 20);
            DateTime now = DateTime.Now;
            // now.Hour×60+now.Minute is the current minute of the day, and mask 127 (all seven
            // bits) covers every weekday, so the alarm is due at once.
            using (var child = new Child(Alarm(0, 1, now.Hour * 60 + now.Minute, 127, "Now")))
            {
                Assert.True(child.EndsOn(null, 10));
                Assert.Contains("ShowWindow: the taskbar (HHTaskBar) shown", child.Log);
            }
        }

        [Fact]
        public void RotationLaysTheScreenOutForTheOtherOrientation()
        {
            try
            {
                // A 90° rotation switches to the landscape layout, in which the clock and phone
                // text sit at y = 10 and y = 160.
                Device.SetState("DisplayRotation=90");
                this.Ui(() => this.Form.Invalidate());
                Device.Until(() => this.Ui(() => (int) this.TextField("clockText", "posY") == 10 && (int) this.TextField("phoneText", "posY") == 160));
                // The landscape file is sampled at (160, 120) and compared with the drawn point
                // (120, 160), with the axes swapped. Minute 0 ends the wait again because the
                // hour's file changes then.
                Color hourly = Pixel("img/walls/landscape/landscape_" + DateTime.Now.Hour + ".jpg", 160, 120);
                Device.Until(() => this.Drawn(120, 160) == hourly || DateTime.Now.Minute == 0);

                // A call in landscape keeps the landscape pressure bars.
                Device.SetState("DisplayRotation=90", "PhoneIncomingCall=true", "PhoneActiveCallCount=1");
                Device.Until(() => (bool) this.Get("phoneRinging"));
                // In landscape, the first pressure bar's left edge is (int)(0.75 × 82) = 61.
                Device.Until(() => this.Ui(() => ((Control) this.Get("pp1")).Left) == (int) (0.75F * 82));
            }
            finally
            {
                // State, ringing and layout are restored in finally, with the phone text back at
                // the portrait y = 190, so the shared form suits later tests.
                Device.SetState();
                Device.Until(() => !(bool) this.Get("phoneRinging"));
                this.Ui(() => this.Form.Invalidate());
                Device.Until(() => this.Ui(() => (int) this.TextField("phoneText", "posY") == 190));
            }
        }

        [Fact]
        public void ACrashIsReported()
        {
            // A three-digit colour in the config makes HexStringToColor throw
            // NotSupportedException. This must end with the taskbar coming back and an error
            // window titled Oops on the child's display.
            using (var child = new Child(Device.Base, xml => xml.Replace("<color>#FFFFFF</color>", "<color>#FFF</color>")))
            {
                Device.Until(() => child.Log.Contains("ShowWindow: the taskbar (HHTaskBar) shown"), 20);
                Device.Until(() => Device.Xdotool("search --name Oops", child.Display).Trim().Length > 0);
            }
        }

        /// <summary>
        /// These are entries under HKCU\ControlPanel\Clock\AlarmN: Time is minutes after midnight,
        /// and Days is a bit mask with bit n for DayOfWeek n.
        /// </summary>
        internal static string[] Alarm(int n, int enabled, int minutes, int days, string text)
        {
            string key = @"HKCU\ControlPanel\Clock\Alarm" + n + @"\";
            return new[] { key + "Enabled=" + enabled, key + "Time=" + minutes, key + "Days=" + days, key + "Text=" + text };
        }

        internal static string[] Appointment(DateTime start)
        {
            // The start time uses the invariant culture, so the entry reads the same whatever the
            // machine's locale.
            return new[]
            {
                "CalendarNextAppointment.Subject=Dentist", "CalendarNextAppointment.Location=High Street",
                "CalendarNextAppointment.Start=" + start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            };
        }
    }
}
