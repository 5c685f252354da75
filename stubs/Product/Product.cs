/*
 * Stand-in for the payroll product that Auto Update starts (config.ProductProcess + ".exe" in the
 * product's folder) and for its EnvironmentSettings helper (EnvironmentSettings.exe in the
 * program's folder, started with no arguments before anything else). The same program is copied
 * under both names. It only records that it was started: it appends one line, its own file name
 * followed by its arguments, to started.log in its own folder, then exits with code 0.
 */
using System;
using System.IO;
using System.Reflection;

namespace BRAROZO.Updates.Product
{
    class Program
    {
        static int Main(string[] args)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string line = Path.GetFileName(exe);

            if (args.Length > 0)
            {
                line += " " + string.Join(" ", args);
            }

            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "started.log"), line + Environment.NewLine);

            return 0;
        }
    }
}
