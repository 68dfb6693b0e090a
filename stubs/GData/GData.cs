// Stand-in for the Google Data client library (Google.GData.Client, Google.GData.Calendar,
// Google.GData.Extensions), which no package registry serves. It holds only the members that
// PomeSche calls, written from those callers. CalendarService.Query does the real work: an HTTP GET
// of the calendar feed (HTTP Basic carries the credentials in place of Google's sign-in) and a read
// of the Atom feed that comes back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using Google.GData.Client;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    public class TextConstruct
    {
        public string Text;
    }
}

namespace Google.GData.Extensions
{
    public class EventStatus
    {
        public string Value;
    }

    public class When
    {
        public DateTime StartTime;
        public DateTime EndTime;
        public bool AllDay;
    }

    public class Where
    {
        public string Label;
        public string Rel;
        public string ValueString;
    }
}

namespace Google.GData.Calendar
{
    public class EventQuery
    {
        public Uri Uri;
        public DateTime StartTime = DateTime.MinValue;
        public DateTime EndTime = DateTime.MaxValue;
        public int NumberToRetrieve;
    }

    public class EventEntry
    {
        public string EventId;
        public TextConstruct Title = new TextConstruct();
        public EventStatus Status = new EventStatus();
        public List<When> Times = new List<When>();
        public List<Where> Locations = new List<Where>();
    }

    public class EventFeed
    {
        /// <summary>
        /// Entries is a List&lt;EventEntry&gt; in this stub, whereas the Google library exposes an
        /// AtomEntryCollection of AtomEntry items that callers cast to EventEntry.
        /// </summary>
        public List<EventEntry> Entries = new List<EventEntry>();
    }

    public class CalendarService
    {
        const string AtomNamespace = "http://www.w3.org/2005/Atom";
        const string GDataNamespace = "http://schemas.google.com/g/2005";

        string ApplicationName;
        string UserName;
        string Password;

        public CalendarService(string applicationName)
        {
            ApplicationName = applicationName;
        }

        public void setUserCredentials(string user, string password)
        {
            UserName = user;
            Password = password;
        }

        //カレンダーのイベントフィードを取得する。失敗時は例外を投げる
        public EventFeed Query(EventQuery query)
        {
            List<string> parameters = new List<string>();
            if (query.StartTime != DateTime.MinValue)
            {
                parameters.Add("start-min=" + Uri.EscapeDataString(ToRfc3339(query.StartTime)));
            }
            if (query.EndTime != DateTime.MaxValue)
            {
                parameters.Add("start-max=" + Uri.EscapeDataString(ToRfc3339(query.EndTime)));
            }
            if (0 < query.NumberToRetrieve)
            {
                parameters.Add("max-results=" + query.NumberToRetrieve);
            }

            UriBuilder target = new UriBuilder(query.Uri);
            string existing = target.Query.TrimStart('?');
            if (existing != "")
            {
                parameters.Insert(0, existing);
            }
            target.Query = string.Join("&", parameters);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target.Uri);
            request.Method = "GET";
            request.UserAgent = ApplicationName;
            if (UserName != null)
            {
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + credentials;
            }

            XmlDocument document = new XmlDocument();
            // An HTTP failure reaches the caller as the WebException that GetResponse throws,
            // whereas the Google library wraps request failures in its own GDataRequestException.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream body = response.GetResponseStream())
            {
                document.Load(body);
            }
            return ReadFeed(document);
        }

        static EventFeed ReadFeed(XmlDocument document)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("atom", AtomNamespace);
            ns.AddNamespace("gd", GDataNamespace);

            EventFeed feed = new EventFeed();
            foreach (XmlElement item in document.SelectNodes("/atom:feed/atom:entry", ns))
            {
                EventEntry entry = new EventEntry();
                string id = item.SelectSingleNode("atom:id", ns).InnerText.Trim().TrimEnd('/');
                entry.EventId = id.Substring(id.LastIndexOf('/') + 1);

                XmlNode title = item.SelectSingleNode("atom:title", ns);
                entry.Title.Text = title == null ? "" : title.InnerText;

                XmlElement status = (XmlElement)item.SelectSingleNode("gd:eventStatus", ns);
                if (status != null)
                {
                    entry.Status.Value = status.GetAttribute("value");
                }

                foreach (XmlElement time in item.SelectNodes("gd:when", ns))
                {
                    When when = new When();
                    string start = time.GetAttribute("startTime");
                    when.AllDay = !start.Contains("T");
                    when.StartTime = ParseTime(start);
                    when.EndTime = ParseTime(time.GetAttribute("endTime"));
                    entry.Times.Add(when);
                }

                foreach (XmlElement place in item.SelectNodes("gd:where", ns))
                {
                    Where where = new Where();
                    where.Label = place.HasAttribute("label") ? place.GetAttribute("label") : null;
                    where.Rel = place.HasAttribute("rel") ? place.GetAttribute("rel") : null;
                    where.ValueString = place.HasAttribute("valueString") ? place.GetAttribute("valueString") : null;
                    entry.Locations.Add(where);
                }

                feed.Entries.Add(entry);
            }
            return feed;
        }

        //RFC 3339 の日時(日付のみは終日)をローカル時刻にする
        static DateTime ParseTime(string value)
        {
            if (value == "")
            {
                return DateTime.MinValue;
            }
            if (!value.Contains("T"))
            {
                return DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Local);
        }

        static string ToRfc3339(DateTime value)
        {
            return XmlConvert.ToString(value, XmlDateTimeSerializationMode.Local);
        }
    }
}
