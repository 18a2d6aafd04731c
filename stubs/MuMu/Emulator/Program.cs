// Stand-in for the MuMu Android emulator (MuMuNxMain.exe, MuMuPlayer.exe), a host program that
// can't be had here. It only records how it was started: one line of its arguments, appended to
// started.txt beside it.
using System;
using System.IO;

namespace MuMuStub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt");
            File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
        }
    }
}
