using System;
using System.Diagnostics;
using System.IO;

namespace WCF.Tests
{
    /// <summary>Runs the project's console programs under Mono, as the README starts them.</summary>
    static class Programs
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "WCF.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static Process Start(string exe)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(Root, exe))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            return Process.Start(info);
        }

        /// <summary>Runs a client to its end (its Console.Read returns at once on closed input).</summary>
        public static string Run(string exe)
        {
            using (var p = Start(exe))
            {
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
