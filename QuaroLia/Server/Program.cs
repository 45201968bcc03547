/*
 * Dispatches on the first command-line argument to the qualifying export, the local match or the
 * UDP server, and prints usage with exit code 1 for anything else.
 */
using System;

namespace QuaroLia.Server
{
    /// <summary>
    /// Start program: the first argument names the command.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the command is empty, which falls through to the usage text.
            string command = args.Length > 0 ? args[0] : "";
            switch (command)
            {
                case "export-qualifying":
                    QualifyingStatsRunner.ExportQualifyingTimes();
                    Console.WriteLine("Wrote qualifyingLapTimes.csv");
                    return 0;
                case "local":
                    return LocalMatch.Run();
                case "serve":
                    // Everything after "serve" is passed on, so a bare "serve" hands ServeCommand
                    // an empty array and it runs with its defaults.
                    return ServeCommand.Run(args[1..]);
                default:
                    Console.WriteLine("Usage: QuaroLiaServer <command>");
                    Console.WriteLine("  export-qualifying   simulate qualifying on every track in ../JSON and write qualifyingLapTimes.csv");
                    Console.WriteLine("  local               play a whole match in this process for two local players and print the result");
                    Console.WriteLine("  serve [options]     host one live match for two players over UDP (serve --help lists the options)");
                    return 1;
            }
        }
    }
}
