// A stand-in for the singing service: its homepage CGI, play pages and media files, answered
// from a data folder (songs.txt and media/). Usage: KgServer.exe PORT DATA_FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace KgServer
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string data;
        // uid, nickname, shareid, title, file; a singer with no works has only the first two.
        private readonly List<string[]> works;

        public Server(int port, string data)
        {
            this.data = data;
            works = File.ReadAllLines(Path.Combine(data, "songs.txt"), Encoding.UTF8).Select(line => line.Split('\t')).ToList();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1]).Run();
        }

        public void Run()
        {
            while (true)
            {
                Answer(listener.GetContext());
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string path = context.Request.Url.AbsolutePath, body = null, file;
            byte[] bytes = null;
            if (path == "/fcgi-bin/kg_ugc_get_homepage")
            {
                var singer = works.Where(w => w[0] == query["share_uid"]).ToList();
                int num = int.Parse(query["num"]);
                var page = singer.Where(w => w.Length > 2).Skip((int.Parse(query["start"]) - 1) * num).Take(num)
                    .Select(w => string.Format("{{\"shareid\": \"{0}\", \"title\": \"{1}\"}}", w[2], w[3]));
                body = singer.Count == 0 ? "{\"code\": -1, \"msg\": \"参数错误\"}" : string.Format(
                    "{0}({{\"nickname\": \"{1}\", \"sCityId\": \"\", \"ugclist\": [{2}], \"msg\": \"ok\"}})",
                    query["jsonpCallback"], singer[0][1], string.Join(", ", page));
            }
            else if (path == "/play")
            {
                var work = works.FirstOrDefault(w => w.Length > 2 && w[2] == query["s"]);
                if (work != null)
                {
                    string url = string.Format("http://{0}/media/{1}?vkey={2}&fromtag=66", context.Request.Url.Authority, work[4], work[2]);
                    body = string.Format("<h2 class=\"play_name\">{0}</h2>\n<script>window.__DATA__ = {{{1}}};</script>", work[3],
                        work[4].EndsWith(".mp4") ? "\"playurl\":\"\",\"playurl_video\":\"" + url + "\"" : "\"playurl\":\"" + url + "\"");
                }
            }
            else if (path.StartsWith("/media/") && File.Exists(file = Path.Combine(data, "media", path.Substring(7))))
            {
                bytes = File.ReadAllBytes(file);
            }
            bytes = body == null ? bytes : Encoding.UTF8.GetBytes(body);
            if (bytes == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }
}
