// Stand-in for the emulator's adb.exe and the Android device behind it, which can't be had here.
// The device is kept in files beside the program: connected.txt (serials connected so far),
// packages.txt (installed package names, one a line) and launches.txt (packages started).
using System;
using System.IO;
using System.Linq;

namespace AdbStub
{
    internal static class Program
    {
        private static string Beside(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        private static string[] Lines(string name)
        {
            string path = Beside(name);
            return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.Trim()).ToArray() : new string[0];
        }

        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "connect")
            {
                if (!Lines("connected.txt").Contains(args[1]))
                    File.AppendAllText(Beside("connected.txt"), args[1] + Environment.NewLine);
                Console.WriteLine("connected to " + args[1]);
                return 0;
            }
            if (args.Length < 3 || args[0] != "-s") return Fail("unknown command: " + string.Join(" ", args));

            string serial = args[1];
            if (!Lines("connected.txt").Contains(serial)) return Fail("error: device '" + serial + "' not found");
            string command = string.Join(" ", args.Skip(2));
            if (command == "get-state")
            {
                Console.WriteLine("device");
                return 0;
            }
            if (command.StartsWith("shell pm list packages"))
            {
                // Like pm, a filter keeps every package whose name contains it.
                string filter = args.Length > 6 ? args[6] : "";
                foreach (string p in Lines("packages.txt").Where(p => p.Contains(filter)))
                    Console.WriteLine("package:" + p);
                return 0;
            }
            int at = Array.IndexOf(args, "-p");
            if (command.StartsWith("shell monkey") && at > 0 && at + 1 < args.Length)
            {
                if (!Lines("packages.txt").Contains(args[at + 1]))
                    return Fail("** No activities found to run, monkey aborted.");
                File.AppendAllText(Beside("launches.txt"), args[at + 1] + Environment.NewLine);
                Console.WriteLine("Events injected: 1");
                return 0;
            }
            return Fail("unknown command: " + command);
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
