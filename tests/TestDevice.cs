using System;
using System.IO;
using System.Reflection;
using System.Threading;
using WindowsPhone.Device;
using WindowsPhone.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The device in process, on a fresh data folder, with what it prints kept.</summary>
    public sealed class TestDevice : IDisposable
    {
        readonly StringWriter _out = new StringWriter();
        int _read;
        public readonly Device Device;
        public readonly string Data = Path.Combine(Path.GetTempPath(), "phone-test-" + Guid.NewGuid().ToString("N"));

        public TestDevice(Assembly app, bool start = true)
        {
            Directory.CreateDirectory(Data);
            Device = new Device(app, Data, _out);
            if (start) Device.Start();
        }

        public string Store { get { return Path.Combine(Data, PhoneHost.AppName); } }

        /// <summary>Runs the commands and returns what was printed meanwhile.</summary>
        public string Run(params string[] commands)
        {
            foreach (var c in commands) Device.Execute(c);
            var all = _out.ToString();
            var now = all.Substring(_read);
            _read = all.Length;
            return now;
        }

        public void Dispose()
        {
            Device.Quit();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }

        /// <summary>Runs code that shows a message box on a worker, answers it, and returns the code's result.</summary>
        public static T Answering<T>(Func<T> show, string answer)
        {
            var task = System.Threading.Tasks.Task.Run(show);
            Assert.True(SpinWait.SpinUntil(() => PhoneHost.IsAsking || task.IsCompleted, 5000));
            if (answer != null) PhoneHost.Answer(answer);
            Assert.True(task.Wait(5000));
            return task.Result;
        }
    }
}
