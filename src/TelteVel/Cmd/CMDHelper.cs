/*
 * Runs a command line through a hidden cmd.exe whose standard streams are redirected. RunCmd
 * starts the shell and types "echo off", the command and "exit" into it. RunWithReturn then keeps
 * the stdout lines between the echoed command and the echoed exit and appends any stderr text. Run
 * sends the same input but reads no output.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TelteVel.Cmd
{
    public static class CMDHelper
    {
        public static string RunWithReturn(string cmd, string workingdir = null)
        {
            using (Process process = new Process())
            {
                // A null, empty or missing folder is ignored, and the child keeps this process's
                // working directory.
                if (!string.IsNullOrEmpty(workingdir)
                    && Directory.Exists(workingdir))
                {
                    process.StartInfo.WorkingDirectory = workingdir;
                }

                RunCmd(process, cmd);
                // Read stderr while stdout is read, so neither pipe fills and blocks the command.
                var errorReader = process.StandardError.ReadToEndAsync();

                string tmpOutput = process.StandardOutput.ReadLine();
                // Lines up to and including the one equal to cmd are discarded; this relies on
                // that line matching cmd exactly.
                while (tmpOutput != cmd)
                {
                    tmpOutput = process.StandardOutput.ReadLine();
                }

                string output = String.Empty;
                tmpOutput = process.StandardOutput.ReadLine();
                // Collects lines until one equals "exit"; while output is still empty, blank lines
                // are dropped, e.g. "", "v1", "" gives "v1\r\n".
                while (tmpOutput != "exit")
                {
                    if (string.IsNullOrEmpty(output))
                    {
                        output = tmpOutput;
                    }
                    else
                    {
                        output += "\r\n" + tmpOutput;
                    }
                    tmpOutput = process.StandardOutput.ReadLine();
                }

                // Result blocks until stderr reaches its end; any error text follows an ERROR:
                // marker in the same returned string.
                string error = errorReader.Result.Trim();
                if (!string.IsNullOrEmpty(error))
                {
                    output += "\r\nERROR:\r\n" + error;
                }

                return output;
            }
        }

        public static void Run(string cmd)
        {
            using (Process process = new Process())
            {
                // The process object is disposed as soon as the input is written, without waiting
                // for the command or reading its output.
                RunCmd(process, cmd);
            }
        }

        private static void RunCmd(Process p, string cmd)
        {
            p.StartInfo.FileName = "cmd.exe";

            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            p.Start();

            // RunWithReturn depends on this order, since it looks first for the echo of cmd and
            // then for the echo of exit.
            p.StandardInput.WriteLine("echo off");
            p.StandardInput.WriteLine(cmd);
            p.StandardInput.WriteLine("exit");
        }
    }
}
