/*
 * Checks the calendar fetch against the local calendar server that Workspace starts with two
 * accounts. Each test writes settings for a fetch range of December 2012 with both accounts, loads
 * them into InitialData and fills an EventDataSet through Calendar.GetItems. The tests cover which
 * events are kept and for which owner, that an unreachable server leaves the set empty, and how
 * PartialData writes the sorted events as one block per day at the top of each pc memo.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PomeSche.Tests
{
    public class CalendarTests
    {
        /// <summary>
        /// Builds one Atom entry shaped like the server's data: the id URI ends in the given id,
        /// the status becomes the gd:eventStatus fragment, gd:where appears only for a non-empty
        /// place, and there is a single gd:when. Arguments are pasted in without escaping, so they
        /// must not hold &lt;, &amp; or a single quote.
        /// </summary>
        static string Entry(string id, string title, string start, string end, string status = "confirmed", string where = "")
        {
            return "<entry><id>http://127.0.0.1/feeds/x/private/full/" + id + "</id><title>" + title + "</title>"
                + "<gd:eventStatus value='http://schemas.google.com/g/2005#event." + status + "'/>"
                + (where == "" ? "" : "<gd:where valueString='" + where + "'/>")
                + "<gd:when startTime='" + start + "' endTime='" + end + "'/></entry>";
        }

        // Account a (no mark) and account b (mark B:), which shares the standup with a.
        static readonly string Accounts =
            "<account><username>a@example.com</username><password>pa</password>"
            + Entry("m1", "Meeting", "2012-12-05T10:00:00", "2012-12-05T11:30:00", where: "Room 1")
            + Entry("drop", "Dropped", "2012-12-05T12:00:00", "2012-12-05T13:00:00", status: "canceled")
            + Entry("abc_20121205T010000Z", "Standup", "2012-12-05T09:00:00", "2012-12-05T09:15:00")
            + Entry("hol", "Holiday", "2012-12-05", "2012-12-06")
            + Entry("late", "Out of range", "2013-01-10T10:00:00", "2013-01-10T11:00:00")
            + "</account><account><username>b@example.com</username><password>pb</password>"
            + Entry("abc_20121205T010000Z", "Standup", "2012-12-05T09:00:00", "2012-12-05T09:15:00")
            + Entry("dentist", "Dentist", "2012-12-05T08:00:00", "2012-12-05T08:30:00")
            + Entry("call", "B:Call", "2012-12-06T14:00:00", "2012-12-06T14:30:00")
            + "</account>";

        /// <summary>
        /// Asserts that GetItems reports success; the unreachable-server test relies on that
        /// staying true when nothing answers, with the set left empty.
        /// </summary>
        static EventDataSet Fetch(Workspace work, InitialData config)
        {
            EventDataSet events = new EventDataSet(work.Log, config);
            Assert.True(new Calendar(work.Log, config).GetItems(events));
            return events;
        }

        /// <summary>
        /// The fetch range covers December 2012, so the 2013-01-10 entry lies outside it; b's mark
        /// B: is what later prefixes b's titles.
        /// </summary>
        static InitialData Load(Workspace work, string uri)
        {
            work.WriteSettings(uri: uri, calendar: "<get_from>2012/12/01</get_from><get_to>2012/12/31</get_to>",
                accounts: Workspace.Account("a@example.com", "pa") + Workspace.Account("b@example.com", "pb", "B:"));
            return work.Load();
        }

        [Fact]
        public void FetchesEachAccountsEvents()
        {
            using (Workspace work = new Workspace())
            {
                EventDataSet events = Fetch(work, Load(work, work.StartCalendar(Accounts)));

                // The set is read before sorting, so events come in account a's feed order, then
                // b's.
                EventData[] all = Enumerable.Range(0, events.Length()).Select(events.Get).ToArray();
                // drop is missing because its status is canceled, late because it falls after the
                // range, and b's copy of the standup because a already holds that id; the
                // standup's id keeps only the part before the underscore, abc_20121205T010000Z
                // giving abc.
                Assert.Equal(new[] { "m1", "abc", "hol", "dentist", "call" }, all.Select(e => e.Id));
                Assert.Equal(new[] { "a@example.com", "a@example.com", "a@example.com", "b@example.com", "b@example.com" },
                    all.Select(e => e.Owner));
                Assert.Equal("Room 1", all[0].Where);
                // Feed times carry no offset and come back as the same wall-clock times.
                Assert.Equal(new DateTime(2012, 12, 5, 10, 0, 0), all[0].From);
                Assert.Equal(new DateTime(2012, 12, 5, 11, 30, 0), all[0].To);
                // A date-only gd:when makes the event all-day, starting at midnight of that day.
                Assert.True(all[2].AllDay);
                Assert.Equal(new DateTime(2012, 12, 5), all[2].From);
            }
        }

        [Fact]
        public void UnreachableCalendarLeavesNoEvents()
        {
            using (Workspace work = new Workspace())
            {
                // FreePort releases the port it found, so nothing listens at this uri and the
                // request fails.
                EventDataSet events = Fetch(work, Load(work, "http://127.0.0.1:" + Workspace.FreePort() + "/feed"));

                Assert.Equal(0, events.Length());
            }
        }

        [Fact]
        public void WritesSortedEventBlocksAboveTheMemo()
        {
            using (Workspace work = new Workspace())
            {
                InitialData config = Load(work, work.StartCalendar(Accounts));
                // An existing memo for the 5th, whose text must survive below the new block.
                Workspace.WriteMemo(work.Pc("20121205.txt"), "memo text\n");
                EventDataSet events = Fetch(work, config);

                Assert.True(events.Sort());
                Assert.True(new PartialData(work.Log, config).MakePartialFile(events));

                // Within a day the all-day line comes first, then timed events by start time
                // across both accounts; b's Dentist gains the B: mark, while B:Call, whose title
                // already begins with it, is not marked twice. Each event line is followed by an
                // at line only when a place is given, then by its ID line.
                Assert.Equal("// Google Calendar start\n"
                    + "[終日]\tHoliday\n\tID hol\n"
                    + "08:00-08:30\tB:Dentist\n\tID dentist\n"
                    + "09:00-09:15\tStandup\n\tID abc\n"
                    + "10:00-11:30\tMeeting\n\tat Room 1\n\tID m1\n"
                    + "// Google Calendar end\nmemo text\n", Workspace.ReadMemo(work.Pc("20121205.txt")));
                Assert.Equal("// Google Calendar start\n14:00-14:30\tB:Call\n\tID call\n// Google Calendar end\n",
                    Workspace.ReadMemo(work.Pc("20121206.txt")));
                // The out-of-range January event must not even create its month folder.
                Assert.False(Directory.Exists(Path.Combine(work.Root, "pc", "201301")));
            }
        }
    }
}
