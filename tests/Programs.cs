/*
 * Gives tests the output of a project executable run under mono in the test output directory. Both
 * paths are quoted so that spaces survive, and the test fails unless the program exits with status
 * 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    // Runs a built program of the project under Mono, as its user does, and gives what it printed.
    static class Programs
    {
        public static string Run(string program, string argument)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program + "\" \"" + argument + "\"");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Closing standard input gives the program end of input at once, so a read from it
                // cannot wait forever.
                process.StandardInput.Close();
                // Output is read to the end before waiting, because a child blocked on a full
                // output pipe would never exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
