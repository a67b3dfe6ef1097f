// Stand-in for the phone's Microsoft.WindowsMobile.Status: its values come from the device state.
using System;
using System.Threading;
using Microsoft.WindowsMobile.PocketOutlook;

namespace Microsoft.WindowsMobile.Status
{
    public enum SystemProperty
    {
        PhoneIncomingCall,
        PhoneIncomingCallerID
    }

    public enum BatteryLevel
    {
        VeryLow,
        Low,
        Medium,
        High,
        VeryHigh
    }

    public class ChangeEventArgs : EventArgs
    {
        public ChangeEventArgs(object newValue)
        {
            this.NewValue = newValue;
        }

        public object NewValue { get; private set; }
    }

    public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

    /// <summary>
    /// The device's state by name. An instance watches one property and raises Changed when its
    /// value changes, polled about once a second for as long as the program holds the instance:
    /// as on the device, a watcher that the garbage collector takes no longer raises Changed.
    /// </summary>
    public class SystemState
    {
        private readonly SystemProperty property;
        private readonly Timer timer;
        private string last;

        public SystemState(SystemProperty property)
        {
            this.property = property;
            this.last = DeviceState.Get(property.ToString());
            // The timer holds the watcher weakly, so it does not keep the watcher alive.
            this.timer = new Timer(Poll, new WeakReference(this), 1000, 1000);
        }

        ~SystemState()
        {
            this.timer.Dispose();
        }

        public event ChangeEventHandler Changed;

        public static bool PhoneIncomingCall
        {
            get { return Flag("PhoneIncomingCall"); }
        }

        public static string PhoneIncomingCallerNumber
        {
            get { return DeviceState.Get("PhoneIncomingCallerNumber"); }
        }

        /// <summary>
        /// The contact of the caller id; null without one.
        /// </summary>
        public static Contact PhoneIncomingCallerContact
        {
            get
            {
                object id = GetValue(SystemProperty.PhoneIncomingCallerID);
                return id == null ? null : new Contact(new ItemId((int) id));
            }
        }

        public static int PhoneActiveCallCount
        {
            get { return DeviceState.GetInt("PhoneActiveCallCount"); }
        }

        public static int PhoneMissedCalls
        {
            get { return DeviceState.GetInt("PhoneMissedCalls"); }
        }

        public static int PhoneSignalStrength
        {
            get { return DeviceState.GetInt("PhoneSignalStrength"); }
        }

        public static int TasksActive
        {
            get { return DeviceState.GetInt("TasksActive"); }
        }

        public static int MessagingTotalEmailUnread
        {
            get { return DeviceState.GetInt("MessagingTotalEmailUnread"); }
        }

        public static int MessagingSmsUnread
        {
            get { return DeviceState.GetInt("MessagingSmsUnread"); }
        }

        public static int MessagingMmsUnread
        {
            get { return DeviceState.GetInt("MessagingMmsUnread"); }
        }

        public static int ConnectionsCount
        {
            get { return DeviceState.GetInt("ConnectionsCount"); }
        }

        /// <summary>
        /// In degrees: 0 upright, 90, 180 or 270.
        /// </summary>
        public static int DisplayRotation
        {
            get { return DeviceState.GetInt("DisplayRotation"); }
        }

        /// <summary>
        /// Follows BatteryLifePercent.
        /// </summary>
        public static BatteryLevel PowerBatteryStrength
        {
            get
            {
                int percent = DeviceState.GetInt("BatteryLifePercent");
                if (percent < 21) return BatteryLevel.VeryLow;
                if (percent < 41) return BatteryLevel.Low;
                if (percent < 61) return BatteryLevel.Medium;
                if (percent < 81) return BatteryLevel.High;
                return BatteryLevel.VeryHigh;
            }
        }

        public static DateTime Time
        {
            get { return DateTime.Now; }
        }

        /// <summary>
        /// The calendar's next appointment; null when there is none.
        /// </summary>
        public static Appointment CalendarNextAppointment
        {
            get { return DeviceState.Get("CalendarNextAppointment.Start") == null ? null : new Appointment(); }
        }

        /// <summary>
        /// The property's value: a number as an int, else the text; null when the device has none.
        /// </summary>
        public static object GetValue(SystemProperty property)
        {
            string value = DeviceState.Get(property.ToString());
            int number;
            if (int.TryParse(value, out number))
            {
                return number;
            }
            return value;
        }

        private static bool Flag(string name)
        {
            string value = DeviceState.Get(name);
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static void Poll(object watcher)
        {
            var state = (SystemState) ((WeakReference) watcher).Target;
            if (state == null)
            {
                return;
            }
            string now = DeviceState.Get(state.property.ToString());
            if (now == state.last)
            {
                return;
            }
            state.last = now;
            ChangeEventHandler handler = state.Changed;
            if (handler != null)
            {
                handler(state, new ChangeEventArgs(GetValue(state.property)));
            }
        }
    }
}
