using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sunscape.Tests
{
    /// <summary>
    /// The device the tests drive: its state, what the stand-ins print, the weather stand-in and
    /// the screen.
    /// </summary>
    internal static class Device
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "sunscape-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string State = Path.Combine(Dir, "device.txt");
        public static readonly string LogFile = Path.Combine(Dir, "device.log");

        /// <summary>
        /// The state every test starts from: each gauge has a count. A connection is added only for
        /// the program in this process (SetState), so a child makes no weather request: Mono may
        /// abort or hang at exit while one is under way.
        /// </summary>
        public static readonly string[] Base =
        {
            "BatteryLifePercent=100", "PhoneSignalStrength=100", "TasksActive=2",
            "MessagingTotalEmailUnread=3", "MessagingSmsUnread=1", "MessagingMmsUnread=1", "PhoneMissedCalls=1",
            @"HKCU\ControlPanel\Volume\Ringer=4294967295", "PhoneIncomingCallerNumber=555-0123",
            "Contact.7.FirstName=Ada", "Contact.7.MiddleName=King", "Contact.7.LastName=Lovelace",
            "Contact.7.Nickname=Countess", "Contact.7.Title=Lady"
        };

        static Device()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "weather.txt"), "UKXX0085 28 50\n");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            Process weather = Process.Start(new ProcessStartInfo("python3",
                string.Format("{0}/stubs/weather.py {1} {2}/weather.txt", Repo, port, Dir)) { UseShellExecute = false });
            // The tests run in an application domain of their own, which gets no ProcessExit.
            AppDomain.CurrentDomain.DomainUnload += (s, e) =>
            {
                weather.Kill();
                Directory.Delete(Dir, true);
            };
            Until(() => Connects(port));
            Environment.SetEnvironmentVariable("DEVICE_STATE", State);
            Environment.SetEnvironmentVariable("DEVICE_LOG", LogFile);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
        }

        public static string Log
        {
            get { return File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty; }
        }

        /// <summary>
        /// Writes the state: the base lines, then these, which win over a line of the same name, then
        /// a connection, so that the weather is fetched.
        /// </summary>
        public static void SetState(params string[] lines)
        {
            WriteState(State, lines.Concat(new[] { "ConnectionsCount=1" }).ToArray());
        }

        /// <summary>
        /// Writes a state file, sharing it as the device state's reader does: Mono lets a reader
        /// and a writer in one process meet only when both share reading and writing.
        /// </summary>
        public static void WriteState(string path, string[] lines)
        {
            var names = lines.Select(l => l.Split('=')[0]).ToList();
            using (var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
            {
                Array.ForEach(Base.Where(l => !names.Contains(l.Split('=')[0])).Concat(lines).ToArray(), writer.WriteLine);
            }
        }

        /// <summary>
        /// Presses keys through the native stand-in's key file.
        /// </summary>
        public static void Press(string codes)
        {
            File.WriteAllText(Path.Combine(Dir, "keys.txt"), codes);
        }

        public static void Until(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("waited " + seconds + " s in vain");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Runs xdotool and gives what it printed.
        /// </summary>
        public static string Xdotool(string args, string display = null)
        {
            var info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            if (display != null)
            {
                info.EnvironmentVariables["DISPLAY"] = display;
            }
            return Process.Start(info).StandardOutput.ReadToEnd();
        }

        private static bool Connects(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Sunscape.exe run as a child process on the device stand-in, from a copy of the build on a
    /// screen of its own, for the jobs that end the process.
    /// </summary>
    internal sealed class Child : IDisposable
    {
        public readonly string Dir;
        public readonly string Display;
        public readonly Process Program;
        private readonly Process screen;

        /// <param name="state">the state's lines; null makes the state a pipe that the device never answers</param>
        /// <param name="settings">changes Sunscape.xml's text</param>
        public Child(string[] state, Func<string, string> settings = null)
        {
            // Xvfb picks a free display and writes its number once it takes connections. Without
            // -noreset it may reset while the program's first connection is pending and drop it.
            this.screen = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -noreset -screen 0 240x320x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            this.Display = ":" + this.screen.StandardOutput.ReadLine();
            this.Dir = Path.Combine(Device.Dir, "child" + this.screen.Id);
            Copy(Device.Bin, this.Dir);
            string xml = Path.Combine(this.Dir, "Sunscape.xml");
            File.WriteAllText(xml, (settings ?? (s => s))(File.ReadAllText(xml)));
            string statePath = Path.Combine(this.Dir, "device.txt");
            if (state == null)
            {
                Process.Start("mkfifo", statePath).WaitForExit();
            }
            else
            {
                Device.WriteState(statePath, state);
            }

            var info = new ProcessStartInfo("mono", Path.Combine(this.Dir, "Sunscape.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["DISPLAY"] = this.Display;
            info.EnvironmentVariables["DEVICE_STATE"] = statePath;
            info.EnvironmentVariables["DEVICE_LOG"] = Path.Combine(this.Dir, "device.log");
            // A small nursery: the collector runs every few seconds, as in a phone's small memory.
            info.EnvironmentVariables["MONO_GC_PARAMS"] = "nursery-size=256k";
            this.Program = Process.Start(info);
            this.Program.OutputDataReceived += (s, e) => { };
            this.Program.BeginOutputReadLine();
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(this.Dir, "device.log");
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }

        public void State(params string[] lines)
        {
            Device.WriteState(Path.Combine(this.Dir, "device.txt"), lines);
        }

        /// <summary>
        /// Waits until the lock screen has started, then gives the input until the program ends.
        /// </summary>
        public bool EndsOn(string xdotool, int seconds = 20)
        {
            Device.Until(() => this.Log.Contains("SetWindowsHookEx"));
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                if (xdotool != null)
                {
                    Device.Xdotool(xdotool, this.Display);
                }
                if (this.Program.WaitForExit(500))
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            if (!this.Program.HasExited)
            {
                this.Program.Kill();
            }
            this.screen.Kill();
            this.screen.WaitForExit();
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }
    }
}
