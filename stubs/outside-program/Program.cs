// Stand-in for the outside programs that garnovex starts: the updater AutoUpdater.zaltafen.exe,
// the OCR program bridatra_x64.exe / bridatra.exe and the patch kb4019990.msu. stubs/start copies
// this one exe under each of those names. It appends its own file name and its arguments, one line,
// to started.txt in its working folder, and prints that line.
using System;
using System.IO;
using System.Reflection;

namespace garnovex.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            string line = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            if (args.Length > 0)
            {
                line += " " + string.Join(" ", args);
            }
            File.AppendAllText("started.txt", line + Environment.NewLine);
            Console.WriteLine(line);
        }
    }
}
