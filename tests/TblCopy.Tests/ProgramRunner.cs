/*
 * Starts the built TblCopy.dll through the dotnet host as a separate process, so Main runs in
 * full. It collects standard output followed by standard error. NewWorkFolder gives each run a new
 * empty temp folder to use as its working directory.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TblCopy.Tests
{
    /// <summary>
    /// Starts the built program as a user does, in a working folder of its own, and returns what
    /// it printed.
    /// </summary>
    internal static class ProgramRunner
    {
        public static string NewWorkFolder()
        {
            // A GUID in "N" format is 32 hex digits without hyphens, so every call yields a new
            // folder name.
            string folder = Path.Combine(Path.GetTempPath(), "tblcopy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Run(string workFolder, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Expects TblCopy.dll next to the test assembly; ArgumentList passes each argument
            // whole, so connection strings with spaces or semicolons arrive intact.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TblCopy.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            using (var process = Process.Start(info))
            {
                // Standard error is drained asynchronously while standard output is read, so a
                // child that fills the error pipe cannot block both processes.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // Waits up to two minutes; Kill(true) also ends any child processes.
                if (!process.WaitForExit(120000))
                {
                    process.Kill(true);
                }
                // Error text is appended after all output, not interleaved with it.
                return output + error.Result;
            }
        }
    }
}
