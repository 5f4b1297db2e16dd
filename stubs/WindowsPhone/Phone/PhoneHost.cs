// Stand-in for the phone's operating system side: where the stand-in platform prints what the
// screen and the system show, and asks the device (stubs/Phone) for the user's answers.
using System;
using System.IO;
using System.Threading;

namespace WindowsPhone.Host
{
    public static class PhoneHost
    {
        static readonly object Gate = new object();
        static string _answer;
        static bool _asking;

        /// <summary>Where [page], [message], [task] and [popup] lines go.</summary>
        public static TextWriter Out = Console.Out;

        /// <summary>The device's data folder (PHONE_DATA, default ./phone-data).</summary>
        public static string DataFolder = Environment.GetEnvironmentVariable("PHONE_DATA") ?? "phone-data";

        /// <summary>The installed app's name: its store is a folder of that name in DataFolder.</summary>
        public static string AppName = "app";

        public static string StoreFolder { get { return Path.Combine(DataFolder, AppName); } }

        public static void Print(string line)
        {
            lock (Out) Out.WriteLine(line);
        }

        /// <summary>True while a message box waits for the device's answer.</summary>
        public static bool IsAsking { get { lock (Gate) return _asking; } }

        /// <summary>Shows a message box and blocks until the device answers; the chosen button's index, or null.</summary>
        public static int? Ask(string caption, string text, string[] buttons)
        {
            lock (Gate)
            {
                Print("[message] " + caption + ": " + text + " [" + string.Join(", ", buttons) + "]");
                _asking = true;
                _answer = null;
                while (_answer == null) Monitor.Wait(Gate);
                _asking = false;
                var a = _answer;
                for (int i = 0; i < buttons.Length; i++)
                    if (string.Equals(buttons[i], a, StringComparison.OrdinalIgnoreCase)) return i;
                return null;
            }
        }

        /// <summary>The device's answer to the open message box ("none" dismisses it).</summary>
        public static bool Answer(string text)
        {
            lock (Gate)
            {
                if (!_asking) return false;
                _answer = text ?? "none";
                _asking = false;
                Monitor.PulseAll(Gate);
                return true;
            }
        }
    }
}
