// Stand-in for the phone's Microsoft.WindowsMobile.PocketOutlook: contacts and the next
// appointment come from the device state.
using System;
using System.Drawing;
using System.Globalization;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class ItemId
    {
        public ItemId(int id)
        {
            this.Id = id;
        }

        internal int Id { get; private set; }
    }

    /// <summary>
    /// A contact held in the state as Contact.ID.Field lines (FirstName, MiddleName, LastName,
    /// Nickname, Title, Picture as a file path). Reading a field of a contact the state does not
    /// hold throws.
    /// </summary>
    public class Contact
    {
        private readonly string prefix;

        public Contact(ItemId id)
        {
            this.prefix = "Contact." + id.Id + ".";
        }

        public string FirstName
        {
            get { return this.Field("FirstName"); }
        }

        public string MiddleName
        {
            get { return this.Field("MiddleName"); }
        }

        public string LastName
        {
            get { return this.Field("LastName"); }
        }

        public string Nickname
        {
            get { return this.Field("Nickname"); }
        }

        public string Title
        {
            get { return this.Field("Title"); }
        }

        /// <summary>
        /// The contact's picture; null without one.
        /// </summary>
        public Bitmap Picture
        {
            get
            {
                string path = this.Field("Picture");
                return path.Length == 0 ? null : new Bitmap(path);
            }
        }

        private string Field(string name)
        {
            if (!DeviceState.Holds(this.prefix))
            {
                throw new InvalidOperationException("The device holds no contact " + this.prefix.TrimEnd('.'));
            }
            return DeviceState.Get(this.prefix + name) ?? string.Empty;
        }
    }

    /// <summary>
    /// The next appointment, from the CalendarNextAppointment.Subject, .Start (for example
    /// 2026-12-15 09:30) and .Location lines.
    /// </summary>
    public class Appointment
    {
        public string Subject
        {
            get { return DeviceState.Get("CalendarNextAppointment.Subject") ?? string.Empty; }
        }

        public DateTime Start
        {
            get { return DateTime.Parse(DeviceState.Get("CalendarNextAppointment.Start"), CultureInfo.InvariantCulture); }
        }

        public string Location
        {
            get { return DeviceState.Get("CalendarNextAppointment.Location") ?? string.Empty; }
        }
    }
}
