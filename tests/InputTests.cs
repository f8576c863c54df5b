/*
 * Starts the built program as a separate process with the given arguments, feeds it no input and
 * returns everything it printed. The tests then check the messages for a missing argument, a list
 * with no singers, and a service that can't be reached.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;
using 全民k歌作品批量下载工具;

namespace Tests
{
    // The program's own checks on its input, run as a user runs it: Downloader.exe under Mono.
    public class InputTests
    {
        private static string Run(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + typeof(Singer).Assembly.Location + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (var process = Process.Start(info))
            {
                // Closing standard input at once means the child reads end of input instead of
                // waiting on the test.
                process.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static string ListFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void NoArgument()
        {
            string output = Run();
            Assert.Contains("参数错误", output);
            Assert.EndsWith("按任意键退出", output.TrimEnd());
        }

        [Fact]
        public void OnlyBlankAndCommentLines()
        {
            string output = Run(ListFile("\n// a note\n"));
            Assert.Contains("您未添加任何歌手", output);
            Assert.EndsWith("按任意键退出", output.TrimEnd());
        }

        [Fact]
        public void ServiceWithoutOkStopsTheRun()
        {
            // The child's Downloader.exe.config names the real hosts, which don't answer here.
            string output = Run(ListFile("8a9c0e4f2b1d\n"));
            // The uid and the error text are expected on consecutive lines, and no run summary
            // follows.
            Assert.Contains("uid:8a9c0e4f2b1d\n请检查网络连接以及输入的uid是否正确", output);
            Assert.DoesNotContain("本次运行", output);
        }
    }
}
