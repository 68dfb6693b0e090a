/*
 * Tests the memo file handling: copying dated memos between the pomera and pc folders, stripping
 * old event blocks, refreshing the pomera with the transfer range, and whole runs of the built
 * program. The copy tests list files with TextFile.GetList and pass that list to CopyNewFile,
 * whose target folder and optional limit set direction and count; the stripping test hands the pc
 * list in get mode to PartialData.DeleteEventBlock. The whole-run tests start PomeSche.exe in the
 * workspace and check its exit code and the files it leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PomeSche.Tests
{
    public class MemoFileTests
    {
        /// <summary>
        /// An event block of the kind the program writes, one event between the start and end
        /// lines; the tests check that it is removed or left alone.
        /// </summary>
        const string Block = "// Google Calendar start\n10:00-11:00\tOld\n\tID old\n// Google Calendar end\n";

        /// <summary>
        /// Lists every file under folder as a path relative to it, sorted, for comparison with
        /// '/'-separated names; that match holds only where '/' is the directory separator.
        /// </summary>
        static string[] Files(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void CopiesNewPomeraMemosToThePc()
        {
            using (Workspace work = new Workspace())
            {
                work.WriteSettings();
                InitialData config = work.Load();
                DateTime time = new DateTime(2012, 12, 7, 12, 0, 0);
                // Cases for CopyNewFile: 20121205 exists only on the pomera and is copied; for
                // 20121206 the pc copy is 1 s older, within the 2 s tolerance, so it is kept; for
                // 20121207 it is 10 s older and is overwritten. notes.txt has no date name and
                // 20121105.txt sits in the 201212 folder, and neither reaches the pc.
                Workspace.WriteMemo(work.Pomera("20121205.txt"), "missing on the pc");
                Workspace.WriteMemo(work.Pomera("20121206.txt"), "pomera", time);
                Workspace.WriteMemo(work.Pc("20121206.txt"), "pc within 2 s", time.AddSeconds(-1));
                Workspace.WriteMemo(work.Pomera("20121207.txt"), "newer on the pomera", time);
                Workspace.WriteMemo(work.Pc("20121207.txt"), "pc", time.AddSeconds(-10));
                Workspace.WriteMemo(Path.Combine(work.Root, "pomera", "201212", "notes.txt"), "not a memo");
                Workspace.WriteMemo(Path.Combine(work.Root, "pomera", "201212", "20121105.txt"), "in another month's folder");

                TextFile text = new TextFile(work.Log, config);
                text.CopyNewFile(text.GetList(config.POMERA_ROOT), config.PC_ROOT);

                Assert.Equal(new[] { "201212/20121205.txt", "201212/20121206.txt", "201212/20121207.txt" },
                    Files(Path.Combine(work.Root, "pc")));
                Assert.Equal("missing on the pc", Workspace.ReadMemo(work.Pc("20121205.txt")));
                Assert.Equal("pc within 2 s", Workspace.ReadMemo(work.Pc("20121206.txt")));
                Assert.Equal("newer on the pomera", Workspace.ReadMemo(work.Pc("20121207.txt")));
            }
        }

        [Fact]
        public void StripsOldBlocksFromThePcMemosOfTheFetchRange()
        {
            using (Workspace work = new Workspace())
            {
                work.WriteSettings(calendar: "<get_from>2012/12/01</get_from><get_to>2012/12/31</get_to>");
                InitialData config = work.Load();
                // Inside the get range the 5th keeps the text around its block and the 6th,
                // holding only a block, ends up empty; the 30th of November lies before the range
                // and must stay as it is.
                Workspace.WriteMemo(work.Pc("20121205.txt"), "before\n" + Block + "after\n");
                Workspace.WriteMemo(work.Pc("20121206.txt"), Block);
                Workspace.WriteMemo(work.Pc("20121130.txt"), Block);
                // A folder not named like a month, which must not make the listing or the
                // stripping fail.
                Directory.CreateDirectory(Path.Combine(work.Root, "pc", "old"));

                TextFile text = new TextFile(work.Log, config);
                Assert.True(new PartialData(work.Log, config).DeleteEventBlock(text.GetList(config.PC_ROOT, TextFile.CHECK_MODE_GET)));

                Assert.Equal("before\nafter\n", Workspace.ReadMemo(work.Pc("20121205.txt")));
                // A memo left empty by the stripping is deleted rather than kept as an empty file.
                Assert.False(File.Exists(work.Pc("20121206.txt")));
                Assert.Equal(Block, Workspace.ReadMemo(work.Pc("20121130.txt")));
            }
        }

        [Fact]
        public void RefreshesThePomeraWithTheTransferRange()
        {
            using (Workspace work = new Workspace())
            {
                work.WriteSettings(config: "<transfer_from>2012/12/02</transfer_from><transfer_to>2012/12/31</transfer_to><max_files>2</max_files>");
                InitialData config = work.Load();
                // Stale files in a month folder and in another folder, both cleared by
                // RefreshDirectory.
                Workspace.WriteMemo(work.Pomera("20121204.txt"), "stale");
                Workspace.WriteMemo(Path.Combine(work.Root, "pomera", "other", "stale.txt"), "stale");
                // Of these pc memos 20121201 is before the range and 20130101 after it, leaving
                // 02, 03 and 04; max_files 2 stops after 02 and 03, so the earliest go first and
                // 04 is not copied.
                foreach (string name in new[] { "20121201.txt", "20121202.txt", "20121203.txt", "20121204.txt", "20130101.txt" })
                {
                    Workspace.WriteMemo(work.Pc(name), name);
                }

                TextFile text = new TextFile(work.Log, config);
                Assert.True(text.RefreshDirectory(config.POMERA_ROOT));
                text.CopyNewFile(text.GetList(config.PC_ROOT, TextFile.CHECK_MODE_TRANSFER), config.POMERA_ROOT, config.MAX_FILES);

                Assert.Equal(new[] { "201212/20121202.txt", "201212/20121203.txt" }, Files(Path.Combine(work.Root, "pomera")));
            }
        }

        /// <summary>
        /// Runs PomeSche.exe from the test output folder under mono with the workspace as current
        /// folder, so it reads the PomeSche.xml written there. Standard output is read to the end
        /// before waiting, so a full pipe cannot block the child while the test waits for it to
        /// exit.
        /// </summary>
        static int RunProgram(Workspace work)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PomeSche.exe") + "\"");
            start.WorkingDirectory = work.Root;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process program = Process.Start(start))
            {
                program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        [Fact]
        public void WholeRunWritesTheEventBlockIntoThePomeraMemo()
        {
            using (Workspace work = new Workspace())
            {
                // One account with a single 13:00-14:00 event on 2012-12-05.
                string uri = work.StartCalendar("<account><username>a@example.com</username><password>pa</password><entry>"
                    + "<id>http://127.0.0.1/feeds/a/private/full/m1</id><title>Meeting</title>"
                    + "<gd:when startTime='2012-12-05T13:00:00' endTime='2012-12-05T14:00:00'/></entry></account>");
                work.WriteSettings(uri: uri, accounts: Workspace.Account("a@example.com", "pa"));
                // The pomera memo starts with the old 10:00 Old block, which the run must replace;
                // notes.txt must be gone afterwards.
                Workspace.WriteMemo(work.Pomera("20121205.txt"), Block + "memo text\n");
                Workspace.WriteMemo(Path.Combine(work.Root, "pomera", "201212", "notes.txt"), "stale");

                // 0 is the exit code of a complete run.
                Assert.Equal(0, RunProgram(work));

                Assert.Equal(new[] { "201212/20121205.txt" }, Files(Path.Combine(work.Root, "pomera")));
                Assert.Equal("// Google Calendar start\n13:00-14:00\tMeeting\n\tID m1\n// Google Calendar end\nmemo text\n",
                    Workspace.ReadMemo(work.Pomera("20121205.txt")));
            }
        }

        [Fact]
        public void WholeRunStopsWithoutPcRoot()
        {
            using (Workspace work = new Workspace())
            {
                work.WriteSettings();
                string settings = Path.Combine(work.Root, "PomeSche.xml");
                // Removes the pc_root element from the settings.
                File.WriteAllText(settings, File.ReadAllText(settings).Replace("<pc_root>pc</pc_root>", ""));
                Workspace.WriteMemo(work.Pomera("20121205.txt"), "memo text\n");

                // Without pc_root the program ends with 255, and the pc folder, made by the
                // workspace, stays empty.
                Assert.Equal(255, RunProgram(work));

                Assert.Empty(Files(Path.Combine(work.Root, "pc")));
            }
        }
    }
}
