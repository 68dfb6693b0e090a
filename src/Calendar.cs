/*
 * Fetches events from Google Calendar for each enabled account and hands each returned feed to an
 * EventDataSet, which keeps the merged list. One query, built from the configured URI, date range
 * and result limit, is reused for every account; only the service and its credentials change per
 * account. GetItems needs the config from the two-argument constructor.
 */
using System;

using Google.GData.Calendar;

namespace PomeSche
{
    class Calendar
    {
        LogFile Log;
        InitialData Config;

        //初期化
        public Calendar(LogFile LogFileClass)
        {
            Log = LogFileClass;
        }

        public Calendar(LogFile LogFileClass, InitialData InitialDataClass)
        {
            Log = LogFileClass;
            Config = InitialDataClass;
        }

        //Gカレンダーからリストを取得
        public bool GetItems(EventDataSet Events)
        {
            try
            {
                EventQuery queryCal = new EventQuery();
                queryCal.Uri = new Uri(Config.URI);
                queryCal.StartTime = Config.GET_FROM;
                queryCal.EndTime = Config.GET_TO;
                queryCal.NumberToRetrieve = Config.RETRIEVE;

                Log.Output("| 取得対象期間(開始) : " + queryCal.StartTime.ToString("yyyy/MM/dd"));
                Log.Output("| 取得対象期間(終了) : " + queryCal.EndTime.ToString("yyyy/MM/dd"));
                Log.Output("| 取得件数の上限     : " + queryCal.NumberToRetrieve);

                foreach (AccountData tAccount in Config.Account)
                {
                    if (tAccount.Enable)
                    {
                        // Each account gets its own service, so the credentials set below apply
                        // only to this account's query.
                        CalendarService serviceCal = new CalendarService(Config.ApplicationName);

                        Log.Output("| アカウント         : " + tAccount.Name);

                        serviceCal.setUserCredentials(tAccount.Name, tAccount.Password);

                        if (!Events.Add(serviceCal.Query(queryCal), tAccount.Name))
                        {
                            Log.Output("Calendar :: GetItems カレンダー情報取得に失敗しました。", LogFile.LEVEL_ERROR);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed login or query, is logged by type name only,
                // and control still reaches return true.
                Log.Output("Calendar :: GetItems " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
            }

            return true;
        }
    }
}
