/*
 * Runs the downloader end to end against the stub service. A fixture hosts the stub server for the
 * class. The test writes a singer list into a fresh folder, calls the program's entry point
 * in-process, and compares every downloaded file byte for byte with the stub's media.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using KgServer;
using Xunit;
using 全民k歌作品批量下载工具;

namespace Tests
{
    // Serves stubs/data on the port that App.config names, in the test process.
    public class KgServerFixture
    {
        public static readonly string Data = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/data"));

        public KgServerFixture()
        {
            var server = new Server(new Uri(ConfigurationManager.AppSettings["cgi"]).Port, Data);
            // Run never returns, so a background thread keeps it from holding the test process
            // open.
            new Thread(server.Run) { IsBackground = true }.Start();
        }
    }

    public class DownloadTests : IClassFixture<KgServerFixture>
    {
        [Fact]
        public void DownloadsEveryWorkOfTheListedSingers()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The list is passed by relative name, and the assertions below look for the singer
            // folders under this directory.
            Environment.CurrentDirectory = folder;
            File.WriteAllText("singers.txt", "8a9c0e4f2b1d\n5d3e7f9a1c20:Bob\n\n// 3f6b2a8e0d47:skipped\n3f6b2a8e0d47\n");
            var output = new StringWriter();
            Console.SetOut(output);

            typeof(Singer).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "singers.txt" } });

            foreach (var work in File.ReadAllLines(Path.Combine(KgServerFixture.Data, "songs.txt")).Select(line => line.Split('\t')).Where(w => w.Length > 2))
            {
                // A name after the colon in the list replaces the service nickname for that uid.
                string name = work[0] == "5d3e7f9a1c20" ? "Bob" : work[1];
                Assert.Equal(File.ReadAllBytes(Path.Combine(KgServerFixture.Data, "media", work[4])),
                    File.ReadAllBytes(Path.Combine(folder, name, name + "-" + work[3].Replace('/', '_') + ".m4a")));
            }
            Assert.Contains("小李没有任何歌曲", output.ToString());
            Assert.Contains("本次运行一共下载了11首作品", output.ToString());
        }
    }
}
