/*
 * Checks CMDHelper against a real shell. RunWithReturn runs a command, optionally in a given
 * folder, and returns its standard output lines joined by CRLF, then an ERROR: line and then the
 * error output. Run starts a command and returns before it ends.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TelteVel.Cmd;
using Xunit;

namespace NetGitTool.Tests
{
    public class CMDHelperTests
    {
        [Fact]
        public void RunWithReturnJoinsLinesInWorkingFolderWithErrorLast()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // pwd prints the working folder, proving the command ran in dir; c is written to
            // stderr before b is echoed, yet it still comes after the ERROR: marker.
            Assert.Equal(dir + "\r\nb\r\nERROR:\r\nc", CMDHelper.RunWithReturn("pwd; echo c >&2; echo b", dir));
        }

        [Fact]
        public void RunWithReturnReadsLargeErrorOutputWhileCommandRuns()
        {
            // Writes 100000 e characters to stderr before any stdout; the ten-second Wait turns a
            // hang into a failed assertion instead of a stuck test run.
            Task<string> run = Task.Run(() => CMDHelper.RunWithReturn("head -c 100000 /dev/zero | tr '\\0' e >&2; echo b"));
            Assert.True(run.Wait(10000));
            Assert.Equal("b\r\nERROR:\r\n" + new string('e', 100000), run.Result);
        }

        [Fact]
        public void RunStartsCommandWithoutWaiting()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            CMDHelper.Run($"sleep 1; echo x > {file}");
            // The command sleeps a second before writing, so the file being absent here shows that
            // Run returned without waiting.
            Assert.False(File.Exists(file));
            // Polls up to 100 times at 100 ms, about ten seconds, for the delayed write to appear.
            for (int i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(file));
        }
    }
}
