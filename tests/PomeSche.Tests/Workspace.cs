/*
 * Gives each test a fresh temporary folder as the current folder, with helpers that write the
 * settings file, write and read Shift_JIS memos in month folders, and start the calendar server on
 * a free port. Load must follow WriteSettings, since InitialData reads the file when built.
 * Dispose undoes the setup in order: close the log, stop any server, restore the old current
 * folder, then delete the temporary one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PomeSche.Stubs;
using Xunit;

// The program reads its settings from the current folder, which is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PomeSche.Tests
{
    // A temporary current folder holding pc/ and pomera/, and the settings that InitialData reads.
    sealed class Workspace : IDisposable
    {
        /// <summary>
        /// Encoding used for every memo and for the log file, both when writing and when reading.
        /// </summary>
        public static readonly Encoding ShiftJis = Encoding.GetEncoding("shift_jis");

        /// <summary>
        /// A fresh folder name per workspace, so leftovers from another run cannot clash.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pomesche-" + Guid.NewGuid().ToString("N"));
        public readonly LogFile Log = new LogFile();
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the folder from before
        /// the switch to Root.
        /// </summary>
        readonly string PreviousDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// Set only by StartCalendar; Dispose stops it when present.
        /// </summary>
        CalendarServer Server;

        public Workspace()
        {
            Directory.CreateDirectory(Path.Combine(Root, "pc"));
            Directory.CreateDirectory(Path.Combine(Root, "pomera"));
            Directory.SetCurrentDirectory(Root);
        }

        /// <summary>
        /// Memos live in a folder named by the first six characters of their name, year and month:
        /// 20121205.txt maps to pc/201212/20121205.txt. A name shorter than six characters throws.
        /// </summary>
        public string Pc(string name) => Path.Combine(Root, "pc", name.Substring(0, 6), name);
        public string Pomera(string name) => Path.Combine(Root, "pomera", name.Substring(0, 6), name);

        // PomeSche.xml with the given parts (Application.ProductName is PomeSche inside the program's classes).
        public void WriteSettings(string config = "", string calendar = "", string accounts = null,
            string uri = "http://127.0.0.1:9/feed")
        {
            // accounts null gives one default account while an empty string gives none; each part
            // is inserted raw, config after the two roots and calendar after the uri.
            string xml = "<pomesche><config><pc_root>pc</pc_root><pomera_root>pomera</pomera_root>" + config + "</config>"
                + "<calendar><uri>" + uri + "</uri>" + calendar + "</calendar>"
                + (accounts ?? Account("user", "pass")) + "</pomesche>";
            File.WriteAllText(Path.Combine(Root, "PomeSche.xml"), xml);
        }

        public static string Account(string name, string password, string mark = "")
        {
            return "<account><username>" + name + "</username><password>" + password + "</password>"
                + (mark == "" ? "" : "<mark>" + mark + "</mark>") + "</account>";
        }

        /// <summary>
        /// Each call reads the current PomeSche.xml anew with the shared Log.
        /// </summary>
        public InitialData Load()
        {
            return new InitialData(Log);
        }

        public static void WriteMemo(string path, string text, DateTime? time = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, ShiftJis);
            // The time is set after writing, since the write itself sets the last write time to
            // now.
            if (time.HasValue)
            {
                File.SetLastWriteTime(path, time.Value);
            }
        }

        public static string ReadMemo(string path)
        {
            // Line endings are folded to \n so expected texts match whichever endings were
            // written.
            return File.ReadAllText(path, ShiftJis).Replace("\r\n", "\n");
        }

        // Starts the calendar stand-in on a free port with the given accounts; returns the feed's uri.
        public string StartCalendar(string accounts)
        {
            string data = Path.Combine(Root, "calendar.xml");
            // The default Atom namespace puts account, username, password and entry into the
            // namespace the server's atom: queries look in, and gd: into the GData one.
            File.WriteAllText(data, "<calendar xmlns='http://www.w3.org/2005/Atom' xmlns:gd='http://schemas.google.com/g/2005'>"
                + accounts + "</calendar>");
            int port = FreePort();
            Server = new CalendarServer(port, data);
            // Serve loops until the listener closes, so it runs on a background thread, which
            // cannot keep the process alive.
            new Thread(Server.Serve) { IsBackground = true }.Start();
            // The server ignores the path; only host and port matter.
            return "http://127.0.0.1:" + port + "/calendar/feeds/default/private/full";
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once, so the
            // port is free again when returned.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The log is closed first so no file under Root stays open. Stopping the server closes
            // its listener, which makes the waiting GetContext throw and Serve return. The current
            // folder is moved back before Root is deleted, so the folder is not in use.
            Log.Close();
            if (Server != null)
            {
                Server.Stop();
            }
            Directory.SetCurrentDirectory(PreviousDirectory);
            Directory.Delete(Root, true);
        }
    }
}
