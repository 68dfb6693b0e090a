// Stand-in for the Google Calendar Data API server, which no longer exists. A small HTTP server on
// 127.0.0.1 that answers a GET with the Atom event feed of the account whose user and password came
// with the request (HTTP Basic, as stubs/GData sends them), taken from a plain XML data file.
// Usage: CalendarServer.exe PORT DATAFILE  (serves until it is stopped)
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;

namespace PomeSche.Stubs
{
    public class CalendarServer
    {
        const string AtomNamespace = "http://www.w3.org/2005/Atom";
        const string GDataNamespace = "http://schemas.google.com/g/2005";

        HttpListener Listener = new HttpListener();
        XmlDocument Data = new XmlDocument();
        XmlNamespaceManager Ns;

        public CalendarServer(int Port, string DataFile)
        {
            Data.Load(DataFile);
            Ns = new XmlNamespaceManager(Data.NameTable);
            Ns.AddNamespace("atom", AtomNamespace);
            Ns.AddNamespace("gd", GDataNamespace);

            Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            Listener.Start();
        }

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: CalendarServer.exe PORT DATAFILE");
                return 1;
            }
            CalendarServer server = new CalendarServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("CalendarServer listening on 127.0.0.1:" + args[0]);
            server.Serve();
            return 0;
        }

        //停止されるまでリクエストに応答する
        public void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = Listener.GetContext();
                }
                catch (Exception)
                {
                    if (!Listener.IsListening)
                    {
                        return;
                    }
                    throw;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("CalendarServer :: " + ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        public void Stop()
        {
            Listener.Close();
        }

        /// <summary>
        /// Unlike the Google server, which chose the feed by the request path, this stub answers
        /// every path and method with the same feed, picked only by the Basic credentials and
        /// filtered only by start-min, start-max and max-results; any other query value is ignored.
        /// </summary>
        void Answer(HttpListenerContext Context)
        {
            XmlElement account = FindAccount(Context.Request.Headers["Authorization"]);
            if (account == null)
            {
                Context.Response.StatusCode = 401;
                Context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"calendar\"");
                return;
            }

            DateTimeOffset from = ParseTime(Context.Request.QueryString["start-min"], DateTimeOffset.MinValue);
            DateTimeOffset to = ParseTime(Context.Request.QueryString["start-max"], DateTimeOffset.MaxValue);
            string max = Context.Request.QueryString["max-results"];
            int maxResults = max == null ? int.MaxValue : int.Parse(max);

            // The feed holds only the matching entries, without the id, title and updated elements
            // that Atom requires of every feed and that the Google server sent.
            XmlDocument feed = new XmlDocument();
            XmlElement root = feed.CreateElement("feed", AtomNamespace);
            root.SetAttribute("xmlns:gd", GDataNamespace);
            feed.AppendChild(root);

            int count = 0;
            foreach (XmlElement source in account.SelectNodes("atom:entry", Ns))
            {
                if (maxResults <= count)
                {
                    break;
                }
                XmlElement entry = (XmlElement)feed.ImportNode(source, true);

                //期間と重ならない gd:when を除く
                foreach (XmlElement time in entry.SelectNodes("gd:when", Ns))
                {
                    DateTimeOffset start = ParseTime(time.GetAttribute("startTime"), DateTimeOffset.MinValue);
                    DateTimeOffset end = ParseTime(time.GetAttribute("endTime"), start);
                    if (!(start < to && from < end))
                    {
                        entry.RemoveChild(time);
                    }
                }
                if (entry.SelectSingleNode("gd:when", Ns) == null)
                {
                    continue;
                }

                if (entry.SelectSingleNode("gd:eventStatus", Ns) == null)
                {
                    XmlElement status = feed.CreateElement("gd", "eventStatus", GDataNamespace);
                    status.SetAttribute("value", GDataNamespace + "#event.confirmed");
                    entry.AppendChild(status);
                }

                root.AppendChild(entry);
                count++;
            }

            byte[] body = Encoding.UTF8.GetBytes(feed.OuterXml);
            Context.Response.ContentType = "application/atom+xml; charset=UTF-8";
            Context.Response.ContentLength64 = body.Length;
            Context.Response.OutputStream.Write(body, 0, body.Length);
        }

        //Basic 認証の利用者とパスワードに合うアカウントを返す
        XmlElement FindAccount(string Authorization)
        {
            if (Authorization == null || !Authorization.StartsWith("Basic "))
            {
                return null;
            }
            string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(Authorization.Substring(6).Trim()));
            int colon = credentials.IndexOf(':');
            if (colon < 0)
            {
                return null;
            }
            string user = credentials.Substring(0, colon);
            string password = credentials.Substring(colon + 1);

            foreach (XmlElement account in Data.SelectNodes("//atom:account", Ns))
            {
                if (account.SelectSingleNode("atom:username", Ns).InnerText.Trim() == user
                    && account.SelectSingleNode("atom:password", Ns).InnerText.Trim() == password)
                {
                    return account;
                }
            }
            return null;
        }

        //RFC 3339 の日時、または日付のみ(その日のローカル 0 時)を読む
        static DateTimeOffset ParseTime(string Value, DateTimeOffset Missing)
        {
            if (string.IsNullOrEmpty(Value))
            {
                return Missing;
            }
            return DateTimeOffset.Parse(Value, CultureInfo.InvariantCulture);
        }
    }
}
