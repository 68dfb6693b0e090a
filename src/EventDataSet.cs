/*
 * Collects calendar events from one or more feeds into a growing array, then sorts them by start
 * time and derives the list of distinct days they fall on. Add is called once per account feed. It
 * drops cancelled entries and any entry whose base ID and start time already exist, even when that
 * entry came from another account. Sort must run before the date list is read, because Sort
 * rebuilds that list from the sorted order. GetAsDate and the date list then let the writer walk
 * the events one day at a time.
 */
using System;

using Google.GData.Calendar;
using Google.GData.Extensions;

namespace PomeSche
{
    class EventDataSet
    {
        /// <summary>
        /// EventCount always equals Event.Length, because the array grows by exactly one slot for
        /// each accepted event.
        /// </summary>
        int EventCount = 0;
        EventData[] Event = new EventData[0];

        /// <summary>
        /// Distinct yyyyMMdd strings filled by MakeDateList, with DateCount as their number.
        /// </summary>
        int DateCount = 0;
        string[] DateValues = new string[0];

        LogFile Log;
        InitialData Config;

        //初期化
        public EventDataSet (LogFile LogFileClass)
        {
            Log = LogFileClass;
        }

        public EventDataSet(LogFile LogFileClass, InitialData InitialDataClass)
        {
            Log = LogFileClass;
            Config = InitialDataClass;
        }

        //指定Gカレンダーから取得したリストを追加
        public bool Add(EventFeed calFeed, string OwnerName)
        {
            try
            {
                int intAdd = 0;
                foreach (EventEntry ev in calFeed.Entries)
                {
                    // One entry can carry several time spans, and each span becomes its own event
                    // with the same ID.
                    foreach (When time in ev.Times)
                    {
                        string tID = "";
                        // Only the text before the first underscore is kept as the ID, so
                        // "abc_20100301" becomes "abc", and an ID without an underscore is used
                        // whole. Because several spans can then share an ID, the start time is
                        // part of the duplicate key below.
                        string[] arrSplit = ev.EventId.Split('_');
                        if (1 < arrSplit.Length)
                        {
                            tID = arrSplit[0];
                        }
                        else
                        {
                            tID = ev.EventId;
                        }

                        bool boolSameCheck = false;
                        foreach (EventData tEvent in Event)
                        {
                            if (tEvent.Id == tID && tEvent.From == time.StartTime)
                            {
                                boolSameCheck = true;
                                break;
                            }
                        }

                        // Entries whose status value ends in ".canceled", compared in lower case,
                        // are dropped, and so are the duplicates found above.
                        if (!ev.Status.Value.ToLower().EndsWith(".canceled") && !boolSameCheck)
                        {
                            // EventData is a struct, so the new slot already exists with default
                            // fields and can be filled in place; an all-day event leaves To at its
                            // default.
                            Array.Resize(ref Event, EventCount + 1);

                            if (time.AllDay)
                            {
                                Event[EventCount].From = time.StartTime;
                                Event[EventCount].AllDay = true; 
                            }
                            else
                            {
                                Event[EventCount].From = time.StartTime;
                                Event[EventCount].To = time.EndTime;
                                Event[EventCount].AllDay = false; 
                            }

                            // Only the first location is used. With Label null and ValueString
                            // "Room 1" the result is "Room 1"; with a label as well it is Rel,
                            // label and value joined by spaces.
                            if (0 < ev.Locations.Count)
                            {
                                Where aWhere = ev.Locations[0];
                                if (aWhere.Label != null)
                                {
                                    Event[EventCount].Where = aWhere.Rel + " " + aWhere.Label;
                                }
                                if (aWhere.ValueString != null)
                                {
                                    if (Event[EventCount].Where != null)
                                    {
                                        Event[EventCount].Where += " ";
                                    }
                                    Event[EventCount].Where += aWhere.ValueString;
                                }
                            }

                            Event[EventCount].Title = ev.Title.Text;
                            Event[EventCount].Id = tID;
                            Event[EventCount].Owner = OwnerName;

                            Log.Output(Event[EventCount].From.ToString("yyyy/MM/dd") + " : " + Event[EventCount].Title, LogFile.LEVEL_DEBUG);

                            intAdd++;
                            EventCount++;
                        }
                    }
                }
                // intAdd counts only this feed's additions, while EventCount keeps the running
                // total across feeds.
                Log.Output("| 取得イベント       : " + intAdd.ToString() + " 件");
            }
            catch(Exception ex)
            {
                // An exception stops this feed partway; events added before it stay, and the
                // method still returns true.
                Log.Output("EventDataSet :: Add " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
            }

            return true;
        }

        //保存するイベントデータをソート
        public bool Sort()
        {
            string[] arrWork = new string[Event.Length];
            string strDiv = "<>";
            try
            {
                for(int x=0;x<EventCount;x++)
                {
                    // The start time comes first, so string order is time order, as in
                    // "20100305093000<>abc"; the ID breaks ties between events that start in the
                    // same second.
                    arrWork[x] = Event[x].From.ToString("yyyyMMddHHmmss") + strDiv + Event[x].Id;
                }

                Array.Sort(arrWork);

                EventData[] arrSort = new EventData[EventCount];
                for (int x = 0; x < EventCount; x++)
                {
                    string[] arrSplit = arrWork[x].Split(new string[]{strDiv}, System.StringSplitOptions.None);
                    // Each key is split back into its time and ID, and the event is looked up in
                    // the old array; this relies on Add having kept ID plus start time unique.
                    arrSort[x] = GetAsIdAndDate(arrSplit[1], DateTime.ParseExact(arrSplit[0], "yyyyMMddHHmmss", null));
                }
                Event = arrSort;

                // The date list is built only after the reorder, because MakeDateList collapses
                // runs of equal adjacent dates.
                MakeDateList();
            }
            catch (Exception ex)
            {
                Log.Output("EventDataSet :: Sort " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                return false;
            }
            
            return true;
        }

        //配列から指定のデータを返す
        public EventData Get(int Index)
        {
            return Event[Index];
        }

        //配列からIDと開始日時に指定したデータを返す
        public EventData GetAsIdAndDate(string Id, DateTime From)
        {
            for (int x = 0; x < EventCount; x++)
            {
                if (Event[x].Id == Id && Event[x].From == From)
                {
                    return Event[x];
                }
            }

            // When nothing matches, the result is a default EventData with null strings and zeroed
            // times.
            return new EventData();
        }

        //配列から指定の日付のデータを返す
        public EventData[] GetAsDate(string TargetDate)
        {
            // The result grows by one slot per match; when nothing matches, an empty array is
            // returned rather than null.
            EventData[] tmpEvent = new EventData[0];
            int intEvent = 0;

            try
            {
                for (int x = 0; x < EventCount; x++)
                {
                    if (Event[x].From.ToString("yyyyMMdd") == TargetDate)
                    {
                        Array.Resize(ref tmpEvent, intEvent + 1);
                        tmpEvent[intEvent] = Event[x];
                        intEvent++;
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Output("EventDataSet :: GetAsData " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
            }

            if (0 < intEvent)
            {
                return tmpEvent;
            }
            
            return new EventData[0];
        }

        //イベントデータ件数を返す
        public int Length()
        {
            return EventCount;
        }

        //保存しているイベントデータから、日付の配列を作成
        public void MakeDateList()
        {
            string strPrevDate = "";
            try
            {
                for (int x = 0; x < EventCount; x++)
                {
                    // A date is appended only when it differs from the previous one, so sorted
                    // dates 0301, 0301, 0302 give two entries.
                    if (strPrevDate != Event[x].From.ToString("yyyyMMdd"))
                    {
                        Array.Resize(ref DateValues, DateCount + 1);
                        DateValues[DateCount] = Event[x].From.ToString("yyyyMMdd");
                        strPrevDate = DateValues[DateCount];
                        DateCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Output("EventDataSet :: MakeDataList " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
            }
        }
        public string[] GetDateList()
        {
            return DateValues;
        }
        public int GetDateCounts()
        {
            return DateCount;
        }
    }
}
