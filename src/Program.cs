/*
 * Reads a text file of user ids and downloads every listed user's works into per-user folders
 * under the current directory. Each Singer fetches its data page by page as soon as it is
 * constructed, from a base URL in the "cgi" app setting. It passes the concatenated song-list text
 * to the native getsong export in Wesing.dll, which yields space-separated share ids. Each id
 * becomes a Song that immediately fetches its play page from the "node" app setting base and
 * extracts a title and media URL. Main starts downloads through the native Down export only after
 * all singers are built.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace 全民k歌作品批量下载工具
{
    class Program
    {
        /// <summary>
        /// Sums SongList.Count over all singers, so it counts listed songs, not files confirmed on
        /// disk.
        /// </summary>
        static private int count = 0;
        private static ArrayList lst = new ArrayList();

        /// <summary>
        /// The line is known to contain ':', so the split gives at least two fields; in "a:b:c" the
        /// uid is "a", the name "b", and "c" is dropped.
        /// </summary>
        static private Singer GetSinger(string s)
        {
            var f = s.Split(':');
            return new Singer(f[0], f[1]);
        }

        static void Main(string[] args)
        {
            Console.WriteLine("全民k歌作品批量下载工具v1.0\t作者:zalbeza\t吾爱破解论坛");

            try
            {
                if (args.Length != 1)
                {
                    Console.WriteLine("参数错误");
                    return;
                }
                // Encoding.Default is used so that names typed in the system's default encoding
                // decode correctly.
                var strs = File.ReadAllLines(args[0], Encoding.Default);

                foreach (string st in strs)
                {
                    // Any line containing "//" anywhere is skipped whole, including a uid followed
                    // by a trailing // note.
                    if (st == "" || st.Contains("//"))
                    {
                        continue;
                    }

                    // A "uid:name" line supplies the display name, so the nickname is not parsed
                    // from the response.
                    if (st.Contains(":"))
                    {
                        lst.Add(GetSinger(st));
                    }
                    else
                    {
                        lst.Add(new Singer(st));
                    }
                }

                if (lst.Count == 0)
                {
                    Console.WriteLine("您未添加任何歌手");
                    return;
                }
                // Every network fetch for lists and titles already happened in the constructors
                // above; this loop only writes files.
                foreach (Singer item in lst)
                {
                    item.DownloadAll();
                    count += item.SongList.Count;
                }
                Console.WriteLine("本次运行一共下载了{0}首作品", count);
            }
            catch (Exception ex)
            {
                // An exception from one singer ends the whole run, and only its message is shown.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                Console.WriteLine("按任意键退出");
                Console.ReadKey();
            }
        }

    }

}

namespace 全民k歌作品批量下载工具
{
    /// <summary>
    /// Holds one user's first-page response, the concatenated song-list text and the resulting Song
    /// objects.
    /// </summary>
    public class Singer
    {
        private string uid;
        private string name;
        private string src;
        private string srcPP;
        private ArrayList songList;

        /// <summary>
        /// The URL is split around the page number and is built as CGI[0] + page + CGI[1] + uid;
        /// page 2 and uid "abc" give "...start=2&amp;num=8&amp;touin=&amp;share_uid=abc".
        /// </summary>
        static public string[] CGI =
            new string[]{System.Configuration.ConfigurationManager.AppSettings["cgi"] + "/fcgi-bin/kg_ugc_get_homepage?jsonpCallback=callback_0&inCharset=GB2312&outCharset=utf-8&g_tk=5381&g_tk_openkey=5381&type=get_uinfo&start=",
            "&num=8&touin=&share_uid="};

        public string Uid { get => uid; set => uid = value; }
        public string Name { get => name; set => name = value; }
        public string Src { get => src; set => src = value; }
        public string SrcPP { get => srcPP; set => srcPP = value; }
        public ArrayList SongList { get => songList; set => songList = value; }

        public Singer(string uid)
        {
            Console.Write("正在获取歌手信息:");
            Uid = uid;
            // Page 1 is fetched only to validate the uid. A response lacking "ok" or containing
            // the error marker prints the response and waits for a key. It then kills the process,
            // so Main's finally block does not run.
            Src = GetS(CGI[0] + "1" + CGI[1] + uid);
            if (!Src.Contains("参数错误") && Src.Contains("ok"))
            {
            }
            else
            {
                Console.WriteLine("{0}\nuid:{1}\n请检查网络连接以及输入的uid是否正确\n按任意键退出", Src, uid);
                Console.ReadKey();
                Process.GetCurrentProcess().Kill();
            }

            // The nickname is the raw text between the nickname key and the following sCityId key,
            // and is null if either marker is absent.
            Name = GetMiddleText(Src, "\"nickname\": \"", "\", \"sCityId");
            Console.WriteLine(Name);

            // str starts null; appending to null yields just the appended text. If page 1 already
            // lacks "shareid", SrcPP stays null.
            string str = null;

            // Pages are requested from start=1 upward until a response has no "shareid". Only the
            // text from "ugclist" on is kept; a page with "shareid" but no "ugclist" makes
            // Substring throw.
            for (int i = 1; true; i++)
            {
                string res = GetS(string.Format("{0}{1}{2}{3}", CGI[0], i, CGI[1], uid));
                if (!res.Contains("shareid"))
                {
                    break;
                }
                str += res.Substring(res.IndexOf("ugclist"));
            }

            SrcPP = str;
            SongList = GetSong(getson(SrcPP));
        }

        /// <summary>
        /// Same fetching as the single-argument constructor, but the name comes from the caller and
        /// the nickname is not parsed.
        /// </summary>
        public Singer(string uid, string name)
        {
            Console.Write("正在获取歌手信息:");
            Uid = uid;
            Src = GetS(CGI[0] + "1" + CGI[1] + uid);
            if (!Src.Contains("参数错误") && Src.Contains("ok"))
            {
            }
            else
            {
                Console.WriteLine("{0}\nuid:{1}\n请检查网络连接以及输入的uid是否正确\n按任意键退出", Src, uid);
                Console.ReadKey();
                Process.GetCurrentProcess().Kill();
            }

            this.name = name;
            Console.WriteLine(name);

            string str = null;

            for (int i = 1; true; i++)
            {
                string res = GetS(string.Format("{0}{1}{2}{3}", CGI[0], i, CGI[1], uid));
                if (!res.Contains("shareid"))
                {
                    break;
                }
                str += res.Substring(res.IndexOf("ugclist"));
            }

            SrcPP = str;
            SongList = GetSong(getson(SrcPP));
        }

        /// <summary>
        /// Downloads run sequentially in list order, and the final count reports list entries
        /// regardless of per-song failures.
        /// </summary>
        public void DownloadAll()
        {
            if (SongList.Count == 0)
            {
                Console.WriteLine("{0}没有任何歌曲", Name);
            }
            else
            {
                Console.WriteLine("开始下载{0}的所有作品", Name);
                foreach (Song item in SongList)
                {
                    item.Download();
                }
                Console.WriteLine("一共下载了{0}首歌", SongList.Count);
            }
        }

        /// <summary>
        /// 获取网页源码
        /// </summary>
        /// <param name="url">Web地址</param>
        /// <returns></returns>
        static public string GetS(string url)
        {
            string str = string.Empty;
            try
            {
                System.Net.HttpWebRequest httpWeb = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                httpWeb.Accept = "text/html, application/xhtml+xml, */*";
                httpWeb.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1;SV1)";
                httpWeb.KeepAlive = true;
                httpWeb.ProtocolVersion = System.Net.HttpVersion.Version11;
                //避免下一步请求操作中可能出现的期待继续消息错误
                System.Net.ServicePointManager.Expect100Continue = false;

                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)httpWeb.GetResponse())
                {
                    // 以字符流的方式读取HTTP响应 
                    System.IO.Stream streamReceive = response.GetResponseStream();
                    // The body is always decoded as UTF-8, ignoring response headers, which
                    // matches the outCharset=utf-8 the CGI URL requests.
                    System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("utf-8");
                    System.IO.StreamReader streamReader = new System.IO.StreamReader(streamReceive, encoding);
                    str = streamReader.ReadToEnd();
                    streamReader.Close();
                    streamReceive.Close();
                }
            }
            catch (Exception e)
            {
                // No request error escapes: the exception message is returned in place of the
                // body. Callers must therefore judge success by content, as the constructors do
                // with "ok" and "shareid".
                str = e.Message;
            }
            finally
            {
                // A full garbage collection is forced after every request, including one per song.
                GC.Collect();
            }
            return str;
        }

        /// <summary>
        /// 截取字符串中间
        /// </summary>
        /// <param name="str">原始字符串</param>
        /// <param name="leftStr">左边字符串</param>
        /// <param name="rightStr">右边字符串</param>
        /// <returns></returns>
        static public string GetMiddleText(string str, string leftStr, string rightStr)
        {
            // Empty inputs return null, but a null str is not handled here and throws at IndexOf.
            if (str == "" || leftStr == "" || rightStr == "")
            {
                return null;
            }
            int num = str.IndexOf(leftStr, 0);
            // When the left marker is missing, num is -1 and the search starts at 0, which is why
            // both indexes are checked next. For "a<b>c</b>" with markers "<b>" and "</b>", num=1
            // and num2=5, then num becomes 4 and num2 becomes 1, returning "c".
            int num2 = str.IndexOf(rightStr, num + 1);
            if (num < 0 || num2 < 0)
            {
                return null;
            }
            num += leftStr.Length;
            num2 -= num;
            // num2 goes negative when the right marker is found inside the left marker's own text.
            if (num < 0 || num2 < 0)
            {
                return null;
            }
            return str.Substring(num, num2);
        }

        /// <summary>
        ///  获取uid的歌曲列表
        /// </summary>
        /// <param name="srcPP"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("Wesing.dll")]
        static extern IntPtr getsong(string srcPP);

        static private string getson(string srcPP)
        {
            IntPtr RetVal = getsong(srcPP); //调用API获取指向内存的指针     
            // PtrToStringAnsi copies the native ANSI text into a managed string and returns null
            // for a zero pointer.
            string Ret = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(RetVal); //复制指向的内容到CS的GC管理内存中去
            return Ret;
        }

        /// <summary>
        /// Tokens are split on single spaces, trimmed and stripped of empties. Each one builds a
        /// Song, which makes one HTTP request per song during Singer construction.
        /// </summary>
        private ArrayList GetSong(string result)
        {
            string[] strs = result.Split(' ');
            ArrayList lstB = new ArrayList();
            foreach (string st in strs)
            {
                if (st.Trim() != "")
                {
                    lstB.Add(new Song(st.Trim(), Name));
                }
            }
            return lstB;
        }

    }
}

namespace 全民k歌作品批量下载工具
{
    /// <summary>
    /// Represents one shared work, identified by its share id, with the play page it fetched and a
    /// title parsed from that page.
    /// </summary>
    public class Song
    {
        private static readonly string url = System.Configuration.ConfigurationManager.AppSettings["node"] + "/play?s=";
        private string shareid;
        private string title;
        private string singerName;
        private string src;

        public string Shareid { get => shareid; set => shareid = value; }  //共享id
        public string Title { get => title; set => title = value; }
        public string SingerName { get => singerName; set => singerName = value; }
        public string Src { get => src; set => src = value; }

        [System.Runtime.InteropServices.DllImport("Wesing.dll")]
        public static extern void Down(string path, string url);

        public Song(string shareid, string singerName)
        {
            Shareid = shareid;
            this.singerName = singerName;
            Src = Singer.GetS(url + shareid);
            // Title is the text of the play_name heading and is null when the page lacks it.
            Title = Singer.GetMiddleText(Src, "<h2 class=\"play_name\">", "</h2>");
        }

        public void Download()
        {
            Console.WriteLine("{0} 正在下载中:{1}-{2}", DateTime.Now, singerName, Title);
            // A new Random is made per download and only serves to produce collision-avoiding name
            // parts.
            Random random = new Random();
            try
            {
                string p = Directory.GetCurrentDirectory();
                string folder = ToFileName(singerName);
                string fileTitle = ToFileName(Title);
                if (!Directory.Exists(string.Format(@"{0}\{1}", p, folder)))
                {
                    Directory.CreateDirectory(string.Format(@"{0}\{1}", p, folder));
                }
                p = string.Format(@"{0}\{1}", Directory.GetCurrentDirectory(), folder);

                string url;
                // Any occurrence of ".mp4" in the page selects the video URL key; otherwise the
                // audio key is used. The file is saved with the .m4a extension either way.
                if (Src.Contains(".mp4"))
                {
                    url = Singer.GetMiddleText(Src, "playurl_video\":\"", "&fromtag");
                }
                else
                {
                    url = Singer.GetMiddleText(Src, "playurl\":\"", "&fromtag");
                }
                // A missing URL or one without "http" is reported and this song is skipped; the
                // caller moves on to the next song.
                if (url == null || !url.Contains("http"))
                {
                    Console.WriteLine("下载失败,下载地址有误:{0}", url);
                    return;
                }
                string name = random.Next().ToString();
                if (File.Exists(string.Format(@"{0}\{1}-{2}.m4a", p, folder, fileTitle)))
                {
                    // This changes the singerName field of this Song only, so an existing
                    // "Amy-Title.m4a" leads to a new name like "Amy123456-Title.m4a".
                    singerName += name;
                }
                Down(string.Format(@"{0}\{1}-{2}.m4a", p, ToFileName(singerName), fileTitle), url);
                //如果下载失败则重新下载
                if (!File.Exists(string.Format(@"{0}\{1}-{2}.m4a", p, ToFileName(singerName), fileTitle)))
                {
                    // The first retry uses the random number alone as the prefix, and the second
                    // also replaces the title with another random number. The second retry's
                    // result is not checked.
                    Down(string.Format(@"{0}\{1}-{2}.m4a", p, name, fileTitle), url);
                    if (!File.Exists(string.Format(@"{0}\{1}-{2}.m4a", p, name, fileTitle)))
                    {
                        Down(string.Format(@"{0}\{1}-{2}.m4a", p, name, random.Next()), url);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("下载失败," + e.Message);
            }
        }

        /// <summary>
        /// Replaces every invalid file-name character with '_'. A value made only of dots and
        /// spaces has its dots replaced too, so ".." becomes "__". Null is passed through, and
        /// string.Format then renders it as empty.
        /// </summary>
        private static string ToFileName(string value)
        {
            if (value == null)
            {
                return null;
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }
            if (value.Length > 0 && value.Trim('.', ' ').Length == 0)
            {
                value = value.Replace('.', '_');
            }
            return value;
        }

    }
}
