using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Sunscape.Tests
{
    /// <summary>
    /// The program started the way Saver.Main starts it, in this process, on the device stand-in.
    /// </summary>
    public sealed class ProgramFixture
    {
        public SunscapeMain Form { get; private set; }

        public ProgramFixture()
        {
            Device.SetState();
            File.Delete(Path.Combine(Device.Bin, "img/wtr/now.png"));
            MethodInfo main = typeof(SunscapeMain).Assembly.GetType("Sunscape.Saver").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new Thread(() => main.Invoke(null, null)) { IsBackground = true }.Start();
            FieldInfo handle = typeof(SunscapeMain).GetField("sunscapeHandle", BindingFlags.NonPublic | BindingFlags.Static);
            Device.Until(() => (this.Form = Control.FromHandle((IntPtr) handle.GetValue(null)) as SunscapeMain) != null && this.Form.Visible, 30);
        }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// Tests on the running program. Each starts from the base state with no call ringing.
    /// </summary>
    [Collection("program")]
    public abstract class OnProgram
    {
        protected readonly SunscapeMain Form;

        protected OnProgram(ProgramFixture program)
        {
            this.Form = program.Form;
            Device.SetState();
            Device.Until(() => !(bool) this.Get("phoneRinging"));
        }

        protected object Get(string field)
        {
            return Field(field).GetValue(this.Form);
        }

        protected void Set(string field, object value)
        {
            Field(field).SetValue(this.Form, value);
        }

        /// <summary>
        /// Calls one of the form's methods on the calling thread.
        /// </summary>
        protected object Call(string method, params object[] args)
        {
            return typeof(SunscapeMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(this.Form, args);
        }

        protected T Ui<T>(Func<T> func)
        {
            return (T) this.Form.Invoke(func);
        }

        protected void Ui(Action action)
        {
            this.Form.Invoke(action);
        }

        /// <summary>
        /// A pixel of the picture the form draws, before the gauges.
        /// </summary>
        protected Color Drawn(int x, int y)
        {
            return this.Ui(() => ((Bitmap) this.Get("bbuffer")).GetPixel(x, y));
        }

        /// <summary>
        /// A field of one of the form's screen texts, such as clockText's posY.
        /// </summary>
        protected object TextField(string text, string field)
        {
            object screenText = this.Get(text);
            return screenText.GetType().GetField(field).GetValue(screenText);
        }

        protected void SetTextField(string text, string field, object value)
        {
            object screenText = this.Get(text);
            screenText.GetType().GetField(field).SetValue(screenText, value);
        }

        /// <summary>
        /// Sets the form's time, as the device clock would.
        /// </summary>
        protected void SetTime(DateTime now)
        {
            var time = (SunscapeLib.NativeMethods.SYSTEMTIME) this.Get("stime");
            time.wYear = (ushort) now.Year;
            time.wMonth = (ushort) now.Month;
            time.wDay = (ushort) now.Day;
            time.wDayOfWeek = (ushort) now.DayOfWeek;
            time.wHour = (ushort) now.Hour;
            time.wMinute = (ushort) now.Minute;
            this.Set("stime", time);
        }

        protected PictureBox Bar(int index)
        {
            return ((PictureBox[]) this.Get("pPoints"))[index];
        }

        protected static Color Pixel(string file, int x, int y)
        {
            using (var bitmap = new Bitmap(Path.Combine(Device.Bin, file)))
            {
                return bitmap.GetPixel(x, y);
            }
        }

        private static FieldInfo Field(string name)
        {
            return typeof(SunscapeMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        }
    }
}
