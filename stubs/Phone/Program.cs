// The stand-in device's console: `Phone path/to/App.dll` installs and starts the app, then reads
// one command a line from standard input.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace WindowsPhone.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Phone APP.dll   (commands on standard input; PHONE_DATA names the data folder)");
                return 2;
            }
            var path = Path.GetFullPath(args[0]);
            var dir = Path.GetDirectoryName(path);
            AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            {
                var file = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(file) ? ctx.LoadFromAssemblyPath(file) : null;
            };
            var app = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
            var device = new Device(app);
            device.Start();
            device.Run(Console.In);
            device.Quit();
            return 0;
        }
    }
}
