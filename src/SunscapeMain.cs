/*
 * Runs a full-screen, topmost idle screen for a Windows Mobile phone. A wallpaper, which can
 * change with the hour, carries clock, alarm, date, appointment and incoming-caller text, and
 * small gauges show battery, volume, tasks, unread email and messages, missed calls, weather and
 * signal. Worker threads poll the system and pass their work to the UI thread through Invoke.
 * OnPaint composes all text into one back buffer, and each gauge copies its background from that
 * buffer. Dragging on the screen or pressing right fills a ten-segment pressure bar that a thread
 * drains; when it overflows, the app aborts its threads, restores the taskbar and exits, and
 * during a ringing call two configured segments can answer or reject. A caller must assign
 * splashForm before building the form, and a low-level keyboard hook swallows most hardware keys
 * while it runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsMobile.Status;
using Alarms = SunscapeLib.Alarms;
using NativeMethods = SunscapeLib.NativeMethods;

namespace Sunscape
{
    /// <summary>
    /// The form is borderless, topmost and sized to the whole screen. Its designer layout assumes
    /// 240 x 320, and ReadSettings then moves and resizes every gauge and bar segment by rotRatioX
    /// and rotRatioY. Much of the state is static so the static hook procedure and ThreadSafeQuit
    /// can reach it. Most display text is built on the UI thread, while phoneCallString and
    /// multiplePhoneStrings are written by the phone thread.
    /// </summary>
    public class SunscapeMain : Form
    {
        #region Constants

        // Settings reading config flags.
        [Flags]
        private enum config
        {
            /// <summary>
            /// Bit 0 is left unused, and each section owns one bit so masks combine with |.
            /// ReadSettings tests each bit with (mask &amp; bit) == bit. Every
            /// orientation-dependent section builds its paths from the orientation string that only
            /// the Orientation bit sets, so every call here passes Orientation along with such
            /// sections.
            /// </summary>
            Orientation = 1 << 1,
            General = 1 << 2,
            Phone = 1 << 3,
            Pressure = 1 << 4,
            Clock = 1 << 5,
            Alarm = 1 << 6,
            Date = 1 << 7,
            Appointment = 1 << 8,
            Weather = 1 << 9,
            Signal = 1 << 10,
            Battery = 1 << 11,
            Volume = 1 << 12,
            Tasks = 1 << 13,
            Email = 1 << 14,
            Messaging = 1 << 15,
            Calls = 1 << 16,
            Locale = 1 << 17
        }

        /// <summary>
        /// Every section, which the constructor reads.
        /// </summary>
        private const config CONFIG_ALL = config.Orientation |
                                          config.General |
                                          config.Phone |
                                          config.Pressure |
                                          config.Clock |
                                          config.Alarm |
                                          config.Date |
                                          config.Appointment |
                                          config.Weather |
                                          config.Signal |
                                          config.Battery |
                                          config.Volume |
                                          config.Tasks |
                                          config.Email |
                                          config.Messaging |
                                          config.Calls |
                                          config.Locale;

        // Requires refresh of the pressure bars.
        private const config CONFIG_PRESSURE_REFRESH =  config.Pressure;

        // Requires refresh of the screen.
        private const config CONFIG_SCREEN_REFRESH = config.Orientation |
                                                     config.Phone |
                                                     config.Pressure |
                                                     config.Clock |
                                                     config.Alarm |
                                                     config.Date |
                                                     config.Appointment |
                                                     config.Weather |
                                                     config.Signal |
                                                     config.Battery |
                                                     config.Volume |
                                                     config.Tasks |
                                                     config.Email |
                                                     config.Messaging |
                                                     config.Calls;

        /// <summary>
        /// Flag values for keybd_event: each synthesized key is sent as a down event followed by an
        /// up event with KEYEVENTF_KEYUP.
        /// </summary>
        private const int KEYEVENTF_KEYDOWN = 0;
        private const int KEYEVENTF_KEYUP = 2;
        /// <summary>
        /// Show commands for ShowWindow, used on the taskbar and on the incoming-call dialog.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 1;
        /// <summary>
        /// F3 and F4 are the call keys. The hook lets them through in the cases it checks, and
        /// KeyIsUp and ScreenMouseUp synthesize them to answer or reject in slider mode.
        /// </summary>
        private const byte VK_F3 = 114;
        private const byte VK_F4 = 115;
        /// <summary>
        /// The hook always passes VK_OFF on, and the clock thread sends it for screen off. VK_RIGHT
        /// passes only when enableDPAD is set.
        /// </summary>
        private const byte VK_OFF = 223;
        private const byte VK_RIGHT = 39;

        #endregion

        #region Variables

        #region General

        private readonly IContainer components;
        /// <summary>
        /// Set by the caller before the form is built. The constructor closes it through Invoke,
        /// disposes it and sets it to null, so it must not be null on entry.
        /// </summary>
        public static Splash splashForm;
        /// <summary>
        /// Static copy of Handle so the static SetFullScreen can pass it to SHFullScreen.
        /// </summary>
        private static IntPtr sunscapeHandle;
        /// <summary>
        /// Directory of the running assembly. Sunscape.xml and every image path are built from it
        /// with '/' separators.
        /// </summary>
        private readonly string basePath;
        /// <summary>
        /// Kept in a field so the delegate handed to SetWindowsHookEx stays reachable for as long
        /// as the form is.
        /// </summary>
        private readonly NativeMethods.HookProc HookProcedure;
        /// <summary>
        /// Index into pPoints, so it must be 0 to 9. When that segment is visible on release,
        /// slider mode answers the call; it keeps its old value while slider answering is off.
        /// </summary>
        private static volatile int answerPressurePoint;
        /// <summary>
        /// Thread fields are static so ThreadSafeQuit, a static method, can abort them; a thread
        /// that was never started stays null.
        /// </summary>
        private static Thread clockThr;
        /// <summary>
        /// Set by the hook when it starts the dialer for a real or synthesized F3. The phone thread
        /// quits once this and quitOnAnswer are both true.
        /// </summary>
        private static bool dialerStarted;
        /// <summary>
        /// Raised by the phone and clock threads and read and cleared by OnPaint. It makes the next
        /// form paint repaint every gauge once.
        /// </summary>
        private static bool doGaugeInvalidate;
        /// <summary>
        /// When set, the alarm and appointment weekday codes use the today and tomorrow words for
        /// those two days instead of the weekday name.
        /// </summary>
        private static bool doHumanTime;
        /// <summary>
        /// Screen-off switch from General. The clock thread counts toward screenOffDelay, in ms,
        /// only while this is set.
        /// </summary>
        private static bool doScreenOff;
        /// <summary>
        /// Lets the right key pass the hook, so KeyIsDown can add keyPressureIncrement for each
        /// press.
        /// </summary>
        private static bool enableDPAD;
        /// <summary>
        /// Words for today and tomorrow, read only when human time is switched on.
        /// </summary>
        private static string i8n_today;
        private static string i8n_tomorrow;
        // Make sure phone call will be answered or ended.
        private static bool noKeyPress;
        /// <summary>
        /// Pressure count shared by all threads. Screen moves and right-key presses add to it, the
        /// pressure thread drains it and quits above pressurePoint, and the clock thread only turns
        /// the screen off while it is 0.
        /// </summary>
        private static volatile int numPresses;
        private static Thread officeThr;
        /// <summary>
        /// Allows one answer or reject per call. The release handlers set it and the phone thread
        /// clears it when the call is over.
        /// </summary>
        private static bool phoneIsHandled;
        /// <summary>
        /// Set by the phone thread when a call is detected and cleared when no call is active. It
        /// switches OnPaint to the caller picture, opens the hook to the call keys and makes
        /// ReadSettings load the answer and reject segment images.
        /// </summary>
        private static bool phoneRinging;
        private static Thread phoneThr;
        /// <summary>
        /// Fallback parts for the caller text, from the Locale section. Each one is used when the
        /// matching contact read throws, for example when the caller has no contact.
        /// </summary>
        private static string phoneUnknownFirstname;
        private static string phoneUnknownMiddlename;
        // String if user information is unavailable.
        private static string phoneUnknownName;
        private static string phoneUnknownNick;
        private static string phoneUnknownNumber;
        private static string phoneUnknownTitle;
        private static Thread pressureBar;
        /// <summary>
        /// With this set, the phone thread quits once the hook has started the dialer. It is read
        /// only when the phone section is enabled.
        /// </summary>
        private static bool quitOnAnswer;
        /// <summary>
        /// Index into pPoints of the segment that rejects a call in slider mode, so it also must be
        /// 0 to 9.
        /// </summary>
        private static volatile int rejectPressurePoint;
        private static int screenOffDelay;
        /// <summary>
        /// When set, a ringing call is answered or rejected by sliding the pressure bar to a
        /// segment and releasing. The physical call keys are then swallowed unless noKeyPress lets
        /// a synthesized one through.
        /// </summary>
        private static bool sliderAnswer;
        private static Thread weatherThr;

        #endregion

        #region Clock

        /// <summary>
        /// Layouts for each screen text. ReadSettings rebuilds them on every read of their section.
        /// </summary>
        private ScreenText alarmText;

        private ScreenText clockText;

        /// <summary>
        /// Hour seen on the last clock tick with the hourly wallpaper on. A change raises
        /// doGaugeInvalidate.
        /// </summary>
        private int currentHour;


        /// <summary>
        /// Shared local time. The clock thread refreshes it every second and UpdateOfficeSafe
        /// refreshes it before formatting the date; the wallpaper choice, clock, alarm and date all
        /// read it.
        /// </summary>
        private SunscapeLib.NativeMethods.SYSTEMTIME stime;


        /// <summary>
        /// Minute of the last clock text build, so UpdateClockSafe rebuilds at most once per minute
        /// outside minute 0.
        /// </summary>
        private ushort tmpMinute;
        #endregion

        #region Appointment

        /// <summary>
        /// Text for the positioned appointment layout, set to empty when there is no next
        /// appointment.
        /// </summary>
        private volatile string appointment;

        private ScreenText appointmentText;

        /// <summary>
        /// Lines for the centered appointment layout, split on '\r'; null when there is no next
        /// appointment.
        /// </summary>
        private volatile string[] multipleAppointmentStrings;

        #endregion

        #region Battery

        /// <summary>
        /// Milliseconds between pressure thread ticks, from timers/barRefresh.
        /// </summary>
        private int barUpdateSleep;

        /// <summary>
        /// Battery percent as text, compared as a string to decide whether to repaint the battery
        /// gauge; null until the first office run.
        /// </summary>
        private string batteryPercent;
        #endregion

        #region Calls

        /// <summary>
        /// Last missed-call count, drawn on the calls gauge.
        /// </summary>
        private int callsCount;

        #endregion

        #region Date

        /// <summary>
        /// Formatted text read by OnPaint. currentTime comes from UpdateClockSafe, and currentAlarm
        /// and currentDate come from UpdateOfficeSafe.
        /// </summary>
        private volatile string currentAlarm;

        private volatile string currentDate;

        private volatile string currentTime;

        private ScreenText dateText;

        #endregion

        #region Email

        private int emailCount;

        #endregion

        #region Messaging

        private int messCount;

        #endregion

        #region Phone

        /// <summary>
        /// Watches for an incoming call while phone handling is off. Held here, so that the
        /// garbage collector does not take it and stop its Changed event.
        /// </summary>
        private SystemState incomingCall;

        /// <summary>
        /// Whole caller text for the positioned layout, built by the phone thread from
        /// phoneText.format.
        /// </summary>
        private string phoneCallString;

        private ScreenText phoneText;

        /// <summary>
        /// Caller text split on '\r' for the centered layout. It is rebuilt only when
        /// phoneText.posX is 0.
        /// </summary>
        private string[] multiplePhoneStrings;

        #endregion

        #region Pressure

        /// <summary>
        /// Bar segments in fill order. ReadSettings fills the array from pp1 to pp10, and it is
        /// empty until the Pressure section has been read once.
        /// </summary>
        private readonly PictureBox[] pPoints = new PictureBox[10];

        /// <summary>
        /// Segment controls. Only their slot in pPoints decides the order they light up in, not the
        /// order they are declared.
        /// </summary>
        private PictureBox pp1;
        private PictureBox pp3;
        private PictureBox pp2;
        private PictureBox pp4;
        private PictureBox pp5;
        private PictureBox pp6;
        private PictureBox pp7;
        private PictureBox pp8;
        private PictureBox pp9;
        private PictureBox pp10;

        /// <summary>
        /// Amount the pressure thread subtracts from numPresses on each tick while it is above 0.
        /// </summary>
        private int pressureDecrement;

        /// <summary>
        /// Count above which the bar overflows and the app quits. A tenth of it is one segment.
        /// </summary>
        private int pressurePoint;

        #endregion

        #region Signal

        /// <summary>
        /// Last signal strength shown; compared on each office run.
        /// </summary>
        private int signalCount;
        #endregion

        #region Tasks
        private int taskCount;
        #endregion

        #region Volume

        #endregion

        #region Weather
        /// <summary>
        /// Screen pixels per design pixel on x; every configured position and size is multiplied by
        /// it. A 480-wide portrait screen with a design width of 240 gives 2.
        /// </summary>
        private float rotRatioX;

        /// <summary>
        /// Same factor for y, using the screen's bottom and the matching design height.
        /// </summary>
        private float rotRatioY;

        /// <summary>
        /// Full screen size, refreshed when the rotation changes. Centering and the caller picture
        /// use screenRight and screenBottom.
        /// </summary>
        private int screenBottom;

        /// <summary>
        /// Added to numPresses for every mouse move event on the form.
        /// </summary>
        private int screenPressureIncrement;

        private int screenRight;

        /// <summary>
        /// Rotation in use when the frame was last built; OnPaint compares it with the live value
        /// to detect a turn.
        /// </summary>
        private int screenRotation;

        /// <summary>
        /// Milliseconds between office runs, from timers/office_sleep.
        /// </summary>
        private int sleepOffice;

        /// <summary>
        /// Milliseconds between weather attempts, from timers/weather_sleep.
        /// </summary>
        private int sleepWeather;

        /// <summary>
        /// Added to numPresses for each right key press that reaches the form.
        /// </summary>
        private int keyPressureIncrement;

        /// <summary>
        /// Frame holding the wallpaper and all text. OnPaint rebuilds it on every form paint, and
        /// each gauge copies the part beneath it to paint its own background.
        /// </summary>
        private volatile Bitmap bbuffer;

        /// <summary>
        /// Feature switches, each set from its section's enabled node. A screen refresh read can
        /// change them when the rotation changes, because each section has its own portrait and
        /// landscape subtree.
        /// </summary>
        private bool doAlarm;

        private bool doAppointment;

        private bool doBattery;

        private bool doCalls;

        private bool doClock;

        private bool doDate;

        private bool doEmail;

        private bool doMess;

        private bool doPhone;

        /// <summary>
        /// Hourly wallpaper switch from General. It also makes the clock thread flag the gauges
        /// when the hour changes.
        /// </summary>
        private bool doSunscapeEffect;

        private bool doTasks;

        private bool doVolume;

        private bool doWeather;

        private bool doSignal;

        /// <summary>
        /// Location string appended to the weather feed query.
        /// </summary>
        private string weatherLocation;

        /// <summary>
        /// First character of the configured standard. Only 'c' or 'C' turns on conversion of the
        /// temperature.
        /// </summary>
        private char weatherStandard;

        /// <summary>
        /// Temperature from the last feed read, converted in place when the standard asks for it.
        /// </summary>
        private int weatherTemperature;

        #endregion

        #region Gadget

        /// <summary>
        /// Handle returned by SetWindowsHookEx, exposed through HHook.
        /// </summary>
        private readonly int hHook;

        // Battery Gauge.
        private Gadget batteryGadget;
        /// <summary>
        /// Each gauge pairs a hidden PictureBox with a Gadget holding the font, color and scaled
        /// offsets its Paint handler draws with. UpdateOfficeSafe decides when each gauge is shown.
        /// </summary>
        private PictureBox batteryGauge;

        // Task Gauge.
        private Gadget taskGadget;
        private PictureBox taskGauge;

        // Email Gauge.
        private Gadget emailGadget;
        private PictureBox emailGauge;

        // Messaging Gauge.
        private Gadget messGadget;
        private PictureBox messGauge;

        // Weather Gauge.
        private Gadget weatherGadget;
        /// <summary>
        /// Its Image holds the picture loaded from img/wtr/now.png by UpdateOfficeSafe, which
        /// DisplayWeather draws.
        /// </summary>
        private PictureBox weatherGauge;

        // Missed calls Gauge.
        private Gadget callsGadget;
        private PictureBox callsGauge;

        // Volume Gauge.
        private Gadget volumeGadget;
        private PictureBox volumeGauge;

        // Signal Gauge.
        private Gadget signalGadget;
        private PictureBox signalGauge;
        #endregion

        #region i8n

        /// <summary>
        /// Weekday names from day_1 to day_7; index 0 is Sunday, the order of both wDayOfWeek and
        /// DayOfWeek.
        /// </summary>
        private static readonly string[] i8n_daysOfWeek = new string[7];

        /// <summary>
        /// Month names from month_1 to month_12; month 1 is index 0.
        /// </summary>
        private static readonly string[] i8n_months = new string[12];
        #endregion

        #endregion
        #region Window Components
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for a 240 x 320 screen at 96 dpi. It sets up ten hidden 10 x 5 segments
        /// in a row at y 303 and eight hidden 26 x 31 gauges whose Paint handlers draw their
        /// content. ReadSettings replaces these bounds, and the form-level mouse and key handlers
        /// drive the pressure bar and slider answering.
        /// </summary>
        private void InitializeComponent()
        {
            this.pp1 = new System.Windows.Forms.PictureBox();
            this.pp3 = new System.Windows.Forms.PictureBox();
            this.pp2 = new System.Windows.Forms.PictureBox();
            this.pp4 = new System.Windows.Forms.PictureBox();
            this.pp5 = new System.Windows.Forms.PictureBox();
            this.pp6 = new System.Windows.Forms.PictureBox();
            this.pp7 = new System.Windows.Forms.PictureBox();
            this.pp8 = new System.Windows.Forms.PictureBox();
            this.pp9 = new System.Windows.Forms.PictureBox();
            this.pp10 = new System.Windows.Forms.PictureBox();
            this.batteryGauge = new System.Windows.Forms.PictureBox();
            this.taskGauge = new System.Windows.Forms.PictureBox();
            this.emailGauge = new System.Windows.Forms.PictureBox();
            this.messGauge = new System.Windows.Forms.PictureBox();
            this.weatherGauge = new System.Windows.Forms.PictureBox();
            this.callsGauge = new System.Windows.Forms.PictureBox();
            this.volumeGauge = new System.Windows.Forms.PictureBox();
            this.signalGauge = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();
            // 
            // pp1
            // 
            this.pp1.Location = new System.Drawing.Point(42, 303);
            this.pp1.Name = "pp1";
            this.pp1.Size = new System.Drawing.Size(10, 5);
            this.pp1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp1.Visible = false;
            // 
            // pp3
            // 
            this.pp3.Location = new System.Drawing.Point(74, 303);
            this.pp3.Name = "pp3";
            this.pp3.Size = new System.Drawing.Size(10, 5);
            this.pp3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp3.Visible = false;
            // 
            // pp2
            // 
            this.pp2.Location = new System.Drawing.Point(58, 303);
            this.pp2.Name = "pp2";
            this.pp2.Size = new System.Drawing.Size(10, 5);
            this.pp2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp2.Visible = false;
            // 
            // pp4
            // 
            this.pp4.Location = new System.Drawing.Point(90, 303);
            this.pp4.Name = "pp4";
            this.pp4.Size = new System.Drawing.Size(10, 5);
            this.pp4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp4.Visible = false;
            // 
            // pp5
            // 
            this.pp5.Location = new System.Drawing.Point(106, 303);
            this.pp5.Name = "pp5";
            this.pp5.Size = new System.Drawing.Size(10, 5);
            this.pp5.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp5.Visible = false;
            // 
            // pp6
            // 
            this.pp6.Location = new System.Drawing.Point(122, 303);
            this.pp6.Name = "pp6";
            this.pp6.Size = new System.Drawing.Size(10, 5);
            this.pp6.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp6.Visible = false;
            // 
            // pp7
            // 
            this.pp7.Location = new System.Drawing.Point(138, 303);
            this.pp7.Name = "pp7";
            this.pp7.Size = new System.Drawing.Size(10, 5);
            this.pp7.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp7.Visible = false;
            // 
            // pp8
            // 
            this.pp8.Location = new System.Drawing.Point(154, 303);
            this.pp8.Name = "pp8";
            this.pp8.Size = new System.Drawing.Size(10, 5);
            this.pp8.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp8.Visible = false;
            // 
            // pp9
            // 
            this.pp9.Location = new System.Drawing.Point(170, 303);
            this.pp9.Name = "pp9";
            this.pp9.Size = new System.Drawing.Size(10, 5);
            this.pp9.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp9.Visible = false;
            // 
            // pp10
            // 
            this.pp10.Location = new System.Drawing.Point(186, 303);
            this.pp10.Name = "pp10";
            this.pp10.Size = new System.Drawing.Size(10, 5);
            this.pp10.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pp10.Visible = false;
            // 
            // batteryGauge
            // 
            this.batteryGauge.Location = new System.Drawing.Point(202, 42);
            this.batteryGauge.Name = "batteryGauge";
            this.batteryGauge.Size = new System.Drawing.Size(26, 31);
            this.batteryGauge.Visible = false;
            this.batteryGauge.Paint += new System.Windows.Forms.PaintEventHandler(this.DisplayBatteryPercent);
            // 
            // taskGauge
            // 
            this.taskGauge.Location = new System.Drawing.Point(202, 116);
            this.taskGauge.Name = "taskGauge";
            this.taskGauge.Size = new System.Drawing.Size(26, 31);
            this.taskGauge.Visible = false;
            this.taskGauge.Paint += new System.Windows.Forms.PaintEventHandler(this.DisplayTaskCount);
            // 
            // emailGauge
            // 
            this.emailGauge.Location = new System.Drawing.Point(202, 153);
            this.emailGauge.Name = "emailGauge";
            this.emailGauge.Size = new System.Drawing.Size(26, 31);
            this.emailGauge.Visible = false;
            this.emailGauge.Paint += new System.Windows.Forms.PaintEventHandler(this.DisplayEmailCount);
            // 
            // messGauge
            // 
            this.messGauge.Location = new System.Drawing.Point(202, 190);
            this.messGauge.Name = "messGauge";
            this.messGauge.Size = new System.Drawing.Size(26, 31);
            this.messGauge.Visible = false;
            this.messGauge.Paint += new System.Windows.Forms.PaintEventHandler(this.DisplayMessCount);
            // 
            // weatherGauge
            // 
            this.weatherGauge.Location = new System.Drawing.Point(211, 286);
            this.weatherGauge.Name = "weatherGauge";
            this.weatherGauge.Size = new System.Drawing.Size(26, 31);
            this.weatherGauge.Visible = false;
            this.weatherGauge.Paint += new System.Windows.Forms.PaintEventHandler(this.DisplayWeather);
            // 
            // callsGauge
            // 
            this.callsGauge.Location = new System.Drawing.Point(202, 227);
            this.callsGauge.Name = "callsGauge";
            this.callsGauge.Size = new System.Drawing.Size(26, 31);
            this.callsGauge.Visible = false;
            this.callsGauge.Paint += new System.Windows.Forms.PaintEventHandler(this.DisplayMissedCalls);
            // 
            // volumeGauge
            // 
            this.volumeGauge.Location = new System.Drawing.Point(202, 79);
            this.volumeGauge.Name = "volumeGauge";
            this.volumeGauge.Size = new System.Drawing.Size(26, 31);
            this.volumeGauge.Visible = false;
            this.volumeGauge.Paint += new System.Windows.Forms.PaintEventHandler(this.DisplayCurrentVolume);
            // 
            // signalGauge
            // 
            this.signalGauge.Location = new System.Drawing.Point(3, 286);
            this.signalGauge.Name = "signalGauge";
            this.signalGauge.Size = new System.Drawing.Size(26, 31);
            this.signalGauge.Visible = false;
            this.signalGauge.Paint += new System.Windows.Forms.PaintEventHandler(this.DisplaySignal);
            // 
            // SunscapeMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 320);
            this.ControlBox = false;
            this.Controls.Add(this.signalGauge);
            this.Controls.Add(this.volumeGauge);
            this.Controls.Add(this.callsGauge);
            this.Controls.Add(this.weatherGauge);
            this.Controls.Add(this.messGauge);
            this.Controls.Add(this.emailGauge);
            this.Controls.Add(this.taskGauge);
            this.Controls.Add(this.batteryGauge);
            this.Controls.Add(this.pp10);
            this.Controls.Add(this.pp9);
            this.Controls.Add(this.pp8);
            this.Controls.Add(this.pp7);
            this.Controls.Add(this.pp6);
            this.Controls.Add(this.pp5);
            this.Controls.Add(this.pp4);
            this.Controls.Add(this.pp2);
            this.Controls.Add(this.pp3);
            this.Controls.Add(this.pp1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Location = new System.Drawing.Point(0, 0);
            this.MinimizeBox = false;
            this.Name = "SunscapeMain";
            this.TopMost = true;
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ScreenMouseUp);
            this.LostFocus += new System.EventHandler(this.ScreenLostFocus);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.KeyIsUp);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ScreenMouseMoved);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.KeyIsDown);
            this.ResumeLayout(false);

        }

        #endregion


        /// <summary>
        /// Handles all application functions
        /// </summary>
        public SunscapeMain()
        {
            // Disable cursor.
            NativeMethods.SetCursor(IntPtr.Zero);

            // Window setup.
            this.basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // stime is filled before anything else runs, so the first wallpaper lookup and the
            // first clock text already have the current time.
            this.stime = new NativeMethods.SYSTEMTIME();
            NativeMethods.GetLocalTime(ref this.stime);
            // screenRight and screenBottom are the full screen size, and screenRotation is kept so
            // OnPaint can notice a turn.
            this.screenRight = Screen.PrimaryScreen.Bounds.Right;
            this.screenBottom = Screen.PrimaryScreen.Bounds.Bottom;
            this.screenRotation = SystemState.DisplayRotation;

            // The controls must exist before the settings read that follows, because ReadSettings
            // sets their bounds and images.
            InitializeComponent();
            // Reading Handle creates the window handle, which the worker threads need before their
            // first Invoke. The static copy serves SetFullScreen.
            sunscapeHandle = Handle;
            // The form covers the screen from the origin, matching the buffer that OnPaint draws
            // at (0, 0).
            Bounds = new Rectangle(0, 0, this.screenRight, this.screenBottom);

            // Read settings and update UI.
            this.ReadSettings(SunscapeMain.CONFIG_ALL);


            // Start all threads.
            clockThr = new Thread(this.Clock) {Name = "Clock Thread", IsBackground = true};
            // The clock thread always runs, even with the clock text off, because it also times
            // screen off and quits when alarmNow is set.
            clockThr.Start();

            // The weather thread starts only if weather was enabled in this first read; a later
            // read that turns weather on does not start it.
            if (this.doWeather)
            {
                weatherThr = new Thread(this.UpdateWeather) {Name = "Weather Thread", IsBackground = true};
                weatherThr.Start();
            }

            // The choice between the phone thread and the incoming-call watcher is made once here
            // from the first read, although doPhone can change with orientation later.
            if (this.doPhone)
            {
                phoneThr = new Thread(this.Phone) {Name = "Phone Thread", IsBackground = true};
                phoneThr.Start();
            }
            else // If we are not handling phone calls, we still want to quit Sunscape on incoming call.
            {
                this.incomingCall = new SystemState(SystemProperty.PhoneIncomingCall);
                this.incomingCall.Changed += this.QuitOnIncomingCall;
            }

            // The pressure thread always runs. It drains the bar, updates the segments and quits
            // the app when the bar overflows.
            pressureBar = new Thread(this.UpdatePressurePoints) {Name = "Pressure Points Thread", IsBackground = true};
            pressureBar.Start();

            // Disable the HW keys.
            this.HookProcedure = KeyboardHookProc;
            // A low-level keyboard hook for all threads, with thread id 0, routes every hardware
            // key through KeyboardHookProc, which swallows most of them.
            this.hHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, this.HookProcedure, IntPtr.Zero,
                                                 0);

            // Close splash screen.
            splashForm.Invoke(new EventHandler(splashForm.KillMe));
            // The splash form is closed on its own thread through Invoke, then disposed and
            // cleared.
            splashForm.Dispose();
            splashForm = null;

            // This is done at the end of the UI components thread in order to let UI loads as fast as possible.
            officeThr = new Thread(this.UpdateOffice) {Name = "Office Thread", IsBackground = true};
            // The office thread starts last. Its first run fills the date, alarm, appointment and
            // gauges right away.
            officeThr.Start();
        }

        /// <summary>
        /// Exposes the handle from SetWindowsHookEx to code outside the form.
        /// </summary>
        public int HHook
        {
            get { return this.hHook; }
        }

        /// <summary>
        /// Repaints the screen
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Rotation is detected at paint time. The bounds are taken again and the
            // screen-related settings are reloaded for the new orientation. CONFIG_SCREEN_REFRESH
            // leaves out General and Locale.
            if (SystemState.DisplayRotation != this.screenRotation) // Orientation update.
            {
                this.screenRight = Screen.PrimaryScreen.Bounds.Right;
                this.screenBottom = Screen.PrimaryScreen.Bounds.Bottom;
                this.screenRotation = SystemState.DisplayRotation;
                Bounds = new Rectangle(0, 0, this.screenRight, this.screenBottom);

                this.ReadSettings(SunscapeMain.CONFIG_SCREEN_REFRESH);
            }

            // Wallpaper and its time beautifier. The frame before is released once the new one is
            // built.
            Bitmap previous = this.bbuffer;
            // While a call rings, the wallpaper is replaced by the caller's contact picture
            // stretched to the whole screen. Any failure, such as no contact or no picture, falls
            // back to unknowncaller.png.
            if (phoneRinging)
            {
                try
                {
                    this.bbuffer = this.Scale(new Bitmap(SystemState.PhoneIncomingCallerContact.Picture), this.screenRight, this.screenBottom);
                }
                catch
                {
                    this.bbuffer = this.Scale(new Bitmap(this.basePath + "/img/msc/unknowncaller.png"), this.screenRight, this.screenBottom);
                }
            }
            else
            {
                this.GetWallpaper();
            }
            // The old frame is disposed only after the new one is assigned, so bbuffer never
            // refers to a disposed bitmap.
            if (previous != null)
                previous.Dispose();

            // All text is drawn into the buffer first, and the buffer then goes to the screen in a
            // single DrawImage.
            Graphics flash = Graphics.FromImage(this.bbuffer);

            #region Text Items

            // Phone.
            if (this.doPhone && phoneRinging)
            {
                // The centered layout draws multiplePhoneStrings line by line, each line centered
                // on its own width. The lines come from the 'L' format code, which the phone
                // thread turns into '\r' and splits on.
                int j;
                int textPos;
                
                if (this.phoneText.centered)
                {
                    j = 0;
                    // Only y is scaled by rotRatioY; x comes from the text width. A 100 px wide
                    // line on a 240 px screen starts at x 70.
                    textPos = (int)(this.rotRatioY * this.phoneText.posY);
                    while (j < this.multiplePhoneStrings.Length)
                    {
                        // The shadow is drawn first, at the unscaled shadow offsets, so the text
                        // itself lands on top of it.
                        if (this.phoneText.shadow)
                        {
                            flash.DrawString(this.multiplePhoneStrings[j],
                                             new Font(this.phoneText.fontFamily, this.phoneText.fontSize,
                                                      FontStyle.Bold),
                                             new SolidBrush(this.phoneText.shadowColor),
                                             (this.screenRight -
                                              (int)
                                              flash.MeasureString(this.multiplePhoneStrings[j],
                                                                  new Font(this.phoneText.fontFamily,
                                                                           this.phoneText.fontSize,
                                                                           FontStyle.Bold)).Width)/2 +
                                             this.phoneText.shadowOffX, textPos + this.phoneText.shadowOffY);
                        }
                        flash.DrawString(this.multiplePhoneStrings[j],
                                         new Font(this.phoneText.fontFamily,
                                                  this.phoneText.fontSize, FontStyle.Bold),
                                         new SolidBrush(this.phoneText.fontColor),
                                         (this.screenRight -
                                          (int)
                                          flash.MeasureString(this.multiplePhoneStrings[j],
                                                              new Font(this.phoneText.fontFamily,
                                                                       this.phoneText.fontSize,
                                                                       FontStyle.Bold)).Width)/2, textPos);
                        j++;
                        textPos += this.phoneText.fontSize + 5;
                    }
                }
                else
                {
                    // The positioned layout draws the whole phoneCallString at posX and posY, each
                    // scaled by its axis ratio.
                    if (this.phoneText.shadow)
                    {
                        flash.DrawString(this.phoneCallString,
                                         new Font(this.phoneText.fontFamily, this.phoneText.fontSize,
                                                  FontStyle.Bold), new SolidBrush(this.phoneText.shadowColor),
                                         (int) (this.rotRatioX*this.phoneText.posX) + this.phoneText.shadowOffX,
                                         (int) (this.rotRatioY*this.phoneText.posY) + this.phoneText.shadowOffY);
                    }
                    flash.DrawString(this.phoneCallString,
                                     new Font(this.phoneText.fontFamily, this.phoneText.fontSize, FontStyle.Bold),
                                     new SolidBrush(this.phoneText.fontColor),
                                     (int) (this.rotRatioX*this.phoneText.posX), (int) (this.rotRatioY*this.phoneText.posY));
                }
            }

            // Clock.
            if (this.doClock)
            {
                // Clock, alarm and date use the same two layouts as the phone text but draw a
                // single string, so centering uses the width of the whole string.
                if (this.clockText.centered)
                {
                    if (this.clockText.shadow)
                    {
                        flash.DrawString(this.currentTime,
                                         new Font(this.clockText.fontFamily, this.clockText.fontSize, FontStyle.Bold),
                                         new SolidBrush(this.clockText.shadowColor),
                                         (this.screenRight -
                                          (int)
                                          flash.MeasureString(this.currentTime,
                                                              new Font(this.clockText.fontFamily,
                                                                       this.clockText.fontSize,
                                                                       FontStyle.Bold)).Width)/2 +
                                         this.clockText.shadowOffX,
                                         (int) (this.rotRatioY*this.clockText.posY) + this.clockText.shadowOffY);
                    }
                    flash.DrawString(this.currentTime,
                                     new Font(this.clockText.fontFamily, this.clockText.fontSize, FontStyle.Bold),
                                     new SolidBrush(this.clockText.fontColor),
                                     (this.screenRight -
                                      (int)
                                      flash.MeasureString(this.currentTime,
                                                          new Font(this.clockText.fontFamily, this.clockText.fontSize,
                                                                   FontStyle.Bold)).Width)/2,
                                     (int) (this.rotRatioY*this.clockText.posY));
                }
                else
                {
                    if (this.clockText.shadow)
                    {
                        flash.DrawString(this.currentTime,
                                         new Font(this.clockText.fontFamily, this.clockText.fontSize, FontStyle.Bold),
                                         new SolidBrush(this.clockText.shadowColor),
                                         (int) (this.rotRatioX*this.clockText.posX) + this.clockText.shadowOffX,
                                         (int) (this.rotRatioY*this.clockText.posY) + this.clockText.shadowOffY);
                    }
                    flash.DrawString(this.currentTime,
                                     new Font(this.clockText.fontFamily, this.clockText.fontSize, FontStyle.Bold),
                                     new SolidBrush(this.clockText.fontColor),
                                     (int) (this.rotRatioX*this.clockText.posX), (int) (this.rotRatioY*this.clockText.posY));
                }
            }

            // Alarm.
            if (this.doAlarm)
            {
                if (this.alarmText.centered)
                {
                    if (this.alarmText.shadow)
                    {
                        flash.DrawString(this.currentAlarm,
                                         new Font(this.alarmText.fontFamily, this.alarmText.fontSize, FontStyle.Bold),
                                         new SolidBrush(this.alarmText.shadowColor),
                                         (this.screenRight -
                                          (int)
                                          flash.MeasureString(this.currentAlarm,
                                                              new Font(this.alarmText.fontFamily,
                                                                       this.alarmText.fontSize,
                                                                       FontStyle.Bold)).Width)/2 +
                                         this.alarmText.shadowOffX,
                                         (int) (this.rotRatioY*this.alarmText.posY) + this.alarmText.shadowOffY);
                    }
                    flash.DrawString(this.currentAlarm,
                                     new Font(this.alarmText.fontFamily, this.alarmText.fontSize,
                                              FontStyle.Bold), new SolidBrush(this.alarmText.fontColor),
                                     (this.screenRight -
                                      (int)
                                      flash.MeasureString(this.currentAlarm,
                                                          new Font(this.alarmText.fontFamily, this.alarmText.fontSize,
                                                                   FontStyle.Bold)).Width)/2,
                                     (int) (this.rotRatioY*this.alarmText.posY));
                }
                else
                {
                    if (this.alarmText.shadow)
                    {
                        flash.DrawString(this.currentAlarm,
                                         new Font(this.alarmText.fontFamily, this.alarmText.fontSize,
                                                  FontStyle.Bold), new SolidBrush(this.alarmText.shadowColor),
                                         (int) (this.rotRatioX*this.alarmText.posX) + this.alarmText.shadowOffX,
                                         (int) (this.rotRatioY*this.alarmText.posY) + this.alarmText.shadowOffY);
                    }
                    flash.DrawString(this.currentAlarm,
                                     new Font(this.alarmText.fontFamily, this.alarmText.fontSize, FontStyle.Bold),
                                     new SolidBrush(this.alarmText.fontColor),
                                     (int) (this.rotRatioX*this.alarmText.posX), (int) (this.rotRatioY*this.alarmText.posY));
                }
            }

            // Date.
            if (this.doDate)
            {
                if (this.dateText.centered)
                {
                    if (this.dateText.shadow)
                    {
                        flash.DrawString(this.currentDate,
                                         new Font(this.dateText.fontFamily, this.dateText.fontSize, FontStyle.Bold),
                                         new SolidBrush(this.dateText.shadowColor),
                                         (this.screenRight -
                                          (int)
                                          flash.MeasureString(this.currentDate,
                                                              new Font(this.dateText.fontFamily, this.dateText.fontSize,
                                                                       FontStyle.Bold)).Width)/2 +
                                         this.dateText.shadowOffX,
                                         (int) (this.rotRatioY*this.dateText.posY) + this.dateText.shadowOffY);
                    }
                    flash.DrawString(this.currentDate,
                                     new Font(this.dateText.fontFamily, this.dateText.fontSize, FontStyle.Bold),
                                     new SolidBrush(this.dateText.fontColor),
                                     (this.screenRight -
                                      (int)
                                      flash.MeasureString(this.currentDate,
                                                          new Font(this.dateText.fontFamily, this.dateText.fontSize,
                                                                   FontStyle.Bold)).Width)/2,
                                     (int) (this.rotRatioY*this.dateText.posY));
                }
                else
                {
                    if (this.dateText.shadow)
                    {
                        flash.DrawString(this.currentDate,
                                         new Font(this.dateText.fontFamily, this.dateText.fontSize, FontStyle.Bold),
                                         new SolidBrush(this.dateText.shadowColor),
                                         (int) (this.rotRatioX*this.dateText.posX) + this.dateText.shadowOffX,
                                         (int) (this.rotRatioY*this.dateText.posY) + this.dateText.shadowOffY);
                    }
                    flash.DrawString(this.currentDate,
                                     new Font(this.dateText.fontFamily, this.dateText.fontSize, FontStyle.Bold),
                                     new SolidBrush(this.dateText.fontColor),
                                     (int) (this.rotRatioX*this.dateText.posX), (int) (this.rotRatioY*this.dateText.posY));
                }
            }

            // Appointment.
            if (this.doAppointment)
            {
                // The appointment has both layouts like the phone text. Centered draws the split
                // lines, and positioned draws the single appointment string.
                int j;
                int textPos;
                
                if (this.appointmentText.centered)
                {
                    // multipleAppointmentStrings is null until UpdateOfficeSafe builds it with
                    // posX 0, and again when there is no next appointment; then the centered
                    // layout draws nothing.
                    if (this.multipleAppointmentStrings != null)
                    {
                        j = 0;
                        textPos = (int) (this.rotRatioY*this.appointmentText.posY);
                        while (j < this.multipleAppointmentStrings.Length)
                        {
                            if (this.appointmentText.shadow)
                            {
                                flash.DrawString(this.multipleAppointmentStrings[j],
                                                 new Font(this.appointmentText.fontFamily,
                                                          this.appointmentText.fontSize,
                                                          FontStyle.Bold),
                                                 new SolidBrush(this.appointmentText.shadowColor),
                                                 (this.screenRight -
                                                  (int)
                                                  flash.MeasureString(this.multipleAppointmentStrings[j],
                                                                      new Font(this.appointmentText.fontFamily,
                                                                               this.appointmentText.fontSize,
                                                                               FontStyle.Bold)).Width)/2 +
                                                 this.appointmentText.shadowOffX,
                                                 textPos + this.appointmentText.shadowOffY);
                            }
                            flash.DrawString(this.multipleAppointmentStrings[j],
                                             new Font(this.appointmentText.fontFamily,
                                                      this.appointmentText.fontSize, FontStyle.Bold),
                                             new SolidBrush(this.appointmentText.fontColor),
                                             (this.screenRight -
                                              (int)
                                              flash.MeasureString(this.multipleAppointmentStrings[j],
                                                                  new Font(this.appointmentText.fontFamily,
                                                                           this.appointmentText.fontSize,
                                                                           FontStyle.Bold)).Width)/2, textPos);
                            j++;
                            textPos += this.appointmentText.fontSize + 5;
                        }
                    }
                }
                else
                {
                    // The positioned layout draws appointment as one string, which is empty when
                    // there is no next appointment.
                    if (this.appointmentText.shadow)
                    {
                        flash.DrawString(this.appointment,
                                         new Font(this.appointmentText.fontFamily,
                                                  this.appointmentText.fontSize,
                                                  FontStyle.Bold),
                                         new SolidBrush(this.appointmentText.shadowColor),
                                         (int) (this.rotRatioX*this.appointmentText.posX) +
                                         this.appointmentText.shadowOffX,
                                         (int) (this.rotRatioY*this.appointmentText.posY) +
                                         this.appointmentText.shadowOffY);
                    }
                    flash.DrawString(this.appointment,
                                     new Font(this.appointmentText.fontFamily,
                                              this.appointmentText.fontSize, FontStyle.Bold),
                                     new SolidBrush(this.appointmentText.fontColor),
                                     (int) (this.rotRatioX*this.appointmentText.posX),
                                     (int) (this.rotRatioY*this.appointmentText.posY));
                }
            }

            #endregion

            flash.Dispose();

            e.Graphics.DrawImage(this.bbuffer, 0, 0);
            base.OnPaint(e);

            // Refresh the gauges once, in order to provide them with data fast.
            if (doGaugeInvalidate)
            {
                // Gauges paint by copying their patch of bbuffer, so they must repaint after
                // events that change the buffer's background: a call starting or ending, or a new
                // hour with the hourly wallpaper.
                this.batteryGauge.Invalidate();
                this.volumeGauge.Invalidate();
                this.taskGauge.Invalidate();
                this.emailGauge.Invalidate();
                this.callsGauge.Invalidate();
                this.weatherGauge.Invalidate();
                this.signalGauge.Invalidate();
                this.messGauge.Invalidate();

                // Cleared here so the gauges are not forced to repaint on every form paint, only
                // on the next one after a flag.
                doGaugeInvalidate = false;
            }
        }

        /// <summary>
        /// Leaving this empty stops the form from erasing its background before OnPaint covers the
        /// whole client area with the buffer.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Needs to be here, since the buffer handles the background image.
        }

        #region Delegates

        #region KeyboardProcess

        /// <summary>
        /// Runs for every hardware key press and release, system-wide, while the hook is installed.
        /// Returning the result of CallNextHookEx lets a key go on to other code. Returning 1
        /// swallows it, which is what happens to every key not matched below.
        /// </summary>
        private static int KeyboardHookProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // lParam points at the native key record, which is copied here to read vkCode.
            var hookStruct = (NativeMethods.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam,
                                                                      typeof (
                                                                          NativeMethods.KBDLLHOOKSTRUCT));
            if (code >= 0)
            {
                // The backlight key always passes. The right key passes only when the D-pad may
                // feed the pressure bar through KeyIsDown.
                if ((hookStruct.vkCode == VK_RIGHT && enableDPAD)
                    || (hookStruct.vkCode == VK_OFF)) // is it a key event?.
                {
                    return NativeMethods.CallNextHookEx(NativeMethods.WH_KEYBOARD_LL, code, wParam, lParam);
                }
                // Without slider answering, a real F3 during a call first starts the dialer
                // program and sets dialerStarted, which lets the phone thread quit when
                // quitOnAnswer is on. The hook then waits 250 ms before passing the key on.
                if ((hookStruct.vkCode == VK_F3) && phoneRinging && !sliderAnswer) // answer!
                {
                    // Fires up the dialer, necessary for S/W incalcall app.
                    var p = new Process();
                    p.StartInfo.FileName = @"\Windows\cprog.exe";
                    p.Start();
                    p.Dispose();
                    dialerStarted = true;

                    Thread.Sleep(250);

                    return NativeMethods.CallNextHookEx(NativeMethods.WH_KEYBOARD_LL, code, wParam, lParam);
                }
                // At this point, this is handled natively, so we can safely ignore it here.
                if ((hookStruct.vkCode == VK_F4) && phoneRinging && !sliderAnswer)
                {
                    return NativeMethods.CallNextHookEx(NativeMethods.WH_KEYBOARD_LL, code, wParam, lParam);
                }
                // With slider answering, F3 and F4 pass only while noKeyPress is set, which
                // KeyIsUp and ScreenMouseUp do just before sending one of them. A physical F3 or
                // F4 at other times is swallowed.
                if (sliderAnswer && phoneRinging && noKeyPress)
                {
                    switch (hookStruct.vkCode)
                    {
                        case VK_F3:
                            {
                                // Fires up the dialer, necessary for S/W incalcall app.
                                var p = new Process();
                                p.StartInfo.FileName = @"\Windows\cprog.exe";
                                p.Start();
                                p.Dispose();
                                dialerStarted = true;

                                return NativeMethods.CallNextHookEx(NativeMethods.WH_KEYBOARD_LL, code, wParam,
                                                                    lParam);
                            }
                        case VK_F4:
                            {
                                // At this point, this is handled natively.
                                return NativeMethods.CallNextHookEx(NativeMethods.WH_KEYBOARD_LL, code, wParam, lParam);
                            }
                    }
                    // Any other key seen while noKeyPress is set clears it, and that key is still
                    // swallowed. A passed F3 or F4 returns before this line and leaves noKeyPress
                    // set, so both its down and up events get through.
                    noKeyPress = false; // Reset in case of an unconventional behaviour. 
                }
            }
            // Default response
            return 1;
        }
        #endregion

        /// <summary>
        /// Exits on incoming call notification
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="arg"></param>
        private void QuitOnIncomingCall(object sender, ChangeEventArgs arg)
        {
            // Quits on any change of PhoneIncomingCall without reading its new value. Quit
            // marshals again to the UI thread, and an Invoke from the UI thread runs directly, so
            // both hops end on the UI thread.
            var quitDel = new ThreadSafeQuitDelegate(this.Quit);
            this.Invoke(quitDel);
        }

        /// <summary>
        /// Gets the current wallpaper
        /// </summary>
        private void GetWallpaper()
        {
            // Portrait, which is DMDO_0, and every other rotation use separate folders and
            // fallbacks. With the hourly effect on, the file is named by the hour without padding:
            // hour 7 gives portrait_7.jpg and hour 19 gives portrait_19.jpg. A missing hour file
            // falls back to wallpaper.jpg or wallpaperL.jpg.
            switch (this.screenRotation)
            {
                case NativeMethods.DMDO_0:
                    {
                        string hourWallpaper = this.basePath + "/img/walls/portrait/portrait_" +
                                               this.stime.wHour + ".jpg";
                        // Scale(Image) sizes by rotRatio, so wallpapers are expected at the
                        // configured design resolution: a 240 x 320 image at ratio 2 fills 480 x
                        // 640. OnPaint disposes the frame this replaces.
                        this.bbuffer = this.doSunscapeEffect && File.Exists(hourWallpaper)
                                           ? this.Scale(
                                               new Bitmap(hourWallpaper))
                                           : this.Scale(
                                               new Bitmap(this.basePath + "/img/wallpaper.jpg"));
                        break;
                    }
                default:
                    {
                        string hourWallpaper = this.basePath + "/img/walls/landscape/landscape_" +
                                               this.stime.wHour + ".jpg";
                        this.bbuffer = this.doSunscapeEffect && File.Exists(hourWallpaper)
                                           ? this.Scale(
                                               new Bitmap(hourWallpaper))
                                           : this.Scale(
                                               new Bitmap(this.basePath + "/img/wallpaperL.jpg"));
                        break;
                    }
            }
        }

        /// <summary>
        /// Handles the phone call notifications
        /// </summary>
        private void Phone()
        {
            // Polls once a second on its own thread. It detects a new incoming call and builds the
            // caller text from phoneText.format, and when the call is over it restores the normal
            // look. Both changes reload the Orientation and Pressure settings on the UI thread and
            // repaint; the delegates are made once and reused.
            var invalidateDel = new ThreadSafeInvalidateDelegate(this.Invalidate);
            var read = new ThreadSafeReadSettings(this.ReadSettings);

            #region Main Thread Block

            while (true)
            {
                // Checked first on each tick, so once the hook has started the dialer with
                // quitOnAnswer on, the app quits on the next tick whatever the call state.
                if (dialerStarted && quitOnAnswer)
                {
                    this.Quit();
                }
                else if (SystemState.PhoneIncomingCall && !phoneRinging)
                {
                    // Retrieves the caller id and reformats it.
                    object oID = SystemState.GetValue(SystemProperty.PhoneIncomingCallerID);
                    // con stays null when there is no caller id. Each contact read below then
                    // throws, and the matching unknown string from the Locale settings is used
                    // instead.
                    Contact con = null;

                    if (oID != null)
                    {
                        con = new Contact(new ItemId((int) oID));
                    }

                    // Used to bypass the anti multiple presses on incoming call.
                    numPresses = 0;

                    // Format codes: m middle name, g nickname, f first name, n last name, t title,
                    // o number, l a '\n' and L a '\r'; any other character is copied as it is. For
                    // example "f n" gives first name, space, last name.
                    var call = new StringBuilder();
                    char[] format = this.phoneText.format.ToCharArray();

                    for (int i = 0; i < format.Length; i++)
                    {
                        switch (format[i])
                        {
                            case 'm':
                                {
                                    try
                                    {
                                        call.Append(con.MiddleName);
                                    }
                                    catch
                                    {
                                        call.Append(phoneUnknownMiddlename);
                                    }
                                    break;
                                }
                            case 'g':
                                {
                                    try
                                    {
                                        call.Append(con.Nickname);
                                    }
                                    catch
                                    {
                                        call.Append(phoneUnknownNick);
                                    }
                                    break;
                                }
                            case 'f':
                                {
                                    try
                                    {
                                        call.Append(con.FirstName);
                                    }
                                    catch
                                    {
                                        call.Append(phoneUnknownFirstname);
                                    }
                                    break;
                                }
                            case 'n':
                                {
                                    try
                                    {
                                        call.Append(con.LastName);
                                    }
                                    catch
                                    {
                                        call.Append(phoneUnknownName);
                                    }
                                    break;
                                }
                            case 't':
                                {
                                    try
                                    {
                                        call.Append(con.Title);
                                    }
                                    catch
                                    {
                                        call.Append(phoneUnknownTitle);
                                    }
                                    break;
                                }
                            case 'o':
                                {
                                    try
                                    {
                                        // The number comes from the system state rather than the
                                        // contact, so it appears even without a contact.
                                        // phoneUnknownNumber is used only if the read throws.
                                        call.Append(SystemState.PhoneIncomingCallerNumber);
                                    }
                                    catch
                                    {
                                        call.Append(phoneUnknownNumber);
                                    }
                                    break;
                                }
                            case 'l':
                                {
                                    call.Append("\n");
                                    break;
                                }
                            case 'L':
                                {
                                    // '\r' is the line break the centered layout splits on.
                                    call.Append("\r");
                                    break;
                                }
                            default:
                                {
                                    call.Append(format[i]);
                                    break;
                                }
                        }
                    }

                    // The text is split only when posX is 0, which also covers a posX that failed
                    // to parse. "fLo" gives two lines: the first name, then the number.
                    if (this.phoneText.posX == 0)
                    {
                        this.multiplePhoneStrings = Regex.Split(call.ToString(), "\r");
                    }

                    // String management done, write it.
                    this.phoneCallString = call.ToString();

                    // phoneRinging must be set before the settings reload, because the Pressure
                    // section loads the answer and reject segment images only while a call rings
                    // with slider answering on.
                    phoneRinging = true;
                    doGaugeInvalidate = true;
                    // Orientation goes with Pressure because the pressure paths need the
                    // orientation string.
                    this.Invoke(read, new object[] {config.Orientation | config.Pressure});

                    // The repaint shows the caller picture and text, and doGaugeInvalidate makes
                    // that paint also redraw the gauges over the new background.
                    this.Invoke(invalidateDel);
                }
                // We have a own method in place, so we can avoid orientation problems.
                else if ((SystemState.PhoneActiveCallCount == 0) && phoneRinging)
                {
                    // The call counts as over once no call is active. Clearing phoneIsHandled lets
                    // the next call be answered or rejected again, and the reload puts the normal
                    // segment images back.
                    phoneIsHandled = false;
                    phoneRinging = false;
                    doGaugeInvalidate = true;

                    this.Invoke(read, new object[] {config.Orientation | config.Pressure});

                    this.Invoke(invalidateDel);
                }

                Thread.Sleep(1000);
            }

            #endregion
        }


        /// <summary>
        /// Periodically updates the weather while a connection is available
        /// </summary>
        private void UpdateWeather()
        {
            // Every sleepWeather ms, if any connection exists, it first requests a fixed web page
            // with a 5 s timeout, and only a response leads to UpdateWeatherSafe. Any exception, a
            // timeout included, skips the round until the next sleep.
            while (true)
            {
                if (SystemState.ConnectionsCount > 0)
                {
                    try
                    {
                        HttpWebResponse response = null;
                        var request = WebRequest.Create("http://www.yahoo.com") as HttpWebRequest;
                        if (request != null)
                        {
                            request.Timeout = 5000;

                            response = request.GetResponse() as HttpWebResponse;

                            if (request.HaveResponse && response != null)
                            {
                                // UpdateWeatherSafe runs on this thread, so its XML download does
                                // not hold up the UI thread.
                                this.UpdateWeatherSafe();
                            }
                        }
                        // The response is closed whether or not the weather was fetched, which
                        // releases the connection before the thread sleeps.
                        if (response != null)
                        {
                            response.Close();
                        }
                    }
                    catch
                    {
                        // We ignore this if we don't get response. It will update once we get a connection.
                    }
                }

                // sleepWeather is read at each loop, but only the General section sets it, so it
                // stays at the constructor's value.
                Thread.Sleep(this.sleepWeather);
            }
        }

        /// <summary>
        /// Updates weather gadget
        /// </summary>
        private void UpdateWeatherSafe()
        {
            // The result goes to img\wtr\now.png, which UpdateOfficeSafe loads into the weather
            // gauge; that file is the only handoff between the two, and it is written on the UI
            // thread, where UpdateOfficeSafe reads it. Any failure, including a missing condition
            // node, keeps the previous file.
            try
            {
                var doc = new XmlDocument();
                // weatherLocation is appended as the p query value of the feed address.
                doc.Load("http://xml.weather.yahoo.com/forecastrss?p=" + this.weatherLocation);

                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("yweather", "http://xml.weather.yahoo.com/ns/rss/1.0");

                XmlNode node = doc.SelectSingleNode("//rss/channel/item/yweather:condition", ns);
                // The code attribute names the icon file, so code 11 loads img/wtr/11.png. temp is
                // parsed as a whole number before any conversion.
                var weatherFile = this.basePath + "/img/wtr/" + node.Attributes["code"].InnerText + ".png";

                this.weatherTemperature = int.Parse(node.Attributes["temp"].InnerText);

                // Without an icon for the code nothing is saved, and now.png keeps the last
                // picture.
                if (File.Exists(weatherFile))
                {
                    var weatherImage = new Bitmap(weatherFile);
                    weatherImage = this.Scale(weatherImage);

                    var g = Graphics.FromImage(weatherImage);

                    // Only 'c' or 'C' converts, by (t - 32) * 5 / 9, and the result is truncated
                    // toward zero: 70 gives 21 and 20 gives -6.
                    if (this.weatherStandard == 'c' || this.weatherStandard == 'C')
                        this.weatherTemperature = (int) ((this.weatherTemperature - 32)*0.5555556F);

                    // The number is drawn onto the scaled icon at the gadget offsets, which
                    // ReadSettings already scaled by rotRatio.
                    g.DrawString(this.weatherTemperature.ToString(),
                                 new Font(this.weatherGadget.FontFamily, this.weatherGadget.FontSize, FontStyle.Bold),
                                 new SolidBrush(this.weatherGadget.FontColor), this.weatherGadget.OffX,
                                 this.weatherGadget.OffY);
                    g.Dispose();

                    // Saving runs on the UI thread through Invoke, the same thread that reads
                    // now.png in UpdateOfficeSafe, so the write and the read never overlap.
                    this.Invoke(new ThreadSafeWeatherDelegate(delegate { weatherImage.Save(this.basePath + "/img/wtr/now.png", ImageFormat.Png); }));
                }
            }
            catch
            {
                // Weather is not critical, it will update next time.
            }
        }

        /// <summary>
        /// Updates office gadgets.
        /// </summary>
        private void UpdateOffice()
        {
            // Calls UpdateOfficeSafe on the UI thread right away, then every sleepOffice ms.
            // Invoke waits for each run to finish before the sleep starts.
            var safe = new ThreadSafeOfficeUpdateDelegate(this.UpdateOfficeSafe);

            #region Main Thread Block

            while (true)
            {
                this.Invoke(safe);

                Thread.Sleep(this.sleepOffice);
            }

            #endregion
        }

        /// <summary>
        /// Updates office gadgets.
        /// </summary>
        private void UpdateOfficeSafe()
        {
            // doInvalid records whether any drawn text changed. The gauges are invalidated one by
            // one, so only a text change repaints the whole form at the end.
            bool doInvalid = false;

            if (this.doAlarm)
            {
                // A negative alarmIndex means there is no alarm to show, and the text is cleared
                // in the else branch.
                var alarms = new Alarms();
                if (alarms.alarmIndex >= 0)
                {
                    var sb = new StringBuilder();
                    // Alarm codes: H or h hour, M or m minute, W or w day, S or s alarm text;
                    // anything else is copied.
                    char[] format = this.alarmText.format.ToCharArray();
                    for (int i = 0; i < this.alarmText.format.Length; i++)
                    {
                        switch (format[i])
                        {
                            case 'H': // Hour without zero, 24h sys.
                            case 'h': // Hour without zero, 24h sys.
                                {
                                    // timeSet counts minutes, so the hour is an integer division
                                    // by 60 with no leading zero: 450 gives 7.
                                    sb.Append(alarms.timeSet[alarms.alarmIndex]/60);
                                    break;
                                }
                            case 'M': // Minute with zero.
                            case 'm': // Minute with zero.
                                {
                                    // The minute comes from the fraction: 450 / 60 is 7.5, minus 7
                                    // leaves 0.5, and times 60 plus 0.5 truncates to 30. A
                                    // one-digit minute gets a leading zero.
                                    int min = (int)
                                              ((((float) alarms.timeSet[alarms.alarmIndex])/60 -
                                                alarms.timeSet[alarms.alarmIndex]/60)*60 +
                                               0.5F);
                                    if (min.ToString().Length < 2)
                                        sb.Append("0" + min);
                                    else
                                        sb.Append(min);
                                    break;
                                }
                            case 'W':
                            case 'w':
                                {
                                    // The alarm's day value is looked up in dayTranslator, and the
                                    // matching index j picks the weekday name. No match appends
                                    // nothing.
                                    for (int j = 0; j < alarms.dayTranslator.Length; j++)
                                    {
                                        if (alarms.daysSet[alarms.alarmIndex] == alarms.dayTranslator[j])
                                        {
                                            if (doHumanTime)
                                            {
                                                // Tomorrow wraps at the end of the week: on
                                                // Saturday, 6, index 0 is tomorrow. Each break
                                                // leaves the day search once a name has been
                                                // written.
                                                if (j == (this.stime.wDayOfWeek + 1) % 7)
                                                {
                                                    sb.Append(i8n_tomorrow);
                                                    break;
                                                }
                                                else if (j == this.stime.wDayOfWeek) // carrying the stime above
                                                {
                                                    sb.Append(i8n_today);
                                                    break;
                                                }
                                                sb.Append(i8n_daysOfWeek[j]);
                                                break;
                                            }
                                            sb.Append(i8n_daysOfWeek[j]);
                                            break;
                                        }
                                    }
                                    break;
                                }
                            case 'S':
                            case 's':
                                {
                                    // Trailing NUL characters are trimmed from the alarm text, and
                                    // a null entry adds nothing.
                                    if (alarms.textSet[alarms.alarmIndex] != null)
                                        sb.Append(alarms.textSet[alarms.alarmIndex].TrimEnd('\0'));
                                    break;
                                }
                            default:
                                {
                                    sb.Append(format[i]);
                                    break;
                                }
                        }
                    }
                    if (sb.ToString() != this.currentAlarm)
                    {
                        this.currentAlarm = sb.ToString();
                        doInvalid = true;
                    }
                }
                else
                {
                    // With no alarm, the text is set to empty and a repaint is requested on every
                    // run, not only when the text changes.
                    this.currentAlarm = string.Empty;
                    doInvalid = true;
                }
            }

            if (this.doDate)
            {
                // stime is shared with the clock thread. The date refreshes it right before
                // formatting so the day is current.
                NativeMethods.GetLocalTime(ref this.stime);
                // Date codes: D or d day with leading zero (5 gives 05), M month name, m month
                // number with leading zero, W or w weekday name, Y or y the year in full; anything
                // else is copied.
                char[] format = this.dateText.format.ToCharArray();
                var sb = new StringBuilder();

                for (int i = 0; i < format.Length; i++)
                {
                    switch (format[i])
                    {
                        case 'D': // Date with zero
                        case 'd': // Date with zero
                            {
                                if (this.stime.wDay.ToString().Length < 2)
                                    sb.Append("0" + this.stime.wDay);
                                else
                                    sb.Append(this.stime.wDay.ToString());
                                break;
                            }
                        case 'M': // Month (in words)
                            {
                                // wMonth runs from 1 to 12, so month 1 reads i8n_months[0].
                                sb.Append(i8n_months[this.stime.wMonth - 1]);
                                break;
                            }
                        case 'm': // Month (with zero)
                            {
                                if (SystemState.Time.Month.ToString().Length < 2)
                                    sb.Append("0" + this.stime.wMonth);
                                else
                                    sb.Append(this.stime.wMonth.ToString());
                                break;
                            }
                        case 'W': // Week day
                        case 'w': // Week day
                            {
                                // wDayOfWeek counts from Sunday as 0, so day_1 in the settings is
                                // the name shown on Sundays.
                                sb.Append(i8n_daysOfWeek[this.stime.wDayOfWeek]);
                                break;
                            }
                        case 'Y':
                        case 'y':
                            {
                                sb.Append(this.stime.wYear.ToString());
                                break;
                            }
                        default:
                            {
                                sb.Append(format[i]);
                                break;
                            }
                    }
                }

                if (this.currentDate != sb.ToString())
                {
                    this.currentDate = sb.ToString();
                    doInvalid = true;
                }
            }

            if (this.doAppointment)
            {
                try
                {
                    // With no next appointment this is null, the first field read throws, and the
                    // catch clears the text. Every value below comes from the appointment's start
                    // time, subject or location.
                    Appointment nextAppointment = SystemState.CalendarNextAppointment;
                    // Codes: S subject, H hour, D day, M month name, o month number, m minute with
                    // zero, W weekday or today/tomorrow, Y year, L '\r', l '\n', P location;
                    // anything else is copied.
                    char[] format = this.appointmentText.format.ToCharArray();

                    var sb = new StringBuilder();

                    for (int i = 0; i < format.Length; i++)
                    {
                        switch (format[i])
                        {
                            case 'S':
                            case 's':
                                {
                                    sb.Append(nextAppointment.Subject);
                                    break;
                                }
                            case 'H': // Hour
                            case 'h': // Hour
                                {
                                    // The hour is on the 24-hour clock with no leading zero: 9
                                    // stays 9 and 21 stays 21.
                                    sb.Append(nextAppointment.Start.Hour.ToString());
                                    break;
                                }
                            case 'D': // Day
                            case 'd': // Day
                                {
                                    sb.Append(nextAppointment.Start.Day.ToString());
                                    break;
                                }
                            case 'M': // Month (in words)
                                {
                                    // Month 1 is index 0 of i8n_months.
                                    sb.Append(i8n_months[nextAppointment.Start.Month - 1]);
                                    break;
                                }
                            case 'o':
                                {
                                    // The month's number: March gives 3.
                                    sb.Append(nextAppointment.Start.Month);
                                    break;
                                }
                            case 'm': // Minute with zero
                                {
                                    if (nextAppointment.Start.Minute.ToString().Length < 2)
                                        sb.Append("0" + nextAppointment.Start.Minute);
                                    else
                                        sb.Append(nextAppointment.Start.Minute.ToString());
                                    break;
                                }
                            case 'W': // Week day
                            case 'w': // Week day
                                {
                                    if (doHumanTime)
                                    {
                                        // Today and tomorrow are the dates, so the same weekday a
                                        // week on is the day's name. DayOfWeek counts from Sunday
                                        // = 0, the order of i8n_daysOfWeek.
                                        var today = new DateTime(this.stime.wYear, this.stime.wMonth, this.stime.wDay);
                                        if (nextAppointment.Start.Date == today.AddDays(1))
                                        {
                                            sb.Append(i8n_tomorrow);
                                        }
                                        else if (nextAppointment.Start.Date == today)
                                        {
                                            sb.Append(i8n_today);
                                        }
                                        else
                                        {
                                            sb.Append(i8n_daysOfWeek[(int) nextAppointment.Start.DayOfWeek]);
                                        }
                                    }
                                    else
                                    {
                                        sb.Append(i8n_daysOfWeek[(int) nextAppointment.Start.DayOfWeek]);
                                    }
                                    break;
                                }
                            case 'Y': // year
                            case 'y': // year
                                {
                                    sb.Append(nextAppointment.Start.Year.ToString());
                                    break;
                                }
                            case 'L':
                                {
                                    sb.Append("\r");
                                    break;
                                }
                            case 'l':
                                {
                                    sb.Append("\n");
                                    break;
                                }
                            case 'P': // Appointment location
                            case 'p': // Appointment location
                                {
                                    sb.Append(nextAppointment.Location);
                                    break;
                                }
                            default:
                                {
                                    sb.Append(format[i]);
                                    break;
                                }
                        }
                    }

                    // Same split rule as the phone text: rebuilt only when posX is 0, split at
                    // each 'L'.
                    if (this.appointmentText.posX == 0)
                    {
                        this.multipleAppointmentStrings = Regex.Split(sb.ToString(), "\r");
                    }

                    if (this.appointment != sb.ToString())
                    {
                        this.appointment = sb.ToString();
                        doInvalid = true;
                    }
                }
                catch
                {
                    // No appointments.
                    this.multipleAppointmentStrings = null;
                    // With no appointment, the text is emptied once. Later runs find it already
                    // empty and do not request a repaint.
                    if (this.appointment != string.Empty)
                    {
                        this.appointment = string.Empty;
                        doInvalid = true;
                    }
                }
            }

            if (this.doWeather)
            {
                // now.png is loaded fresh on every run and set as Image before the gauge is first
                // shown, so DisplayWeather finds an image when it paints. It is read into memory,
                // so the image does not hold the file that UpdateWeatherSafe writes again, and the
                // image before is released.
                if (File.Exists(this.basePath + "/img/wtr/now.png"))
                {
                    var w = new Bitmap(new MemoryStream(File.ReadAllBytes(this.basePath + "/img/wtr/now.png")));
                    Image previous = this.weatherGauge.Image;

                    this.weatherGauge.Image = w;
                    if (previous != null)
                        previous.Dispose();

                    // The gauge is shown only once an image has been set, and nothing here hides
                    // it again.
                    if (!this.weatherGauge.Visible)
                    {
                        this.weatherGauge.Visible = true;
                        this.weatherGauge.Invalidate();
                    }
                }
            }

            if (this.doSignal)
            {
                // The gauge is shown and repainted only when the strength changes. signalCount
                // starts at 0, so a strength that stays 0 leaves the gauge hidden.
                if (this.signalCount != SystemState.PhoneSignalStrength)
                {
                    this.signalCount = SystemState.PhoneSignalStrength;
                    if (!this.signalGauge.Visible)
                        this.signalGauge.Visible = true;

                    this.signalGauge.Invalidate();
                }
            }
            else if (this.signalGauge.Visible)
            {
                // Turning the feature off hides the gauge on the next office run.
                this.signalGauge.Visible = false;
                this.signalGauge.Invalidate();
            }

            if (this.doBattery)
            {
                var status = new NativeMethods.SYSTEM_POWER_STATUS_EX();
                // The power status is read fresh on each run and compared as text. batteryPercent
                // starts null, so the first run always shows the gauge.
                NativeMethods.GetSystemPowerStatusEx(status, false);

                if (this.batteryPercent != status.BatteryLifePercent.ToString())
                {
                    this.batteryPercent = status.BatteryLifePercent.ToString();

                    if (!this.batteryGauge.Visible)
                        this.batteryGauge.Visible = true;

                    this.batteryGauge.Invalidate();
                }
            }
            else if (this.batteryGauge.Visible)
            {
                this.batteryGauge.Visible = false;
                this.batteryGauge.Invalidate();
            }

            #region Message log indicators


            // The volume gauge is only made visible here. Its value is read from the registry at
            // paint time, so it changes only when something invalidates it, such as OnPaint's
            // one-time gauge refresh.
            if (this.doVolume && !this.volumeGauge.Visible)
            {
                this.volumeGauge.Visible = true;
                this.volumeGauge.Invalidate();
            }

            // Hidden when the count drops to 0 or the feature is off; otherwise shown and repainted
            // when the count changes or the gauge is hidden.
            if (this.doTasks && SystemState.TasksActive > 0)
            {
                // A hidden gauge is shown again even when the count matches: a count of 2 that
                // drops to 0 hides the gauge but leaves taskCount at 2, and a return to 2 must
                // still show it.
                if (this.taskCount != SystemState.TasksActive || !this.taskGauge.Visible)
                {
                    this.taskCount = SystemState.TasksActive;

                    if (!this.taskGauge.Visible)
                        this.taskGauge.Visible = true;

                    this.taskGauge.Invalidate();
                }
            }
            else if (this.taskGauge.Visible)
            {
                this.taskGauge.Visible = false;
                this.taskGauge.Invalidate();
            }

            // Email follows the task rule with the total unread email count.
            if (this.doEmail && SystemState.MessagingTotalEmailUnread > 0)
            {
                if (this.emailCount != SystemState.MessagingTotalEmailUnread || !this.emailGauge.Visible)
                {
                    this.emailCount = SystemState.MessagingTotalEmailUnread;

                    if (!this.emailGauge.Visible)
                        this.emailGauge.Visible = true;

                    this.emailGauge.Invalidate();
                }
            }
            else if (this.emailGauge.Visible)
            {
                this.emailGauge.Visible = false;
                this.emailGauge.Invalidate();
            }

            try
            {
                // Messages use the sum of unread MMS and SMS. If either read throws, the catch
                // hides the gauge.
                if (this.doMess && (SystemState.MessagingMmsUnread + SystemState.MessagingSmsUnread > 0))
                {
                    if (this.messCount != SystemState.MessagingMmsUnread + SystemState.MessagingSmsUnread || !this.messGauge.Visible)
                    {
                        this.messCount = SystemState.MessagingMmsUnread + SystemState.MessagingSmsUnread;

                        if (!this.messGauge.Visible)
                            this.messGauge.Visible = true;

                        this.messGauge.Invalidate();
                    }
                }
                else if (this.messGauge.Visible)
                {
                    this.messGauge.Visible = false;
                    this.messGauge.Invalidate();
                }
            }
            catch // MessagingMmsUnread will throw an exception when misused. Whatever.
            {
                if (this.messGauge.Visible)
                {
                    this.messGauge.Visible = false;
                    this.messGauge.Invalidate();
                }
            }

            try
            {
                // Missed calls follow the same rule, and a throw also hides the gauge.
                if (this.doCalls && SystemState.PhoneMissedCalls > 0)
                {
                    if (this.callsCount != SystemState.PhoneMissedCalls || !this.callsGauge.Visible)
                    {
                        this.callsCount = SystemState.PhoneMissedCalls;

                        if (!this.callsGauge.Visible)
                            this.callsGauge.Visible = true;

                        this.callsGauge.Invalidate();
                    }
                }
                else if (this.callsGauge.Visible)
                {
                    this.callsGauge.Visible = false;
                    this.callsGauge.Invalidate();
                }
            }
            catch // PhoneMissedCalls may throw an exception as well.
            {
                if (this.callsGauge.Visible)
                {
                    this.callsGauge.Visible = false;
                    this.callsGauge.Invalidate();
                }
            }

            #endregion

            if (doInvalid)
            {
                this.Invalidate();
            }
        }

        /// <summary>
        /// Clock can't break, it just sometimes does
        /// </summary>
        private void Clock()
        {
            // Ticks about once a second on its own thread. It refreshes stime, updates the clock
            // text on the UI thread, flags the gauges on an hour change, counts toward screen off
            // and quits when alarmNow is set.
            var safe = new ThreadSafeClockUpdateDelegate(this.UpdateClockSafe);
            var quitDel = new ThreadSafeQuitDelegate(this.Quit);

            int counter = 0;
            while (true)
            {
                NativeMethods.GetLocalTime(ref this.stime);

                if (this.doClock)
                {
                    this.Invoke(safe);
                }

                // currentHour starts at 0, so the first tick at any other hour also raises the
                // flag. The new wallpaper itself appears at the next form paint, since OnPaint
                // loads it every time.
                if (this.doSunscapeEffect && this.currentHour != this.stime.wHour)
                {
                    doGaugeInvalidate = true;
                    this.currentHour = this.stime.wHour;
                }

                if (doScreenOff)
                {
                    // counter counts ticks of about a second, so elapsed is roughly in
                    // milliseconds. Example: screenOffDelay 30000 is reached on the 31st tick. The count keeps
                    // growing while the pressure bar is non-zero or the phone rings, so once both
                    // clear after the delay has passed, the backlight goes off on the next tick.
                    int elapsed = 1000*counter++;
                    if (numPresses == 0 && !phoneRinging && elapsed >= screenOffDelay)
                    {
                        // Resetting the counter starts the next delay from now, so with nothing
                        // pressed and no call, the key is sent again after each further delay.
                        counter = 0;
                        // Turn off backlight.
                        NativeMethods.keybd_event(VK_OFF, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_OFF, 0x0, KEYEVENTF_KEYUP, 0);
                    }
                }

                // Alarm quit.
                var alarms = new Alarms();
                // A new Alarms object is made on every tick, and when its alarmNow is set, the app
                // quits through the UI thread.
                if (alarms.alarmNow)
                {
                    this.Invoke(quitDel);
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Clock update delegate to get stuff thread safe
        /// </summary>
        private void UpdateClockSafe()
        {
            // Avoids unnecessary logic to run, resulting in less CPU consumption.
            if (this.tmpMinute == this.stime.wMinute && this.stime.wMinute != 0)
            {
                // The text is rebuilt only when the minute changes, except during minute 0, when
                // it is rebuilt and the form repainted on every tick. Because tmpMinute starts at
                // 0, this also makes the first call always build.
                return;
            }
            this.tmpMinute = this.stime.wMinute;

            var sb = new StringBuilder();
            char[] format = this.clockText.format.ToCharArray();
            for (int i = 0; i < format.Length; i++)
            {
                switch (format[i])
                {
                    case 'h':
                        // Only hours above 12 are reduced, so hour 0 shows as 0 and hour 12 stays
                        // 12.
                        if (this.stime.wHour > 12)
                        {
                            sb.Append(this.stime.wHour - 12);
                        }
                        else
                        {
                            sb.Append(this.stime.wHour.ToString());
                        }
                        break;
                    case 'H':
                        if (this.stime.wHour.ToString().Length < 2) 
                            sb.Append("0" + this.stime.wHour);
                        else
                            sb.Append(this.stime.wHour.ToString());
                        break;
                    case 'm':
                        if (this.stime.wMinute.ToString().Length < 2) 
                            sb.Append("0" + this.stime.wMinute);
                        else
                            sb.Append(this.stime.wMinute.ToString());
                        break;
                    case 'i':
                        // pm for hours 12 to 23; hours 0 to 11 give am. 'I' does the same in
                        // capitals.
                        if (this.stime.wHour >= 12) sb.Append("pm");
                        else
                            sb.Append("am");
                        break;
                    case 'I':
                        if (this.stime.wHour >= 12) sb.Append("PM");
                        else
                            sb.Append("AM");
                        break;
                    default:
                        sb.Append(format[i]);
                        break;
                }
            }
            // Each rebuild repaints the whole form, even if the text came out the same.
            this.currentTime = sb.ToString();
            this.Invalidate();
        }

        /// <summary>
        /// Handles all calculations of bar updating logic
        /// </summary>
        private void UpdatePressurePoints()
        {
            // On each tick of barUpdateSleep ms, an overflow above pressurePoint quits. Otherwise
            // a positive count drains by pressureDecrement and a negative one is clamped to 0, and
            // the segments are then updated on the UI thread. With pressureDecrement 5 and
            // barUpdateSleep 100, an idle bar loses 50 per second.
            var safe = new ThreadSafeBarUpdateDelegate(this.UpdatePressurePointsSafe);
            var quitDel = new ThreadSafeQuitDelegate(this.Quit);

            #region Main Thread Block

            while (true)
            {
                // The quit check comes before draining, so a count that passed pressurePoint since
                // the last tick quits even if draining would bring it back below.
                if (numPresses > this.pressurePoint)
                {
                    this.Invoke(quitDel);
                }
                else if (numPresses > 0)
                {
                    numPresses -= this.pressureDecrement; // Will be decremented every delay
                }
                else if (numPresses < 0)
                {
                    // Draining can overshoot below 0, as 3 minus 5 gives -2, and the next tick
                    // sets it back to 0.
                    numPresses = 0;
                }
                this.Invoke(safe);

                Thread.Sleep(this.barUpdateSleep);
            }

            #endregion
        }

        /// <summary>
        /// Delegate for UpdatePressurePoints
        /// </summary>
        private void UpdatePressurePointsSafe()
        {
            // Each segment stands for a tenth of pressurePoint, and the count is rounded to the
            // nearest segment: pressurePoint 200 and numPresses 55 give 55 / 20 + 0.5 = 3.25, so 3
            // segments. A count beyond pressurePoint gives more than 10, but the loop stops at 10.
            int no = (int) (numPresses/(this.pressurePoint/10.0F) + .5F);

            // pPoints[i] shows while i < no, so no = 4 shows pPoints[0] to pPoints[3].
            for (int i = 0; i < 10; i++)
            {
                if (i < no)
                {
                    if (!this.pPoints[i].Visible)
                        this.pPoints[i].Visible = true;
                }
                else if (this.pPoints[i].Visible)
                    this.pPoints[i].Visible = false;
            }
        }


        /// <summary>
        /// Event Handler for ScreenMouseMoved
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScreenMouseMoved(object sender, MouseEventArgs e)
        {
            // Every move event of a drag adds screenPressureIncrement, so the fill speed depends
            // on how many move events the device reports.
            numPresses += this.screenPressureIncrement;
        }

        /// <summary>
        /// Read the settings, if specified (faster screen refresh)
        /// </summary>
        /// <param name="partialRead">Specify what particular parts of the settings tree you want to read (important)</param>        
        private void ReadSettings(config partialRead)
        {
            // Loads Sunscape.xml from basePath on every call. A missing node, or a bad number
            // anywhere other than a posX, throws out of the method and leaves the sections before
            // it already applied.
            var xDoc = new XmlDocument();
            xDoc.Load(this.basePath + "/Sunscape.xml");

            // orientation is set only by the Orientation section. It names the portrait or
            // landscape subtree that every later section reads from.
            string orientation = null;

            #region General

            // General holds the effect switch, screen off, timers and pressure tuning. Only the
            // constructor's full read includes it, so these values do not change with rotation.
            if ((partialRead & config.General) == config.General)
            {
                this.doSunscapeEffect = xDoc.SelectSingleNode("/Sunscape/doSunscapeEffect").InnerText == "true";
                if (xDoc.SelectSingleNode("/Sunscape/screenOff/enabled").InnerText == "true")
                {
                    doScreenOff = true;
                    // screenOffDelay is in ms, and it keeps its earlier value when screen off is
                    // disabled.
                    screenOffDelay = int.Parse(xDoc.SelectSingleNode("/Sunscape/screenOff/screenOffDelay").InnerText);
                }
                else
                {
                    doScreenOff = false;
                }

                // The timers are in ms, and pressurepoint is the count at which the bar overflows
                // and the app quits.
                this.sleepWeather = int.Parse(xDoc.SelectSingleNode("/Sunscape/timers/weather_sleep").InnerText);
                this.sleepOffice = int.Parse(xDoc.SelectSingleNode("/Sunscape/timers/office_sleep").InnerText);
                this.pressurePoint = int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/pressurepoint").InnerText);
                this.barUpdateSleep = int.Parse(xDoc.SelectSingleNode("/Sunscape/timers/barRefresh").InnerText);
                this.screenPressureIncrement =
                    int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/screenPressureIncrement").InnerText);
                this.keyPressureIncrement =
                    int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/keyPressureIncrement").InnerText);
                this.pressureDecrement =
                    int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/pressureDecrement").InnerText);
            }

            #endregion

            #region Orientation + Screen refresh calcs

            if ((partialRead & config.Orientation) == config.Orientation)
            {
                // Portrait/Landscape? Normal/Horizontal?
                if (this.screenRotation != NativeMethods.DMDO_0)
                {
                    orientation = "landscape";
                    // In landscape the design width and height swap: with resolution X 240 and Y
                    // 320, a 320 x 240 landscape screen gives rotRatioX 320 / 320 = 1 and
                    // rotRatioY 240 / 240 = 1.
                    this.rotRatioX = (float)Screen.PrimaryScreen.Bounds.Right / int.Parse(xDoc.SelectSingleNode("/Sunscape/resolution/Y").InnerText);
                    this.rotRatioY = (float)Screen.PrimaryScreen.Bounds.Bottom / int.Parse(xDoc.SelectSingleNode("/Sunscape/resolution/X").InnerText);
                }
                else
                {
                    orientation = "portrait";
                    // Portrait divides by X and Y as given, so a 480 x 640 screen with resolution
                    // 240 x 320 gives 2 on both axes.
                    this.rotRatioX = (float)Screen.PrimaryScreen.Bounds.Right / int.Parse(xDoc.SelectSingleNode("/Sunscape/resolution/X").InnerText);
                    this.rotRatioY = (float)Screen.PrimaryScreen.Bounds.Bottom / int.Parse(xDoc.SelectSingleNode("/Sunscape/resolution/Y").InnerText);
                }
            }

            #endregion

            #region Phone

            // quitOnAnswer is read only when the phone section is enabled, so it keeps its last
            // value otherwise.
            if ((partialRead & config.Phone) == config.Phone)
            {
                if (xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/enabled").InnerText == "true")
                {
                    doPhone = true;
                    quitOnAnswer = xDoc.SelectSingleNode("/Sunscape/quitOnAnswer").InnerText == "true";

                    // A posX that does not parse leaves posX at 0 and sets posXNan. A posX of 0 is
                    // also what makes the phone thread split the text into lines.
                    int posX = 0;
                    bool posXNan = false;
                    try
                    {
                        posX = int.Parse(xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/posX").InnerText);
                    }
                    catch
                    {
                        posXNan = true;
                    }
                    bool shadow = false;
                    if (xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/shadow/enabled").InnerText ==
                        "true")
                        shadow = true;

                    // The shadow offsets go in unscaled, while posX and posY are scaled only at
                    // draw time.
                    this.phoneText = new ScreenText(
                        xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/fontfamily").InnerText,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/fontsize").InnerText),
                        HexStringToColor(xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/color").InnerText),
                        posX,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/posY").InnerText),
                        xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/format").InnerText,
                        posXNan,
                        shadow,
                        HexStringToColor(
                            xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/shadow/color").InnerText),
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/shadow/offX").InnerText),
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/phone/" + orientation + "/shadow/offY").InnerText));
                }
                else
                {
                    doPhone = false;
                }
            }

            #endregion

            #region Pressure + Pressure Points

            if ((partialRead & config.Pressure) == config.Pressure)
            {
                // Pressure is read again at every call start and end as well as on rotation, so
                // the slider settings can take effect during a run.
                enableDPAD = xDoc.SelectSingleNode("/Sunscape/pressure/enableDPAD").InnerText == "true";
                // The answer and reject points keep their old values when slider answering is
                // turned off.
                if (xDoc.SelectSingleNode("/Sunscape/pressure/sliderAnswer").InnerText == "true")
                {
                    sliderAnswer = true;
                    answerPressurePoint =
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/answerPressurePoint").InnerText);
                    rejectPressurePoint =
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/rejectPressurePoint").InnerText);
                }
                else
                {
                    sliderAnswer = false;
                }
                // Each segment's position and size come from the orientation subtree and are
                // scaled per axis.
                this.pp1.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp1_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp1_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp1_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp1_height").InnerText)));
                this.pp2.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp2_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp2_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp2_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp2_height").InnerText)));
                this.pp3.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp3_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp3_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp3_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp3_height").InnerText)));
                this.pp4.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp4_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp4_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp4_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp4_height").InnerText)));
                this.pp5.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp5_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp5_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp5_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp5_height").InnerText)));
                this.pp6.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp6_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp6_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp6_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp6_height").InnerText)));
                this.pp7.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp7_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp7_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp7_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp7_height").InnerText)));
                this.pp8.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp8_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp8_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp8_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp8_height").InnerText)));
                this.pp9.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp9_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp9_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp9_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp9_height").InnerText)));
                this.pp10.Bounds =
                    new Rectangle( 
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp10_location_X").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp10_location_Y").InnerText)),
                        (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp10_width").InnerText)),
                        (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/pressure/" + orientation + "/pp10_height").InnerText)));

                // pPoints is filled here, so UpdatePressurePointsSafe and the release handlers
                // depend on this section having run once.
                this.pPoints[0] = this.pp1;
                this.pPoints[1] = this.pp2;
                this.pPoints[2] = this.pp3;
                this.pPoints[3] = this.pp4;
                this.pPoints[4] = this.pp5;
                this.pPoints[5] = this.pp6;
                this.pPoints[6] = this.pp7;
                this.pPoints[7] = this.pp8;
                this.pPoints[8] = this.pp9;
                this.pPoints[9] = this.pp10;

                // Here we change pressure bar images, to fit our slider answer scheme.
                for (int i = 0; i < 10; i++)
                {
                    // During a ringing call with slider answering, only the reject and answer
                    // segments get new images, and the rest keep their normal ones. Reject is
                    // tested first, so if both indices are equal the reject image wins. Otherwise
                    // segment i gets pp(i+1).png, so pPoints[0] gets pp1.png.
                    if (phoneRinging && sliderAnswer)
                    {
                        if (i == rejectPressurePoint)
                        {
                            var reject = new Bitmap(this.basePath + "/img/ppts/pp_reject.png");
                            reject = this.Scale(reject);

                            this.pPoints[i].Image = reject;
                        }
                        else if (i == answerPressurePoint)
                        {
                            var answer = new Bitmap(this.basePath + "/img/ppts/pp_answer.png");
                            answer = this.Scale(answer);

                            this.pPoints[i].Image = answer;
                        }
                    }
                    else
                    {
                        // Normal points.
                        var p = new Bitmap(this.basePath + "/img/ppts/pp" + (i + 1) + ".png");
                        p = this.Scale(p);
                        this.pPoints[i].Image = p;
                    }
                }
            }

            #endregion

            #region Clock

            if ((partialRead & config.Clock) == config.Clock)
            {
                // Clock, alarm, date and appointment share one shape: an enabled switch, a posX
                // that may be non-numeric, and a ScreenText with font, size, color, posY, format
                // and shadow.
                if (xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/enabled").InnerText == "true")
                {
                    doClock = true;

                    int posX = 0;
                    bool posXNan = false;
                    try
                    {
                        posX = int.Parse(xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/posX").InnerText);
                    }
                    catch
                    {
                        posXNan = true;
                    }
                    bool shadow = false;
                    if (xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/shadow/enabled").InnerText ==
                        "true")
                        shadow = true;

                    this.clockText = new ScreenText(
                        xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/fontfamily").InnerText,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/fontsize").InnerText),
                        HexStringToColor(xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/color").InnerText),
                        posX,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/posY").InnerText),
                        xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/format").InnerText,
                        posXNan,
                        shadow,
                        HexStringToColor(
                            xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/shadow/color").InnerText),
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/shadow/offX").InnerText),
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/clock/" + orientation + "/shadow/offY").InnerText));
                }
                else
                {
                    doClock = false;
                }
            }

            #endregion

            #region Alarm

            if ((partialRead & config.Alarm) == config.Alarm)
            {
                // A disabled alarm keeps its previous alarmText, but with doAlarm false nothing
                // draws or formats it.
                if (xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/enabled").InnerText == "true")
                {
                    doAlarm = true;

                    int posX = 0;
                    bool posXNan = false;
                    try
                    {
                        posX = int.Parse(xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/posX").InnerText);
                    }
                    catch
                    {
                        posXNan = true;
                    }
                    bool shadow = xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/shadow/enabled").InnerText ==
                                  "true";

                    this.alarmText = new ScreenText(
                        xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/fontfamily").InnerText,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/fontsize").InnerText),
                        HexStringToColor(xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/color").InnerText),
                        posX,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/posY").InnerText),
                        xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/format").InnerText,
                        posXNan,
                        shadow,
                        HexStringToColor(
                            xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/shadow/color").InnerText),
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/shadow/offX").InnerText),
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/alarm/" + orientation + "/shadow/offY").InnerText));
                }
                else
                {
                    doAlarm = false;
                }
            }

            #endregion

            #region Date

            if ((partialRead & config.Date) == config.Date)
            {
                if (xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/enabled").InnerText == "true")
                {
                    doDate = true;

                    int posX = 0;
                    bool posXNan = false;
                    try
                    {
                        posX = int.Parse(xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/posX").InnerText);
                    }
                    catch
                    {
                        posXNan = true;
                    }
                    bool shadow = false;
                    if (xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/shadow/enabled").InnerText ==
                        "true")
                        shadow = true;

                    this.dateText = new ScreenText(
                        xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/fontfamily").InnerText,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/fontsize").InnerText),
                        HexStringToColor(xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/color").InnerText),
                        posX,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/posY").InnerText),
                        xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/format").InnerText,
                        posXNan,
                        shadow,
                        HexStringToColor(
                            xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/shadow/color").InnerText),
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/shadow/offX").InnerText),
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/date/" + orientation + "/shadow/offY").InnerText));
                }
                else
                {
                    doDate = false;
                }
            }

            #endregion

            #region Appointment

            if ((partialRead & config.Appointment) == config.Appointment)
            {
                if (xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/enabled").InnerText == "true")
                {
                    doAppointment = true;

                    int posX = 0;
                    bool posXNan = false;
                    try
                    {
                        posX =
                            int.Parse(
                                xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/posX").InnerText);
                    }
                    catch
                    {
                        posXNan = true;
                    }

                    bool shadow = false;
                    if (xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/shadow/enabled").InnerText ==
                        "true")
                        shadow = true;

                    this.appointmentText = new ScreenText(
                        xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/fontfamily").InnerText,
                        int.Parse(
                            xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/fontsize").InnerText),
                        HexStringToColor(
                            xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/color").InnerText),
                        posX,
                        int.Parse(xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/posY").InnerText),
                        xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/format").InnerText,
                        posXNan,
                        shadow,
                        HexStringToColor(
                            xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/shadow/color").InnerText),
                        int.Parse(
                            xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/shadow/offX").InnerText),
                        int.Parse(
                            xDoc.SelectSingleNode("/Sunscape/appointment/" + orientation + "/shadow/offY").InnerText));
                }
                else
                {
                    doAppointment = false;
                }
            }

            #endregion

            #region Weather

            if ((partialRead & config.Weather) == config.Weather)
            {
                // The gauge bounds and the gadget text offsets are scaled by rotRatio here, unlike
                // the shadow offsets of the screen texts.
                if (xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/enabled").InnerText == "true")
                {
                    doWeather = true;

                    this.weatherGauge.Bounds =
                        new Rectangle( 
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/posX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/posY").InnerText)),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/width").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/height").InnerText)));
                    this.weatherLocation = xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/location").InnerText;
                    // Only the first character of standard is kept, and 'c' or 'C' turns on
                    // conversion in UpdateWeatherSafe.
                    this.weatherStandard =
                        xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/standard").InnerText[0];
                    this.weatherGadget =
                        new Gadget(
                            xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/fontfamily").InnerText,
                            int.Parse(xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/fontsize").InnerText),
                            HexStringToColor(xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/fontcolor").InnerText),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/offX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/weather/" + orientation + "/offY").InnerText)));
                }
                else
                {
                    doWeather = false;
                }
            }

            #endregion

            #region Signal

            if ((partialRead & config.Signal) == config.Signal)
            {
                // Signal, battery, volume, tasks, email, messaging and calls all read the same
                // shape: gauge bounds plus a Gadget with font, size, color and scaled text
                // offsets.
                if (xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/enabled").InnerText == "true")
                {
                    doSignal = true;

                    this.signalGauge.Bounds =
                        new Rectangle( 
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/posX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/posY").InnerText)),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/width").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/height").InnerText)));
                    this.signalGadget =
                        new Gadget(
                            xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/fontfamily").InnerText,
                            int.Parse(xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/fontsize").InnerText),
                            HexStringToColor(
                                xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/fontcolor").InnerText),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/offX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/signal/" + orientation + "/offY").InnerText)));
                }
                else
                {
                    doSignal = false;
                }
            }

            #endregion

            #region Battery

            if ((partialRead & config.Battery) == config.Battery)
            {
                // Battery text and icon are drawn at paint time from these settings and the last
                // battery percent.
                if (xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/enabled").InnerText == "true")
                {
                    doBattery = true;

                    this.batteryGauge.Bounds =
                        new Rectangle( 
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/posX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/posY").InnerText)),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/width").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/height").InnerText)));
                    this.batteryGadget =
                        new Gadget(
                            xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/fontfamily").InnerText,
                            int.Parse(xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/fontsize").InnerText),
                            HexStringToColor(
                                xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/fontcolor").InnerText),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/offX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/battery/" + orientation + "/offY").InnerText)));
                }
                else
                {
                    doBattery = false;
                }
            }

            #endregion

            #region Volume

            if ((partialRead & config.Volume) == config.Volume)
            {
                // The volume gauge's offsets place the percent or the M and F letters drawn by
                // DisplayCurrentVolume.
                if (xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/enabled").InnerText == "true")
                {
                    doVolume = true;

                    this.volumeGauge.Bounds =
                        new Rectangle( 
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/posX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/posY").InnerText)),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/width").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/height").InnerText)));
                    this.volumeGadget =
                        new Gadget(
                            xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/fontfamily").InnerText,
                            int.Parse(xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/fontsize").InnerText),
                            HexStringToColor(
                                xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/fontcolor").InnerText),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/offX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/volume/" + orientation + "/offY").InnerText)));
                }
                else
                {
                    doVolume = false;
                }
            }

            #endregion

            #region Tasks

            if ((partialRead & config.Tasks) == config.Tasks)
            {
                // Tasks, email, messaging and calls each draw their count at these offsets on a
                // fixed icon.
                if (xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/enabled").InnerText == "true")
                {
                    doTasks = true;

                    this.taskGauge.Bounds =
                        new Rectangle( 
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/posX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/posY").InnerText)),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/width").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/height").InnerText)));
                    this.taskGadget =
                        new Gadget(
                            xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/fontfamily").InnerText,
                            int.Parse(xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/fontsize").InnerText),
                            HexStringToColor(
                                xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/fontcolor").InnerText),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/offX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/tasks/" + orientation + "/offY").InnerText)));
                }
                else
                {
                    doTasks = false;
                }
            }

            #endregion

            #region Email

            if ((partialRead & config.Email) == config.Email)
            {
                // Email gauge layout, used by DisplayEmailCount.
                if (xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/enabled").InnerText == "true")
                {
                    doEmail = true;

                    this.emailGauge.Bounds =
                        new Rectangle( 
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/posX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/posY").InnerText)),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/width").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/height").InnerText)));
                    this.emailGadget =
                        new Gadget(
                            xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/fontfamily").InnerText,
                            int.Parse(xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/fontsize").InnerText),
                            HexStringToColor(
                                xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/fontcolor").InnerText),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/offX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/email/" + orientation + "/offY").InnerText)));
                }
                else
                {
                    doEmail = false;
                }
            }

            #endregion

            #region Messaging

            if ((partialRead & config.Messaging) == config.Messaging)
            {
                // Messaging gauge layout, used by DisplayMessCount for the combined MMS and SMS
                // count.
                if (xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/enabled").InnerText ==
                    "true")
                {
                    doMess = true;

                    this.messGauge.Bounds =
                        new Rectangle( 
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/posX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/posY").InnerText)),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/width").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/height").InnerText)));
                    this.messGadget =
                        new Gadget(
                            xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/fontfamily").InnerText,
                            int.Parse(
                                xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/fontsize").InnerText),
                            HexStringToColor(
                                xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/fontcolor").InnerText),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/offX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/messaging/" + orientation + "/offY").InnerText)));
                }
                else
                {
                    doMess = false;
                }
            }

            #endregion

            #region Calls

            if ((partialRead & config.Calls) == config.Calls)
            {
                // Missed calls gauge layout, used by DisplayMissedCalls.
                if (xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/enabled").InnerText == "true")
                {
                    doCalls = true;

                    this.callsGauge.Bounds =
                        new Rectangle( 
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/posX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/posY").InnerText)),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/width").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/height").InnerText)));
                    this.callsGadget =
                        new Gadget(
                            xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/fontfamily").InnerText,
                            int.Parse(
                                xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/fontsize").InnerText),
                            HexStringToColor(
                                xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/fontcolor").InnerText),
                            (int) (this.rotRatioX * int.Parse(xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/offX").InnerText)),
                            (int) (this.rotRatioY * int.Parse(xDoc.SelectSingleNode("/Sunscape/calls/" + orientation + "/offY").InnerText)));
                }
                else
                {
                    doCalls = false;
                }
            }

            #endregion

            #region Locale strings

            // Only the constructor's full read includes Locale, so names and fallback strings do
            // not follow orientation.
            if ((partialRead & config.Locale) == config.Locale)
            {
                // Localized Week
                for (int i = 0; i < 7; i++)
                {
                    // day_1 fills index 0, the slot for Sunday in both wDayOfWeek and DayOfWeek.
                    string locale = xDoc.SelectSingleNode("/Sunscape/i8n/week/day_" + (i + 1)).InnerText;
                    if (locale != null) i8n_daysOfWeek[i] = locale;
                }

                // Localized Months
                for (int i = 0; i < 12; i++)
                {
                    // month_1 fills index 0, which is read as wMonth - 1 and Month - 1.
                    string locale = xDoc.SelectSingleNode("/Sunscape/i8n/month/month_" + (i + 1)).InnerText;
                    if (locale != null) i8n_months[i] = locale;
                }

                // phoneUnknown*
                phoneUnknownNumber = xDoc.SelectSingleNode("/Sunscape/i8n/phone/phoneUnknownNumber").InnerText;
                phoneUnknownTitle = xDoc.SelectSingleNode("/Sunscape/i8n/phone/phoneUnknownTitle").InnerText;
                phoneUnknownName = xDoc.SelectSingleNode("/Sunscape/i8n/phone/phoneUnknownName").InnerText;
                phoneUnknownFirstname = xDoc.SelectSingleNode("/Sunscape/i8n/phone/phoneUnknownFirstname").InnerText;
                phoneUnknownMiddlename = xDoc.SelectSingleNode("/Sunscape/i8n/phone/phoneUnknownMiddlename").InnerText;
                phoneUnknownNick = xDoc.SelectSingleNode("/Sunscape/i8n/phone/phoneUnknownNick").InnerText;

                // HumanTime
                if (xDoc.SelectSingleNode("/Sunscape/doHumanTime").InnerText == "true")
                {
                    doHumanTime = true;

                    i8n_tomorrow = xDoc.SelectSingleNode("/Sunscape/i8n/humanTime/tomorrow").InnerText;
                    i8n_today = xDoc.SelectSingleNode("/Sunscape/i8n/humanTime/today").InnerText;
                }
                else
                {
                    doHumanTime = false;
                }
            }

            #endregion
        }

        /// <summary>
        /// Converts a hex value to Color
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        private static Color HexStringToColor(string hex)
        {
            // Every # is removed, then exactly six hex digits are required: #FF8000 gives red 255,
            // green 128 and blue 0, fully opaque. Any other length throws NotSupportedException,
            // which stops the ReadSettings call.
            hex = hex.Replace("#", "");
            if (hex.Length != 6)
            {
                throw new NotSupportedException(hex + " is an invalid color, please check your colors");
            }

            string r = hex.Substring(0, 2);
            string g = hex.Substring(2, 2);
            string b = hex.Substring(4, 2);

            return Color.FromArgb(HexStringToBase10Int(r), HexStringToBase10Int(g), HexStringToBase10Int(b));
        }

        /// <summary>
        /// Converts hex value to int
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        private static int HexStringToBase10Int(string hex)
        {
            try
            {
                // A pair that is not hex, such as ZZ, makes Convert throw, and that channel gets 0
                // instead.
                return Convert.ToInt32(hex, 16);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        ///  Scales an image
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        private Bitmap Scale(Image image)
        {
            // For using with wallpaper.
            // In order to stretch really small images, we need to set a base minimum.

            int toWidth = (int)Math.Max(image.Width * this.rotRatioX, 1);
            // The size follows rotRatio, clamped to at least 1 px: a 26 x 31 icon at ratio 2
            // becomes 52 x 62. A new bitmap is returned and the source is disposed.
            int toHeight = (int)Math.Max(image.Height * this.rotRatioY, 1);

            var toBitmap = new Bitmap(toWidth, toHeight);

            Graphics g = Graphics.FromImage(toBitmap);
            g.DrawImage(image, new Rectangle(0, 0, toWidth, toHeight), new Rectangle(0, 0, image.Width, image.Height),
                        GraphicsUnit.Pixel);
            g.Dispose();
            // The source is disposed, so callers reassign their variable to the result and must
            // not use the source afterwards.
            image.Dispose();

            return toBitmap;
        }

        /// <summary>
        /// Scales a given image.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="toWidth"></param>
        /// <param name="toHeight"></param>
        /// <returns></returns>
        public Bitmap Scale(Bitmap bitmap, int toWidth, int toHeight)
        {      
            // Stretches to the exact size whatever the aspect ratio: a 100 x 100 picture becomes
            // 240 x 320 on a 240 x 320 screen. The source is disposed.
            var toBitmap = new Bitmap(toWidth, toHeight);

            Graphics g = Graphics.FromImage(toBitmap);
            g.DrawImage(bitmap, new Rectangle(0, 0, toWidth, toHeight), new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        GraphicsUnit.Pixel);
            g.Dispose();
            // This overload also disposes its source, so the caller keeps only the returned
            // bitmap.
            bitmap.Dispose();

            return toBitmap;
        }

        /* Gadget Paint Management */

        /// <summary>
        /// Displays battery percent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayBatteryPercent(object sender, PaintEventArgs e)
        {
            // Picks the icon for the system's battery level, scales it by rotRatio and writes the
            // percent on it. It then draws the icon over a copy of the buffer patch under the
            // gauge.
            Bitmap indicator = null;
            switch (SystemState.PowerBatteryStrength)
            {
                case BatteryLevel.VeryLow:
                    {
                        indicator = new Bitmap(this.basePath + "/img/bat/verylow.png");
                        break;
                    }
                case BatteryLevel.Low:
                    {
                        indicator = new Bitmap(this.basePath + "/img/bat/low.png");
                        break;
                    }
                case BatteryLevel.Medium:
                    {
                        indicator = new Bitmap(this.basePath + "/img/bat/medium.png");
                        break;
                    }
                case BatteryLevel.High:
                    {
                        indicator = new Bitmap(this.basePath + "/img/bat/high.png");
                        break;
                    }
                case BatteryLevel.VeryHigh:
                    {
                        indicator = new Bitmap(this.basePath + "/img/bat/veryhigh.png");
                        break;
                    }
            }

            indicator = this.Scale(indicator);

            Graphics g = Graphics.FromImage(indicator);

            // batteryPercent is the text that UpdateOfficeSafe set. Exactly "100" shows F, so the
            // text stays at two characters.
            if (this.batteryPercent == "100")
            {
                g.DrawString("F", new Font(this.batteryGadget.FontFamily, this.batteryGadget.FontSize, FontStyle.Bold),
                             new SolidBrush(this.batteryGadget.FontColor), this.batteryGadget.OffX,
                             this.batteryGadget.OffY);
            }
            else
            {
                g.DrawString(this.batteryPercent,
                             new Font(this.batteryGadget.FontFamily, this.batteryGadget.FontSize, FontStyle.Bold),
                             new SolidBrush(this.batteryGadget.FontColor), this.batteryGadget.OffX,
                             this.batteryGadget.OffY);
            }

            g.Dispose();

            var transparency = new ImageAttributes();
            // The colour of the icon's top-left pixel becomes transparent, so every icon needs
            // that corner in its background colour.
            transparency.SetColorKey(indicator.GetPixel(0, 0), indicator.GetPixel(0, 0));

            // The buffer area under the gauge is copied to the gauge's origin first, so the icon's
            // transparent parts show the wallpaper. The copied patch has the icon's size, not the
            // gauge's.
            e.Graphics.DrawImage(this.bbuffer, 0, 0,
                                 new Rectangle(this.batteryGauge.Left, this.batteryGauge.Top, indicator.Width,
                                               indicator.Height), GraphicsUnit.Pixel);
            e.Graphics.DrawImage(indicator, new Rectangle(0, 0, indicator.Width, indicator.Height), 0, 0,
                                 indicator.Width, indicator.Height, GraphicsUnit.Pixel, transparency);

            indicator.Dispose();
        }

        /// <summary>
        /// Displays Task count
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayTaskCount(object sender, PaintEventArgs e)
        {
            // Same steps as the battery gauge with a fixed icon and taskCount, written with the
            // invariant culture.
            var tasks = new Bitmap(this.basePath + "/img/msc/tasks.png");
            tasks = this.Scale(tasks);

            Graphics g = Graphics.FromImage(tasks);

            g.DrawString(this.taskCount.ToString(CultureInfo.InvariantCulture),
                         new Font(this.taskGadget.FontFamily, this.taskGadget.FontSize, FontStyle.Bold),
                         new SolidBrush(this.taskGadget.FontColor), this.taskGadget.OffX, this.taskGadget.OffY);
            g.Dispose();

            var transparency = new ImageAttributes();
            transparency.SetColorKey(tasks.GetPixel(0, 0), tasks.GetPixel(0, 0));

            e.Graphics.DrawImage(this.bbuffer, 0, 0,
                                 new Rectangle(this.taskGauge.Left, this.taskGauge.Top, tasks.Width, tasks.Height),
                                 GraphicsUnit.Pixel);
            e.Graphics.DrawImage(tasks, new Rectangle(0, 0, tasks.Width, tasks.Height), 0, 0, tasks.Width, tasks.Height,
                                 GraphicsUnit.Pixel, transparency);
            tasks.Dispose();
        }

        /// <summary>
        /// Displays Email count
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayEmailCount(object sender, PaintEventArgs e)
        {
            // Same steps with the email icon and emailCount.
            var email = new Bitmap(this.basePath + "/img/msc/email.png");
            email = this.Scale(email);

            Graphics g = Graphics.FromImage(email);
            g.DrawString(this.emailCount.ToString(CultureInfo.InvariantCulture),
                         new Font(this.emailGadget.FontFamily, this.emailGadget.FontSize, FontStyle.Bold),
                         new SolidBrush(this.emailGadget.FontColor), this.emailGadget.OffX, this.emailGadget.OffY);
            g.Dispose();

            var transparency = new ImageAttributes();
            transparency.SetColorKey(email.GetPixel(0, 0), email.GetPixel(0, 0));

            e.Graphics.DrawImage(this.bbuffer, 0, 0,
                                 new Rectangle(this.emailGauge.Left, this.emailGauge.Top, email.Width, email.Height),
                                 GraphicsUnit.Pixel);
            e.Graphics.DrawImage(email, new Rectangle(0, 0, email.Width, email.Height), 0, 0, email.Width, email.Height,
                                 GraphicsUnit.Pixel, transparency);
            email.Dispose();
        }

        /// <summary>
        /// Displays messages count
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayMessCount(object sender, PaintEventArgs e)
        {
            // Same steps with the messages icon and messCount, the MMS and SMS sum.
            var mess = new Bitmap(this.basePath + "/img/msc/mess.png");
            mess = this.Scale(mess);

            Graphics g = Graphics.FromImage(mess);
            g.DrawString(this.messCount.ToString(CultureInfo.InvariantCulture),
                         new Font(this.messGadget.FontFamily, this.messGadget.FontSize, FontStyle.Bold),
                         new SolidBrush(this.messGadget.FontColor), this.messGadget.OffX, this.messGadget.OffY);
            g.Dispose();

            var transparency = new ImageAttributes();
            transparency.SetColorKey(mess.GetPixel(0, 0), mess.GetPixel(0, 0));

            e.Graphics.DrawImage(this.bbuffer, 0, 0,
                                 new Rectangle(this.messGauge.Left, this.messGauge.Top, mess.Width, mess.Height),
                                 GraphicsUnit.Pixel);
            e.Graphics.DrawImage(mess, new Rectangle(0, 0, mess.Width, mess.Height), 0, 0, mess.Width, mess.Height,
                                 GraphicsUnit.Pixel, transparency);
            mess.Dispose();
        }

        /// <summary>
        /// Displays amount of missed calls
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayMissedCalls(object sender, PaintEventArgs e)
        {
            // Same steps with the calls icon and callsCount.
            var calls = new Bitmap(this.basePath + "/img/msc/calls.png");
            calls = this.Scale(calls);

            Graphics g = Graphics.FromImage(calls);
            g.DrawString(this.callsCount.ToString(CultureInfo.InvariantCulture),
                         new Font(this.callsGadget.FontFamily, this.callsGadget.FontSize, FontStyle.Bold),
                         new SolidBrush(this.callsGadget.FontColor), this.callsGadget.OffX, this.callsGadget.OffY);
            g.Dispose();

            var transparency = new ImageAttributes();
            transparency.SetColorKey(calls.GetPixel(0, 0), calls.GetPixel(0, 0));

            e.Graphics.DrawImage(this.bbuffer, 0, 0,
                                 new Rectangle(this.callsGauge.Left, this.callsGauge.Top, calls.Width, calls.Height),
                                 GraphicsUnit.Pixel);
            e.Graphics.DrawImage(calls, new Rectangle(0, 0, calls.Width, calls.Height), 0, 0, calls.Width, calls.Height,
                                 GraphicsUnit.Pixel, transparency);
            calls.Dispose();
        }

        /// <summary>
        /// Displays current volume
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayCurrentVolume(object sender, PaintEventArgs e)
        {
            // Splits the full DWORD range into five bands of uint.MaxValue / 5 each. That step
            // times 5 equals uint.MaxValue exactly, so 5.png is used only at the maximum itself.
            var interval = new[]
                               {
                                   (uint.MaxValue/5)*0,
                                   (uint.MaxValue/5)*1,
                                   (uint.MaxValue/5)*2,
                                   (uint.MaxValue/5)*3,
                                   (uint.MaxValue/5)*4,
                                   (uint.MaxValue/5)*5
                               };
            uint currentVolume = 0;
            // The ringer level is read from HKCU under ControlPanel\Volume, value Ringer, at every
            // paint of this gauge.
            SunscapeLib.Registry.GetDWORDValue(SunscapeLib.Registry.HKCU, @"\ControlPanel\Volume", "Ringer",
                                               ref currentVolume);

            Bitmap indicator;
            if ((currentVolume >= interval[0] && currentVolume < interval[1]))
            {
                indicator = new Bitmap(this.basePath + "/img/vol/0.png");
            }
            else if (currentVolume >= interval[1] && currentVolume < interval[2])
            {
                indicator = new Bitmap(this.basePath + "/img/vol/1.png");
            }
            else if (currentVolume >= interval[2] && currentVolume < interval[3])
            {
                indicator = new Bitmap(this.basePath + "/img/vol/2.png");
            }
            else if (currentVolume >= interval[3] && currentVolume < interval[4])
            {
                indicator = new Bitmap(this.basePath + "/img/vol/3.png");
            }
            else if (currentVolume >= interval[4] && currentVolume < interval[5])
            {
                indicator = new Bitmap(this.basePath + "/img/vol/4.png");
            }
            else
            {
                indicator = new Bitmap(this.basePath + "/img/vol/5.png");
            }

            indicator = this.Scale(indicator);
            Graphics g = Graphics.FromImage(indicator);

            // Only values smaller than 100 is to be drawn, since there is only room for 2 digits, besides 3 is odd.
            var currentPercentVolume = (int) ((float) currentVolume/interval[5]*100);
            // 0 shows M and 100 shows F. A Ringer value at two fifths of the range gives 40 with
            // icon 2.png.
            switch (currentPercentVolume)
            {
                case 0:
                    {
                        g.DrawString("M", new Font(this.volumeGadget.FontFamily, this.volumeGadget.FontSize, FontStyle.Bold),
                             new SolidBrush(this.volumeGadget.FontColor), this.volumeGadget.OffX, this.volumeGadget.OffY);
                        break;
                    }
                case 100:
                    {
                        g.DrawString("F", new Font(this.volumeGadget.FontFamily, this.volumeGadget.FontSize, FontStyle.Bold),
                             new SolidBrush(this.volumeGadget.FontColor), this.volumeGadget.OffX, this.volumeGadget.OffY);
                        break;
                    }
                default:
                    {
                        g.DrawString(currentPercentVolume.ToString(CultureInfo.InvariantCulture),
                             new Font(this.volumeGadget.FontFamily, this.volumeGadget.FontSize, FontStyle.Bold),
                             new SolidBrush(this.volumeGadget.FontColor), this.volumeGadget.OffX, this.volumeGadget.OffY);
                        break;
                    }
            }

            g.Dispose();

            var transparency = new ImageAttributes();
            transparency.SetColorKey(indicator.GetPixel(0, 0), indicator.GetPixel(0, 0));

            e.Graphics.DrawImage(this.bbuffer, 0, 0,
                                 new Rectangle(this.volumeGauge.Left, this.volumeGauge.Top, indicator.Width,
                                               indicator.Height), GraphicsUnit.Pixel);
            e.Graphics.DrawImage(indicator, new Rectangle(0, 0, indicator.Width, indicator.Height), 0, 0,
                                 indicator.Width, indicator.Height, GraphicsUnit.Pixel, transparency);

            indicator.Dispose();
        }

        /// <summary>
        /// Draws the fixed signal icon with signalCount on it, F at 100, using the same buffer
        /// patch and colour key as the other gauges.
        /// </summary>
        private void DisplaySignal(object sender, PaintEventArgs e)
        {
            var indicator = new Bitmap(this.basePath + "/img/msc/signal.png");

            indicator = this.Scale(indicator);

            Graphics g = Graphics.FromImage(indicator);

            var transparency = new ImageAttributes();
            transparency.SetColorKey(indicator.GetPixel(0, 0), indicator.GetPixel(0, 0));

            if (this.signalCount == 100)
            {
                g.DrawString("F",
                             new Font(this.signalGadget.FontFamily, this.signalGadget.FontSize, FontStyle.Bold),
                             new SolidBrush(this.signalGadget.FontColor), this.signalGadget.OffX,
                             this.signalGadget.OffY);
            }
            else
            {
                g.DrawString(this.signalCount.ToString(),
                             new Font(this.signalGadget.FontFamily, this.signalGadget.FontSize, FontStyle.Bold),
                             new SolidBrush(this.signalGadget.FontColor), this.signalGadget.OffX,
                             this.signalGadget.OffY);
            }
            g.Dispose();

            e.Graphics.DrawImage(this.bbuffer, 0, 0,
                                 new Rectangle(this.signalGauge.Left, this.signalGauge.Top, indicator.Width,
                                               indicator.Height), GraphicsUnit.Pixel);
            e.Graphics.DrawImage(indicator, new Rectangle(0, 0, indicator.Width, indicator.Height), 0, 0,
                                 indicator.Width, indicator.Height, GraphicsUnit.Pixel, transparency);
            indicator.Dispose();
        }

        /// <summary>
        /// DisplayWeather()
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisplayWeather(object sender, PaintEventArgs e)
        {
            // Draws weather.
            var transparency = new ImageAttributes();
            // The image must already be set, which UpdateOfficeSafe does before making the gauge
            // visible. The key colour is the image's top-left pixel.
            transparency.SetColorKey(((Bitmap) this.weatherGauge.Image).GetPixel(0, 0),
                              ((Bitmap) this.weatherGauge.Image).GetPixel(0, 0));

            // Unlike the other gauges, the patch and the image are sized by the gauge's bounds.
            // The image is not scaled here because UpdateWeatherSafe scaled it before saving.
            e.Graphics.DrawImage(this.bbuffer, 0, 0,
                                 new Rectangle(this.weatherGauge.Left, this.weatherGauge.Top, this.weatherGauge.Width,
                                               this.weatherGauge.Height), GraphicsUnit.Pixel);
            e.Graphics.DrawImage(this.weatherGauge.Image,
                                 new Rectangle(0, 0, this.weatherGauge.Bounds.Width, this.weatherGauge.Bounds.Height), 0,
                                 0, this.weatherGauge.Bounds.Width, this.weatherGauge.Bounds.Height, GraphicsUnit.Pixel,
                                 transparency);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Delegated method for quitting the application
        /// </summary>
        public void Quit()
        {
            // Can be called from any thread: ThreadSafeQuit always runs on the UI thread, directly
            // if the caller is already there.
            var del = new ThreadSafeQuitDelegate(ThreadSafeQuit);
            this.Invoke(del);
        }

        /// <summary>
        /// Quits Sunscape
        /// </summary>
        private static void ThreadSafeQuit()
        {
            /*Safety issues with closing threads that already have been destroyed*/
            try
            {
                // Each thread is aborted in its own try, so a null field, such as the weather or
                // phone thread never started, or a finished thread does not stop the rest.
                weatherThr.Abort();
            }
            catch (Exception)
            {
            }

            try
            {
                phoneThr.Abort();
            }
            catch (Exception)
            {
            }

            try
            {
                pressureBar.Abort();
            }
            catch (Exception)
            {
            }

            try
            {
                officeThr.Abort();
            }
            catch (Exception)
            {
            }

            try
            {
                clockThr.Abort();
            }
            catch (Exception)
            {
            }
            // The taskbar is shown and enabled again before the message loop is told to exit.
            SetFullScreen(false);

            Application.Exit();
        }

        /// <summary>
        /// Put the application in FullScreen/Maximized
        /// </summary>
        public static void SetFullScreen(bool doit)
        {
            // Does nothing if the taskbar window is not found. Otherwise it hides or shows the
            // taskbar together with the full-screen state of sunscapeHandle, which must already
            // hold the form's handle.
            IntPtr hwnd = NativeMethods.FindWindow("HHTaskBar", null);
            if (hwnd != IntPtr.Zero)
            {
                if (doit)
                {
                    NativeMethods.SHFullScreen(sunscapeHandle, 0x02 | 0x08 | 0x20); // This hides the tray
                    NativeMethods.ShowWindow(hwnd, SW_HIDE); // Hide the TaskBar
                    NativeMethods.EnableWindow(hwnd, false);
                }
                else
                {
                    NativeMethods.SHFullScreen(sunscapeHandle, 0x01 | 0x10);
                    NativeMethods.ShowWindow(hwnd, SW_SHOW);
                    NativeMethods.EnableWindow(hwnd, true);
                }
            }
        }

        #endregion

        #region Delegates
        /// <summary>
        /// Only the right key counts, and it reaches the form only when the hook passes it, that is
        /// with enableDPAD on.
        /// </summary>
        private void KeyIsDown(object sender, KeyEventArgs e)
        {
            // Moved here so that it will work with the HW keys.
            if (e.KeyCode == Keys.Right)
            {
                numPresses += this.keyPressureIncrement;
            }
        }

        private void KeyIsUp(object sender, KeyEventArgs e)
        {
            // On release during an unhandled ringing call in slider mode, the segment with the
            // higher index is checked first, because segments fill from index 0 and the lower one
            // is then visible too. With answer 3 and reject 8, a bar at 9 segments rejects, a bar
            // at 5 answers, and under 4 nothing happens.
            if (sliderAnswer && phoneRinging && !phoneIsHandled)
            {
                if (rejectPressurePoint > answerPressurePoint)
                {
                    if (this.pPoints[rejectPressurePoint].Visible)
                    {
                        // noKeyPress is set before sending, so the hook lets this key through.
                        // phoneIsHandled stops a later release from sending another key during the
                        // same call.
                        noKeyPress = true;
                        NativeMethods.keybd_event(VK_F4, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_F4, 0x0, KEYEVENTF_KEYUP, 0);
                        phoneIsHandled = true;
                    }
                    else if (this.pPoints[answerPressurePoint].Visible)
                    {
                        noKeyPress = true;
                        NativeMethods.keybd_event(VK_F3, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_F3, 0x0, KEYEVENTF_KEYUP, 0);
                        phoneIsHandled = true;
                    }
                }
                else
                {
                    if (this.pPoints[answerPressurePoint].Visible)
                    {
                        noKeyPress = true;
                        NativeMethods.keybd_event(VK_F3, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_F3, 0x0, KEYEVENTF_KEYUP, 0);
                        phoneIsHandled = true;
                    }
                    else if (this.pPoints[rejectPressurePoint].Visible)
                    {
                        noKeyPress = true;
                        NativeMethods.keybd_event(VK_F4, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_F4, 0x0, KEYEVENTF_KEYUP, 0);
                        phoneIsHandled = true;
                    }
                }
            }
        }

        private void ScreenMouseUp(object sender, MouseEventArgs e)
        {
            // Lifting the stylus applies the same rule as a key release, so either input can
            // finish the slide.
            if (sliderAnswer && phoneRinging && !phoneIsHandled)
            {
                if (rejectPressurePoint > answerPressurePoint)
                {
                    if (this.pPoints[rejectPressurePoint].Visible)
                    {
                        noKeyPress = true;
                        NativeMethods.keybd_event(VK_F4, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_F4, 0x0, KEYEVENTF_KEYUP, 0);
                        phoneIsHandled = true;
                    }
                    else if (this.pPoints[answerPressurePoint].Visible)
                    {
                        noKeyPress = true;
                        NativeMethods.keybd_event(VK_F3, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_F3, 0x0, KEYEVENTF_KEYUP, 0);
                        phoneIsHandled = true;
                    }
                }
                else
                {
                    if (this.pPoints[answerPressurePoint].Visible)
                    {
                        noKeyPress = true;
                        NativeMethods.keybd_event(VK_F3, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_F3, 0x0, KEYEVENTF_KEYUP, 0);
                        phoneIsHandled = true;
                    }
                    else if (this.pPoints[rejectPressurePoint].Visible)
                    {
                        noKeyPress = true;
                        NativeMethods.keybd_event(VK_F4, 0x0, KEYEVENTF_KEYDOWN, 0);
                        NativeMethods.keybd_event(VK_F4, 0x0, KEYEVENTF_KEYUP, 0);
                        phoneIsHandled = true;
                    }
                }
            }
        }

        private void ScreenLostFocus(object sender, EventArgs e)
        {
            // We kill incoming calls notification, since it will disable our KeyBoardHookProc.
            IntPtr callWindow = NativeMethods.FindWindow("Dialog", "Phone - Incoming");
            // The incoming-call dialog is found by its class and caption and then hidden.
            NativeMethods.ShowWindow(callWindow, SW_HIDE);

            // Alarm holds us back.
            var alarms = new Alarms();
            // Focus is taken back every time the form loses it, except while alarmNow is set.
            if (!alarms.alarmNow)
            {
                this.Focus();
            }
        }
        #endregion

        #region Delegate Types

        /// <summary>
        /// Parameterless delegate types for Control.Invoke; each wraps one method that must run on
        /// the UI thread.
        /// </summary>
        private delegate void ThreadSafeBarUpdateDelegate();

        private delegate void ThreadSafeClockUpdateDelegate();

        private delegate void ThreadSafeInvalidateDelegate();

        private delegate void ThreadSafeOfficeUpdateDelegate();

        private delegate void ThreadSafeQuitDelegate();

        /// <summary>
        /// Carries the section mask, passed in the Invoke argument array by the phone thread.
        /// </summary>
        private delegate void ThreadSafeReadSettings(config partialRead);

        private delegate void ThreadSafeWeatherDelegate();

        #endregion
    }
}
