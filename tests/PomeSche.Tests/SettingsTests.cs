/*
 * Tests how InitialData reads PomeSche.xml from the current folder: one test checks each parsed
 * value, including relative day counts and the derived blank account, and that the log honours its
 * level; the other checks that each kind of bad settings leaves Enable false.
 */
using System;
using System.IO;
using Xunit;

namespace PomeSche.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ReadsSettingsAndOpensTheLog()
        {
            using (Workspace work = new Workspace())
            {
                // transfer_to and get_from are bare numbers: with T as today at midnight,
                // transfer_to 3 becomes T + 4 days - 1 ms, the last moment of the third day ahead,
                // and get_from 2 becomes T - 2 days; get_to is absent and becomes
                // DateTime.MaxValue. Log level i lets info lines through but not debug ones.
                work.WriteSettings(
                    config: "<transfer_from>2012/12/01</transfer_from><transfer_to>3</transfer_to><max_files>5</max_files>",
                    calendar: "<get_from>2</get_from><retrieve>50</retrieve>",
                    accounts: "<log><file>my.log</file><level>i</level></log>"
                        + Workspace.Account("a@example.com", "pa", "A:") + Workspace.Account("b@example.com", "pb"));

                InitialData config = work.Load();

                Assert.True(config.Enable);
                Assert.Equal("http://127.0.0.1:9/feed", config.URI);
                Assert.Equal("pc", config.PC_ROOT);
                Assert.Equal("pomera", config.POMERA_ROOT);
                Assert.Equal(new DateTime(2012, 12, 1), config.TRANSFER_FROM);
                Assert.Equal(DateTime.Today.AddDays(4).AddMilliseconds(-1), config.TRANSFER_TO);
                Assert.Equal(DateTime.Today.AddDays(-2), config.GET_FROM);
                Assert.Equal(DateTime.MaxValue, config.GET_TO);
                Assert.Equal(5, config.MAX_FILES);
                Assert.Equal(50, config.RETRIEVE);
                // Block markers and the all-day label are not in these settings and take these
                // values.
                Assert.Equal("// Google Calendar start", config.BLOCK_START);
                Assert.Equal("// Google Calendar end", config.BLOCK_END);
                Assert.Equal("[終日]", config.ALLDAY);
                Assert.Equal(2, config.Account.Length);
                Assert.True(config.Account[0].Enable && config.Account[1].Enable);
                Assert.Equal("A:", config.Account[0].OwnerMark);
                // b has no mark, so it is the account named by BLANK_ACCOUNT.
                Assert.Equal("b@example.com", config.BLANK_ACCOUNT);

                work.Log.Output("info line");
                work.Log.Output("debug line", LogFile.LEVEL_DEBUG);
                // The log is closed before reading so its content is on disk; it is read as
                // Shift_JIS.
                work.Log.Close();
                string log = File.ReadAllText(Path.Combine(work.Root, "my.log"), Workspace.ShiftJis);
                Assert.Contains("info line", log);
                Assert.DoesNotContain("debug line", log);
            }
        }

        /// <summary>
        /// Each case must leave Enable false; no file writes nothing, so the fresh folder has no
        /// PomeSche.xml.
        /// </summary>
        [Theory]
        [InlineData("no file")]
        [InlineData("empty uri")]
        [InlineData("no account with username and password")]
        [InlineData("two accounts with one mark")]
        [InlineData("missing pc folder")]
        public void RefusesBadSettings(string fault)
        {
            using (Workspace work = new Workspace())
            {
                switch (fault)
                {
                    case "empty uri":
                        work.WriteSettings(uri: "");
                        break;
                    case "no account with username and password":
                        work.WriteSettings(accounts: "<account><username>a@example.com</username></account>");
                        break;
                    case "two accounts with one mark":
                        // Both accounts carry the same mark M.
                        work.WriteSettings(accounts: Workspace.Account("a", "pa", "M") + Workspace.Account("b", "pb", "M"));
                        break;
                    case "missing pc folder":
                        work.WriteSettings();
                        // pc_root still names pc, which no longer exists.
                        Directory.Delete(Path.Combine(work.Root, "pc"));
                        break;
                }

                Assert.False(work.Load().Enable);
            }
        }
    }
}
