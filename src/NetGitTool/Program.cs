/*
 * Stamps a project's AssemblyInfo.cs with the current git tag before a build and restores the file
 * afterwards. The first argument picks the step and the second is the project folder. "/before"
 * gets the tag from CMDHelper.RunWithReturn, moves the file to a .bak copy and writes a new one
 * whose AssemblyFileVersion holds the tag. "/after" moves the .bak back, so it only does anything
 * after a /before that got that far. Exceptions are written to Trace instead of being rethrown.
 */
using TelteVel.Cmd;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace NetGitTool
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args == null || args.Length < 2)
            {
                return;
            }

            string cmd = args[0].Trim();
            string proj = args[1].Trim();
            try
            {
                // Strips one leading quote, one trailing quote and one trailing backslash, e.g.
                // "C:\proj\" becomes C:\proj, so the "\Properties" join below gives a single
                // separator.
                if (proj.StartsWith("\""))
                {
                    proj = proj.Substring(1, proj.Length - 1);
                }
                if (proj.EndsWith("\""))
                {
                    proj = proj.Substring(0, proj.Length - 1);
                }
                if (proj.EndsWith("\\"))
                {
                    proj = proj.Substring(0, proj.Length - 1);
                }

                if (cmd == "/before")
                {
                    var tag = CMDHelper.RunWithReturn("git describe --tags --dirty", proj);
                    // Output that does not start with "V", such as text from an untagged
                    // repository, leaves the file untouched.
                    if (!tag.StartsWith("V"))
                    {
                        return;
                    }

                    string assemblyInfoPath = proj + "\\Properties\\AssemblyInfo.cs";
                    if (!File.Exists(assemblyInfoPath))
                    {
                        return;
                    }

                    string content;
                    using (StreamReader sr = File.OpenText(assemblyInfoPath))
                    {
                        content = sr.ReadToEnd();
                    }

                    // The original is kept as .bak for /after; if a .bak is already there,
                    // File.Move throws and the run ends in the catch.
                    File.Move(assemblyInfoPath, assemblyInfoPath + ".bak");
                    Regex regex = new Regex("AssemblyFileVersion\\(\".*\"\\)");
                    // The pattern is greedy, so it replaces from AssemblyFileVersion(" up to the
                    // last ") on that line.
                    content = regex.Replace(content, $"AssemblyFileVersion(\"{tag}\")");
                    using (StreamWriter sw = File.CreateText(assemblyInfoPath))
                    {
                        sw.Write(content);
                    }
                }
                else if (cmd == "/after")
                {
                    string assemblyInfoPath = proj + "\\Properties\\AssemblyInfo.cs";
                    string assemblyInfoBackPath = assemblyInfoPath + ".bak";

                    if (!File.Exists(assemblyInfoBackPath))
                    {
                        return;
                    }

                    // The stamped file is deleted first because File.Move does not overwrite an
                    // existing target.
                    if (File.Exists(assemblyInfoPath))
                    {
                        File.Delete(assemblyInfoPath);
                    }
                    File.Move(assemblyInfoBackPath, assemblyInfoPath);
                }
            }
            catch (Exception ex)
            {
                Trace.Write($"{args[0].Trim()} {args[1].Trim()}\r\n{ex.ToString()}");
            }
        }
    }
}
