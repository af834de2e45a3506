/*
 * Runs the built NetGitTool.exe under mono against throwaway git repositories to check its
 * build-step behaviour. With /before and a tag starting with V, the tool writes that tag into
 * AssemblyFileVersion in Properties/AssemblyInfo.cs and keeps the untouched file as
 * AssemblyInfo.cs.bak. With /after it puts the .bak content back and deletes the .bak. Each test
 * makes a fresh repository with Repo, calls Tool with a switch and reads the files back.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NetGitTool.Tests
{
    public class NetGitToolTests
    {
        /// <summary>
        /// Content of the committed file; tests compare against it to tell whether the tool rewrote
        /// the file.
        /// </summary>
        const string Original = "[assembly: AssemblyFileVersion(\"1.0.0.0\")]\n";

        /// <summary>
        /// Starts the program directly rather than through a shell, in dir, blocks until it exits
        /// and returns its exit code; its output is not captured.
        /// </summary>
        static int Exec(string file, string args, string dir)
        {
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false };
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // A git repository with a committed Properties/AssemblyInfo.cs, tagged when tag is given.
        static string Repo(string tag)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "Properties"));
            File.WriteAllText(Info(dir), Original);
            Exec("git", "init -q", dir);
            Exec("git", "add .", dir);
            // Passes the committer identity on the command line so the commit works even where no
            // git identity is configured.
            Exec("git", "-c user.name=test -c user.email=test@localhost commit -qm init", dir);
            // With a null tag the commit stays untagged, a case that /before must treat like a tag
            // without V.
            if (tag != null)
            {
                Exec("git", "tag " + tag, dir);
            }
            return dir;
        }

        static string Info(string dir) => Path.Combine(dir, "Properties", "AssemblyInfo.cs");

        // Runs the built tool as a build step does, the folder quoted and with a trailing backslash.
        static int Tool(string cmd, string dir) =>
            Exec("mono", $"NetGitTool.exe {cmd} '\"{dir}\\\"'", AppDomain.CurrentDomain.BaseDirectory);

        [Fact]
        public void BeforeStampsTagAndAfterRestores()
        {
            string dir = Repo("V1.2.3");
            Tool("/before", dir);
            Assert.Equal("[assembly: AssemblyFileVersion(\"V1.2.3\")]\n", File.ReadAllText(Info(dir)));
            // The .bak holds the content from before the stamp, which /after uses to restore the
            // file.
            Assert.Equal(Original, File.ReadAllText(Info(dir) + ".bak"));

            Tool("/after", dir);
            Assert.Equal(Original, File.ReadAllText(Info(dir)));
            Assert.False(File.Exists(Info(dir) + ".bak"));
        }

        [Theory]
        [InlineData("1.2.3")]
        [InlineData(null)]
        public void BeforeIgnoresTagNotStartingWithV(string tag)
        {
            string dir = Repo(tag);
            Tool("/before", dir);
            Assert.Equal(Original, File.ReadAllText(Info(dir)));
            Assert.False(File.Exists(Info(dir) + ".bak"));
        }

        [Fact]
        public void BeforeKeepsFileWhenBakExists()
        {
            string dir = Repo("V1.2.3");
            // Simulates a .bak left from an earlier run; /before must still exit 0, without
            // stamping the file or overwriting the .bak.
            File.WriteAllText(Info(dir) + ".bak", "old");
            Assert.Equal(0, Tool("/before", dir));
            Assert.Equal(Original, File.ReadAllText(Info(dir)));
            Assert.Equal("old", File.ReadAllText(Info(dir) + ".bak"));
        }

        [Fact]
        public void AfterWithoutBakLeavesFile()
        {
            string dir = Repo("V1.2.3");
            // No /before ran, so there is no .bak to restore and the file must stay as committed.
            Tool("/after", dir);
            Assert.Equal(Original, File.ReadAllText(Info(dir)));
        }
    }
}
