// Stand-in for the POS suite's programs that the site serves and the launcher starts
// (OCInterface.exe, RemoveUnneededHostEntries.exe, ViewInPOS.exe) and for the OrderClient app
// (SmartPaperWin.exe): copied under each name, it prints that name, its arguments and its working
// folder, and exits 0. With STUB_LOG set the line is appended to that file instead.
using System;
using System.IO;
using System.Reflection;

namespace PosProgram
{
    static class Program
    {
        static void Main(string[] args)
        {
            string line = Path.GetFileName(Assembly.GetEntryAssembly().Location) + " " + string.Join(" ", args)
                + " (in " + Environment.CurrentDirectory + ")";
            string log = Environment.GetEnvironmentVariable("STUB_LOG");
            if (string.IsNullOrEmpty(log))
            {
                Console.WriteLine(line);
            }
            else
            {
                File.AppendAllText(log, line + Environment.NewLine);
            }
        }
    }
}
