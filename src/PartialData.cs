/*
 * Reads and writes the event blocks kept in the daily Shift_JIS text files at
 * PC_ROOT\yyyyMM\yyyyMMdd.txt. A block is the lines between the configured BLOCK_START and
 * BLOCK_END markers. Everything outside the markers is the user's own text and is kept.
 * MakePartialFile writes a fresh block at the top of each day that has events, DeleteEventBlock
 * strips blocks out again, and GetEventBlock parses blocks back into EventData. The line layout
 * that MakePartialFile writes is the one GetEventBlock expects.
 */
using System;
using System.IO;
using System.Text;

namespace PomeSche
{
    class PartialData
    {
        string TEMPFILE = "";
        /// <summary>
        /// Prefixes for the location and ID lines that follow each event line inside a block. Both
        /// start with a tab, which sets them apart from an event line that starts with a time.
        /// </summary>
        string WhereHeader = "\tat";
        string IdHeader = "\tID";

        LogFile Log;
        InitialData Config;

        //初期化
        public PartialData(LogFile LogFileClass)
        {
            Log = LogFileClass;
        }

        public PartialData(LogFile LogFileClass, InitialData InitialDataClass)
        {
            Log = LogFileClass;
            Config = InitialDataClass;
            // Only this constructor sets the temp file name, because the name is built from
            // PC_ROOT and ApplicationName in the config.
            MakeTempFileName();
        }

        //Tempファイル名を作成
        private void MakeTempFileName()
        {
            if (Config != null)
            {
                TEMPFILE = Config.PC_ROOT + "\\" + Config.ApplicationName + ".tmp";
            }
        }

        //パーシャルファイルの作成
        public bool MakePartialFile(EventDataSet Events)
        {
            // Needs the config from the two-argument constructor and the date list that
            // Events.Sort builds.
            string strRootDir = Config.PC_ROOT;
            string strPrevRootDir = "";
            string FileNameTemp = "";

            string[] arrDateValues = Events.GetDateList();
            try
            {
                // Dates come sorted, so the month folder changes only when the yyyyMM prefix
                // changes; 20100331 followed by 20100401 switches from PC_ROOT\201003 to
                // PC_ROOT\201004, creating that folder if it is missing.
                for (int i = 0; i < Events.GetDateCounts(); i++)
                {
                    if (strPrevRootDir != strRootDir + "\\" + arrDateValues[i].Substring(0, 6))
                    {
                        strPrevRootDir = strRootDir + "\\" + arrDateValues[i].Substring(0, 6);
                        if (!Directory.Exists(strPrevRootDir))
                        {
                            try
                            {
                                Directory.CreateDirectory(strPrevRootDir);
                            }
                            catch (Exception ex)
                            {
                                Log.Output("PartialFile :: MakePartialFile " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                                Log.Output("TARGET : " + strPrevRootDir, LogFile.LEVEL_ERROR);
                                return false;
                            }
                        }
                    }

                    FileNameTemp = strPrevRootDir + "\\" + arrDateValues[i] + ".txt";
                    string strReadTemp = null;
                    if (File.Exists(FileNameTemp))
                    {
                        DateTime dtmTarget = DateTime.ParseExact(arrDateValues[i], "yyyyMMdd", null);

                        // Files inside GET_FROM..GET_TO were already stripped by the
                        // DeleteEventBlock pass in Main. A day outside that range still holds its
                        // old block, so the block is stripped here before the rewrite. If no user
                        // text is left, the file is deleted, and the existence check below then
                        // finds nothing to keep.
                        if (dtmTarget < Config.GET_FROM || Config.GET_TO < dtmTarget)
                        {
                            if (!DeleteEventBlock(FileNameTemp))
                            {
                                Log.Output("PartialFile :: MakePartialFile イベントデータ削除が失敗しました。", LogFile.LEVEL_ERROR);
                                Log.Output("DELETE : " + FileNameTemp, LogFile.LEVEL_ERROR);
                                return false;
                            }
                        }
                    }

                    if (File.Exists(FileNameTemp))
                    {
                        StreamReader sr = null;
                        try
                        {
                            // The whole remaining file, which is the user's text without any
                            // block, is kept in memory so it can be written back after the new
                            // block.
                            sr = new StreamReader(FileNameTemp, Encoding.GetEncoding("shift_jis"));
                            strReadTemp = sr.ReadToEnd();
                            sr.Close();
                        }
                        catch(Exception ex)
                        {
                            Log.Output("PartialFile :: MakePartialFile " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                            Log.Output("READ : " + FileNameTemp, LogFile.LEVEL_ERROR);
                            sr.Close();
                            return false;
                        }
                    }

                    // Overwrites the file with the new block first and the kept text after it, so
                    // on this path the event list sits at the top of the day's file.
                    StreamWriter sw = new StreamWriter(FileNameTemp, false, Encoding.GetEncoding("shift_jis"));
                    sw.WriteLine(Config.BLOCK_START);
                    foreach (EventData tmpEvent in Events.GetAsDate(arrDateValues[i]))
                    {
                        string strWrite = "";

                        // Each event is written as a time line such as "09:30-10:00\t*Meeting", or
                        // the all-day text, a tab and the title. An optional "\tat place" line
                        // follows, and a "\tID id" line closes the event.
                        if (tmpEvent.AllDay)
                        {
                            strWrite += Config.ALLDAY;
                        }
                        else
                        {
                            strWrite += tmpEvent.From.ToString("HH:mm");
                            strWrite += "-";
                            strWrite += tmpEvent.To.ToString("HH:mm");
                        }
                        strWrite += "\t";

                        string strOwner = "";
                        // The owner mark comes from the first account whose name matches, whether
                        // or not that account is enabled; when no account matches, no mark is
                        // added.
                        foreach (AccountData tAccount in Config.Account)
                        {
                            if (tmpEvent.Owner == tAccount.Name)
                            {
                                strOwner = tAccount.OwnerMark;
                                break;
                            }
                        }

                        // The mark is not doubled when the title already begins with it.
                        if (strOwner != "" && !tmpEvent.Title.StartsWith(strOwner))
                        {
                            strWrite += strOwner;
                        }

                        strWrite += tmpEvent.Title;

                        sw.WriteLine(strWrite);

                        if (tmpEvent.Where != null && tmpEvent.Where != "")
                        {
                            strWrite = WhereHeader + " " + tmpEvent.Where;
                            sw.WriteLine(strWrite);
                        }

                        // The ID line is written last, because GetEventBlock treats it as the end
                        // of one event.
                        strWrite = IdHeader + " " + tmpEvent.Id;
                        sw.WriteLine(strWrite);
                    }
                    sw.WriteLine(Config.BLOCK_END);

                    // A null here means the file did not exist before or was just deleted, so only
                    // the block is written.
                    if (strReadTemp != null)
                    {
                        sw.Write(strReadTemp);
                    }

                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as a write failure, stops the loop over the remaining
                // dates.
                Log.Output("PartialFile :: MakePartialFile " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                return false;
            }

            return true;
        }

        //テキストからイベントデータへ変換
        public EventData[] GetEventBlock(TextFileList[] TargetFiles)
        {
            EventData[] arrReturn = new EventData[0];
            int intReturn = 0;

            // Each file is parsed on its own, and its Timing supplies the day that the times in
            // its block are attached to.
            foreach (TextFileList targetFile in TargetFiles)
            {
                string tmp = "";
                bool Enable = false;

                try
                {
                    EventData work = InitializeEventData();

                    StreamReader sr = new StreamReader(targetFile.FullName, Encoding.GetEncoding("shift_jis"));

                    while ((tmp = sr.ReadLine()) != null)
                    {
                        // Lines outside the markers are skipped. The marker checks come first, so
                        // the marker lines themselves are never parsed as data.
                        if (!Enable && tmp == Config.BLOCK_START)
                        {
                            Enable = true;
                        }
                        else if (Enable && tmp == Config.BLOCK_END)
                        {
                            Enable = false;
                        }
                        else if (Enable)
                        {
                            if (tmp.StartsWith(IdHeader))
                            {
                                work.Id = tmp.Replace(IdHeader, "").Trim();
                                // The ID line closes an event. The event is kept only when a time
                                // line has moved Title, Owner, From and To away from their
                                // InitializeEventData sentinels; otherwise the ID stays on the
                                // same record and the next lines keep filling it.
                                if (work.Title != "" && work.Owner != "" 
                                    && work.From != DateTime.MinValue && work.To != DateTime.MaxValue)
                                {
                                    Array.Resize(ref arrReturn, intReturn + 1);
                                    arrReturn[intReturn] = work;
                                    intReturn++;
                                    work = InitializeEventData();
                                }
                            }
                            else if(tmp.StartsWith(WhereHeader))
                            {
                                work.Where = tmp.Replace(WhereHeader, "").Trim();
                            }
                            else
                            {
                                // An event line is split on tabs, with field 0 holding the time
                                // text and field 1 the title with any owner mark. A line without a
                                // tab has no field 1, which throws into the catch below.
                                string[] arrSplit = tmp.Split('\t');

                                if (arrSplit[0] == Config.ALLDAY)
                                {
                                    work.From = targetFile.Timing;
                                    work.To = targetFile.Timing;
                                    work.AllDay = true;
                                }
                                else
                                {
                                    string[] arrTime = arrSplit[0].Split('-');
                                    string dtmWork = "";

                                    // Timing 2010/03/05 with "09:30-10:00" gives From 2010/03/05
                                    // 09:30 and To 2010/03/05 10:00.
                                    dtmWork = targetFile.Timing.ToString("yyyy/MM/dd") + " " + arrTime[0];
                                    work.From = DateTime.ParseExact(dtmWork, "yyyy/MM/dd HH:mm", null);
                                    dtmWork = targetFile.Timing.ToString("yyyy/MM/dd") + " " + arrTime[1];
                                    work.To = DateTime.ParseExact(dtmWork, "yyyy/MM/dd HH:mm", null);
                                    work.AllDay = false;
                                }

                                // The owner is the first enabled account with a non-empty mark
                                // that field 1 starts with, and BLANK_ACCOUNT when there is none.
                                // The mark stays in Title.
                                foreach(AccountData tAccount in Config.Account)
                                {
                                    if (tAccount.Enable 
                                        && tAccount.OwnerMark != "" && arrSplit[1].StartsWith(tAccount.OwnerMark))
                                    {
                                        work.Owner = tAccount.Name;
                                        break;
                                    }
                                }

                                if (work.Owner == "")
                                {
                                    work.Owner = Config.BLANK_ACCOUNT;
                                }

                                work.Title = arrSplit[1].Trim();
                            }
                        }
                    }

                    sr.Close();
                }
                catch (Exception ex)
                {
                    // A failure is logged with the file name and rethrown, so the files after it
                    // are not read.
                    Log.Output("PartialFile :: GetEventBlock " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                    Log.Output("READ : " + targetFile.FullName, LogFile.LEVEL_ERROR);
                    throw ex;
                }
            }

            return arrReturn;
        }

        //イベントの削除
        public bool DeleteEventBlock(TextFileList[] TargetFiles)
        {
            // A failure on one file is logged and the loop moves on to the next file; the method
            // returns true in every case.
            foreach (TextFileList targetFile in TargetFiles)
            {
                if (!DeleteEventBlock(targetFile.FullName))
                {
                    Log.Output("PartialFile :: DeleteEventBlock 処理が失敗しました。", LogFile.LEVEL_ERROR);
                    Log.Output("FILE : " + targetFile.FullName, LogFile.LEVEL_ERROR);
                }
            }

            return true;
        }
        public bool DeleteEventBlock(string TargetFile)
        {
            System.Collections.ArrayList arrFile = new System.Collections.ArrayList();
            string tmp = "";
            bool Enable = false;

            try
            {
                StreamReader sr = new StreamReader(TargetFile, Encoding.GetEncoding("shift_jis"));

                // Keeps only the lines outside the markers and drops the markers too. "memo",
                // START, "09:30-10:00\tX", "\tID a", END leaves just "memo".
                while ((tmp = sr.ReadLine()) != null)
                {
                    if (!Enable && tmp == Config.BLOCK_START)
                    {
                        Enable = true;
                    }
                    else if (Enable && tmp == Config.BLOCK_END)
                    {
                        Enable = false;
                    }
                    else if (!Enable)
                    {
                        arrFile.Add(tmp);
                    }
                }
                sr.Close();
            }
            catch (Exception ex)
            {
                Log.Output("PartialFile :: DeleteEventBlock " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                Log.Output("READ : " + TargetFile, LogFile.LEVEL_ERROR);
                return false;
            }

            // Blank lines outside a block count as text. A file holding only a block is deleted,
            // while a file with a blank line after the block is rewritten.
            if(0 < arrFile.Count)
            {
                //ただのテキストであれば書き込み
                try
                {
                    string tmpString = "";
                    StreamWriter sw = new StreamWriter(TargetFile, false, Encoding.GetEncoding("shift_jis"));

                    for (int x = 0; x < arrFile.Count; x++)
                    {
                        tmpString = arrFile[x] as string;
                        sw.WriteLine(tmpString);
                    }

                    sw.Close();
                }
                catch (Exception ex)
                {
                    Log.Output("PartialFile :: DeleteEventBlock " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                    Log.Output("WRITE : " + TargetFile, LogFile.LEVEL_ERROR);
                    return false;
                }
            }
            else
            {
                //テキストに何も無い時は削除
                try
                {
                    File.Delete(TargetFile);
                }
                catch(Exception ex)
                {
                    Log.Output("PartialFile :: DeleteEventBlock " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                    Log.Output("DELETE : " + TargetFile, LogFile.LEVEL_ERROR);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// MinValue and MaxValue act as unset markers for From and To, and GetEventBlock checks
        /// them before keeping an event. The struct can be declared without new because every field
        /// is assigned before it is returned.
        /// </summary>
        private EventData InitializeEventData()
        {
            EventData x;
            x.Id = "";
            x.Title = "";
            x.From = DateTime.MinValue;
            x.To = DateTime.MaxValue;
            x.AllDay = false;
            x.Where = "";
            x.Owner = "";

            return x;
        }
    }
}
