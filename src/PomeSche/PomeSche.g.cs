using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

using Google.GData.Client;
using Google.GData.Calendar;
using Google.GData.Extensions;

namespace PomeSche
{
    class Program
    {
        static int Main(string[] args)
        {
            const int ERR_NONE = 0;
            const int ERR_EXIT = -1;

            int intReturn = ERR_NONE;
            string pTask = "";

            LogFile pLog = new LogFile();

            pTask = "設定情報の採取(+ログファイルのオープン)";
            pLog.Output("開始：" + pTask);

            InitialData pInitial = new InitialData(pLog);

            if (!pInitial.Enable)
            {
                pLog.Output(pTask + "に失敗しました。", LogFile.LEVEL_ERROR);
                pLog.Close();
                return  ERR_EXIT;
            }

            pTask = "ファイル同期(POMERA_ROOT→PC_ROOT)";
            pLog.Output("開始：" + pTask);

            TextFile pText = new TextFile(pLog, pInitial);

            TextFileList[] arrLocalFile1 = pText.GetList(pInitial.POMERA_ROOT);

            try
            {
                pText.CopyNewFile(arrLocalFile1, pInitial.PC_ROOT);
            }
            catch (Exception ex)
            {
                pLog.Output("Program >> CopyNewFile " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                pLog.Output(pTask + "に失敗しました。", LogFile.LEVEL_ERROR);
                pLog.Close();
                return  ERR_EXIT;
            }

            pTask = "テキストファイルからのイベントデータ削除";
            pLog.Output("開始：" + pTask);

            PartialData pPartial = new PartialData(pLog, pInitial);

            TextFileList[] arrLocalFile2 = pText.GetList(pInitial.PC_ROOT, TextFile.CHECK_MODE_GET);
            if (!pPartial.DeleteEventBlock(arrLocalFile2))
            {
                pLog.Output(pTask + "に失敗しました。", LogFile.LEVEL_ERROR);
                pLog.Close();
                return  ERR_EXIT;
            }

            pTask = "Googleカレンダーからのデータ取得";
            pLog.Output("開始：" + pTask);

            Calendar pCalendar = new Calendar(pLog, pInitial);
            EventDataSet eventAll = new EventDataSet(pLog, pInitial);
            if (!pCalendar.GetItems(eventAll))
            {
                pLog.Output(pTask + "に失敗しました。", LogFile.LEVEL_ERROR);
                pLog.Close();
                return  ERR_EXIT;
            }

            pTask = "カレンダー情報のソート";
            pLog.Output("開始：" + pTask);

            if(!eventAll.Sort())
            {
                pLog.Output(pTask + "に失敗しました。", LogFile.LEVEL_ERROR);
                pLog.Close();
                return  ERR_EXIT;
            }

            pTask = "カレンダー情報のテキスト出力";
            pLog.Output("開始：" + pTask);

            if (!pPartial.MakePartialFile(eventAll))
            {
                pLog.Output(pTask + "に失敗しました。", LogFile.LEVEL_ERROR);
                pLog.Close();
                return ERR_EXIT;
            }

            pTask = "POMERA_ROOTの再作成";
            pLog.Output("開始：" + pTask);

            if(!pText.RefreshDirectory(pInitial.POMERA_ROOT))
            {
                pLog.Output(pTask + "に失敗しました。", LogFile.LEVEL_ERROR);
                pLog.Close();
                return ERR_EXIT;
            }

            pTask = "ファイル同期(PC_ROOT→POMERA_ROOT)";
            pLog.Output("開始：" + pTask);

            pLog.Output("| 転送対象期間(開始) : " + pInitial.TRANSFER_FROM.ToString("yyyy/MM/dd"));
            pLog.Output("| 転送対象期間(終了) : " + pInitial.TRANSFER_TO.ToString("yyyy/MM/dd"));

            TextFileList[] arrLocalFile3 = pText.GetList(pInitial.PC_ROOT, TextFile.CHECK_MODE_TRANSFER);

            try
            {
                pText.CopyNewFile(arrLocalFile3, pInitial.POMERA_ROOT, pInitial.MAX_FILES);
            }
            catch (Exception ex)
            {
                pLog.Output("Program >> CopyNewFile " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                pLog.Output(pTask + "に失敗しました。", LogFile.LEVEL_ERROR);
                pLog.Close();
                return  ERR_EXIT;
            }

            pLog.Output("終了");
            pLog.Close();

            return intReturn;
        }
    }
}
namespace PomeSche
{
    class TextFile
    {
        public static int CHECK_MODE_NOCHECK = 0;
        public static int CHECK_MODE_TRANSFER = 1;
        public static int CHECK_MODE_GET = 2;

        LogFile Log;
        InitialData Config;

        //初期化
        public TextFile (LogFile LogFileClass)
        {
            Log = LogFileClass;
        }

        public TextFile (LogFile LogFileClass, InitialData InitialDataClass)
        {
            Log = LogFileClass;
            Config = InitialDataClass;
        }

        //カレントフォルダ内，テキストファイルのタイムスタンプ比較
        public int CheckTimeStamp(string Target1, string Target2)
        {
            int intReturn = -1;

            //どちらかのファイルが対象外である時は "-1" を返す
            if (!File.Exists(Target1) || !File.Exists(Target2))
            {
                return intReturn;
            }

            DateTime dtmTarget1 = File.GetLastWriteTime(Target1);
            DateTime dtmTarget2 = File.GetLastWriteTime(Target2);
            TimeSpan spnAbs = (dtmTarget1 - dtmTarget2).Duration();

            //タイムスタンプが"2秒差"以内であれば、同じとみなす
            if (spnAbs.Days + spnAbs.Hours + spnAbs.Minutes == 0 && spnAbs.Seconds <= 2)
            {
                intReturn = 0;
            }
            else if (dtmTarget1 > dtmTarget2)
            {
                intReturn = 1;
            }
            else
            {
                intReturn = 2;
            }

            return intReturn;
        }

        //TextFileListのリストファイルに従い、コピー元からコピー先にファイルを上書きコピー
        public TextFileList[] CopyNewFile(TextFileList[] CopyFrom, string TargetPath)
        {
            return CopyNewFile(CopyFrom, TargetPath, 0);
        }
        public TextFileList[] CopyNewFile(TextFileList[] CopyFrom, string TargetPath, int MaxCopyCount)
        {
            if (CopyFrom.Length == 0)
            {
                return new TextFileList[0];
            }

            TextFileList[] arrReturn = new TextFileList[0];
            int intCount = 0;
            int intCopyCount = 0;

            foreach (TextFileList fileCopyFrom in CopyFrom)
            {
                string tPath = TargetPath + "\\" + fileCopyFrom.CurrentDir;

                if (!Directory.Exists(tPath))
                {
                    try
                    {
                        Directory.CreateDirectory(tPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Output("TextFile :: CopyNewFile " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                        Log.Output("TARGET " + tPath, LogFile.LEVEL_ERROR);
                        throw ex;
                    }
                }

                string tPathFileName = tPath + "\\" + fileCopyFrom.FileName;

                bool boolCopyCheck = false;
                if (!File.Exists(tPathFileName))
                {
                    boolCopyCheck = true;
                }
                else if (CheckTimeStamp(fileCopyFrom.FullName, tPathFileName) == 1)
                {
                    boolCopyCheck = true;
                }

                if (boolCopyCheck)
                {
                    try
                    {
                        File.Copy(fileCopyFrom.FullName, tPathFileName, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Output("TextFile :: CopyNewFile " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                        Log.Output("FROM " + fileCopyFrom.FullName, LogFile.LEVEL_ERROR);
                        Log.Output("TO   " + tPathFileName, LogFile.LEVEL_ERROR);
                        throw ex;
                    }

                    Log.Output(fileCopyFrom.FullName + " -> " + tPathFileName, LogFile.LEVEL_DEBUG);
                    intCopyCount++;

                    Array.Resize(ref arrReturn, intCount + 1);
                    arrReturn[intCount] = fileCopyFrom;
                    arrReturn[intCount].FullName = tPathFileName;
                    intCount++;

                    if (0 < MaxCopyCount)
                    {
                        if (MaxCopyCount <= intCopyCount)
                        {
                            break;
                        }
                    }
                }
            }

            Log.Output("| コピーしたファイル数 : " + intCopyCount.ToString());

            return arrReturn;
        }

        //指定フォルダ以下にある，指定形式のテキストファイルの情報をリスト化
        public TextFileList[] GetList(string TargetPath)
        {
            try
            {
                return GetList(TargetPath, CHECK_MODE_NOCHECK);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public TextFileList[] GetList(string TargetPath, int CheckMode)
        {
            bool boolCheck = true;
            if (CheckMode == CHECK_MODE_NOCHECK)
            {
                boolCheck = false;
            }
            else if (CheckMode == CHECK_MODE_TRANSFER)
            {
                if ((Config.TRANSFER_FROM == DateTime.MinValue) && (Config.TRANSFER_TO == DateTime.MaxValue))
                {
                    boolCheck = false;
                }
            }
            else if (CheckMode == CHECK_MODE_GET)
            {
                if ((Config.GET_FROM == DateTime.MinValue) && (Config.GET_TO == DateTime.MaxValue))
                {
                    boolCheck = false;
                }
            }

            TextFileList[] arrReturn = new TextFileList[0];
            try
            {
                if (Directory.Exists(TargetPath))
                {
                    int intMonthFrom = 0;
                    int intMonthTo = 0;
                    if (CheckMode == CHECK_MODE_TRANSFER)
                    {
                        intMonthFrom = int.Parse(Config.TRANSFER_FROM.ToString("yyyyMM"));
                        intMonthTo = int.Parse(Config.TRANSFER_TO.ToString("yyyyMM"));
                    }
                    else if (CheckMode == CHECK_MODE_GET)
                    {
                        intMonthFrom = int.Parse(Config.GET_FROM.ToString("yyyyMM"));
                        intMonthTo = int.Parse(Config.GET_TO.ToString("yyyyMM"));
                    }

                    int intCount = 0;
                    foreach (string chkSubDir in Directory.GetDirectories(TargetPath))
                    {
                        int intMonth = 0;
                        if (boolCheck)
                        {
                            int.TryParse(Path.GetFileName(chkSubDir), out intMonth);
                        }

                        if (!boolCheck || (boolCheck && intMonthFrom <= intMonth && intMonth <= intMonthTo))
                        {
                            foreach (TextFileList tFile in GetList(chkSubDir, TargetPath, CheckMode))
                            {
                                Array.Resize(ref arrReturn, intCount + 1);
                                arrReturn[intCount] = tFile;
                                intCount++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Output("TextFile :: GetList " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                throw ex;
            }

            return SortList(arrReturn);
        }
        public TextFileList[] GetList(string TargetPath, string RootPath, int CheckMode)
        {
            TextFileList[] arrReturn = new TextFileList[0];

            if(Directory.Exists(TargetPath))
            {
                int intCount = 0;
                foreach (string chkFile in Directory.GetFiles(TargetPath))
                {
                    bool boolCheck = true;

                    string tExt = Path.GetExtension(chkFile);
                    if (boolCheck && tExt.ToLower() != ".txt")
                    {
                        boolCheck = false;
                    }

                    string tName = Path.GetFileNameWithoutExtension(chkFile);
                    if (boolCheck && tName.Length != 8)
                    {
                        boolCheck = false;
                    }

                    string tCurrentDir = Path.GetFileNameWithoutExtension(TargetPath);
                    if (boolCheck && !tName.StartsWith(tCurrentDir))
                    {
                        boolCheck = false;
                    }

                    DateTime tDateTime = DateTime.MinValue;
                    if (boolCheck)
                    {
                        try
                        {
                            tDateTime = DateTime.ParseExact(tName, "yyyyMMdd", null);
                        }
                        catch (FormatException)
                        {
                            boolCheck = false;
                        }
                    }

                    if (CheckMode == CHECK_MODE_TRANSFER)
                    {
                        if (tDateTime < Config.TRANSFER_FROM || Config.TRANSFER_TO < tDateTime)
                        {
                            boolCheck = false;
                        }
                    }
                    else if (CheckMode == CHECK_MODE_GET)
                    {
                        if (tDateTime < Config.GET_FROM || Config.GET_TO < tDateTime)
                        {
                            boolCheck = false;
                        }
                    }

                    if (boolCheck)
                    {
                        Array.Resize(ref arrReturn, intCount + 1);
                        arrReturn[intCount].FullName = chkFile;
                        arrReturn[intCount].CurrentDir = tCurrentDir;
                        arrReturn[intCount].FileName = tName + tExt;
                        arrReturn[intCount].Timing = tDateTime;
                        arrReturn[intCount].Enable = false;
                        intCount++;
                    }
                }
            }

            return arrReturn;
        }

        //TextFileListをソート
        public TextFileList[] SortList(TextFileList[] TargetList)
        {
            if (TargetList.Length == 0)
            {
                return TargetList;
            }

            string[] arrTemp = new string[TargetList.Length];

            int intCount = 0;
            foreach (TextFileList tFile in TargetList)
            {
                arrTemp[intCount] = tFile.FullName;
                intCount++;
            }
            Array.Sort<string>(arrTemp);

            TextFileList[] arrReturn = new TextFileList[TargetList.Length];
            intCount = 0;
            foreach (string tmp in arrTemp)
            {
                foreach (TextFileList tFile in TargetList)
                {
                    if (tFile.FullName == tmp)
                    {
                        arrReturn[intCount] = tFile;
                        intCount++;
                        break;
                    }
                }
            }
            
            return arrReturn;
        }

        //ディレクトリを再作成
        public bool RefreshDirectory(string TargetPath)
        {
            if (!DeleteDirectory(TargetPath))
            {
                Log.Output("TextFile :: RefreshDirectory ディレクトリ削除に失敗しました", LogFile.LEVEL_ERROR);
                Log.Output("TARGET " + TargetPath, LogFile.LEVEL_ERROR);
                return false;
            }
            if (!MakeDirectory(TargetPath))
            {
                Log.Output("TextFile :: RefreshDirectory ディレクトリ作成に失敗しました", LogFile.LEVEL_ERROR);
                Log.Output("TARGET " + TargetPath, LogFile.LEVEL_ERROR);
                return false;
            }

            return true;
        }

        //ディレクトリの削除
        public bool DeleteDirectory(string TargetPath)
        {
            if (Directory.Exists(TargetPath))
            {
                if (!DeleteDirectory(new DirectoryInfo(TargetPath)))
                {
                    return false;
                }
            }

            return true;
        }
        public bool DeleteDirectory(DirectoryInfo TargetPath)
        {
            try
            {
                foreach (FileInfo tFile in TargetPath.GetFiles())
                {
                    if ((tFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        tFile.Attributes = FileAttributes.Normal;
                    }
                }

                foreach (DirectoryInfo di in TargetPath.GetDirectories())
                {
                    DeleteDirectory(di);
                }

                if ((TargetPath.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    TargetPath.Attributes = FileAttributes.Directory;
                }

                TargetPath.Delete(true);
            }
            catch (Exception ex)
            {
                Log.Output("TextFile :: DeleteDirectory " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                Log.Output("TARGET " + TargetPath.ToString(), LogFile.LEVEL_ERROR);
                return false;
            }

            return true;
        }

        //ディレクトリの作成
        public bool MakeDirectory(string TargetPath)
        {
            if (!Directory.Exists(TargetPath))
            {
                try
                {
                    Directory.CreateDirectory(TargetPath);
                }
                catch (Exception ex)
                {
                    Log.Output("TextFile :: MakeDirectory " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
                    Log.Output("TARGET " + TargetPath, LogFile.LEVEL_ERROR);
                    return false;
                }
            }

            return true;
        }
    }
}
namespace PomeSche
{
    class EventDataSet
    {
        int EventCount = 0;
        EventData[] Event = new EventData[0];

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
                    foreach (When time in ev.Times)
                    {
                        string tID = "";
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

                        if (!ev.Status.Value.ToLower().EndsWith(".canceled") && !boolSameCheck)
                        {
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
                Log.Output("| 取得イベント       : " + intAdd.ToString() + " 件");
            }
            catch(Exception ex)
            {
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
                    arrWork[x] = Event[x].From.ToString("yyyyMMddHHmmss") + strDiv + Event[x].Id;
                }

                Array.Sort(arrWork);

                EventData[] arrSort = new EventData[EventCount];
                for (int x = 0; x < EventCount; x++)
                {
                    string[] arrSplit = arrWork[x].Split(new string[]{strDiv}, System.StringSplitOptions.None);
                    arrSort[x] = GetAsIdAndDate(arrSplit[1], DateTime.ParseExact(arrSplit[0], "yyyyMMddHHmmss", null));
                }
                Event = arrSort;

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

            EventData eNull = new EventData();
            return eNull;
        }

        //配列から指定の日付のデータを返す
        public EventData[] GetAsDate(string TargetDate)
        {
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
                EventQuery queeryCal = new EventQuery();
                queeryCal.Uri = new Uri(Config.URI);
                queeryCal.StartTime = Config.GET_FROM;
                queeryCal.EndTime = Config.GET_TO;
                queeryCal.NumberToRetrieve = Config.RETRIEVE;

                Log.Output("| 取得対象期間(開始) : " + queeryCal.StartTime.ToString("yyyy/MM/dd"));
                Log.Output("| 取得対象期間(終了) : " + queeryCal.EndTime.ToString("yyyy/MM/dd"));
                Log.Output("| 取得件数の上限     : " + queeryCal.NumberToRetrieve);

                foreach (AccountData tAccount in Config.Account)
                {
                    if (tAccount.Enable)
                    {
                        CalendarService calCal = new CalendarService(Config.ApplicationName);

                        Log.Output("| アカウント         : " + tAccount.Name);

                        calCal.setUserCredentials(tAccount.Name, tAccount.Password);

                        if (!Events.Add(calCal.Query(queeryCal), tAccount.Name))
                        {
                            Log.Output("Calendar :: GetItems カレンダー情報取得に失敗しました。", LogFile.LEVEL_ERROR);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Output("Calendar :: GetItems " + ex.GetType().FullName, LogFile.LEVEL_ERROR);
            }

            return true;
        }
    }
}
namespace PomeSche
{
    class PartialData
    {
        string TEMPFILE = "";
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
            string strRootDir = Config.PC_ROOT;
            string strPrevRootDir = "";
            string FileNameTemp = "";

            string[] arrDateValues = Events.GetDateList();
            try
            {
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

                        if (DateTime.ParseExact(arrDateValues[i], "yyyyMMdd", null) < Config.GET_FROM
                            || Config.GET_TO < DateTime.ParseExact(arrDateValues[i], "yyyyMMdd", null))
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

                    StreamWriter sw = new StreamWriter(FileNameTemp, false, Encoding.GetEncoding("shift_jis"));
                    sw.WriteLine(Config.BLOCK_START);
                    foreach (EventData tmpEvent in Events.GetAsDate(arrDateValues[i]))
                    {
                        string strWrite = "";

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
                        foreach (AccountData tAccount in Config.Account)
                        {
                            if (tmpEvent.Owner == tAccount.Name)
                            {
                                strOwner = tAccount.OwnerMark;
                                break;
                            }
                        }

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

                        strWrite = IdHeader + " " + tmpEvent.Id;
                        sw.WriteLine(strWrite);
                    }
                    sw.WriteLine(Config.BLOCK_END);

                    if (strReadTemp != null)
                    {
                        sw.Write(strReadTemp);
                    }

                    sw.Close();
                }
            }
            catch (Exception ex)
            {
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

            foreach (TextFileList targetFile in TargetFiles)
            {
                System.Collections.ArrayList arrFile = new System.Collections.ArrayList();
                string tmp = "";
                bool Enable = false;

                try
                {
                    EventData work = InitializeEventData();

                    StreamReader sr = new StreamReader(targetFile.FullName, Encoding.GetEncoding("shift_jis"));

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
                        else if (Enable)
                        {
                            if (tmp.StartsWith(IdHeader))
                            {
                                work.Id = tmp.Replace(IdHeader, "").Trim();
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

                                    dtmWork = targetFile.Timing.ToString("yyyy/MM/dd") + " " + arrTime[0];
                                    work.From = DateTime.ParseExact(dtmWork, "yyyy/MM/dd HH:mm", null);
                                    dtmWork = targetFile.Timing.ToString("yyyy/MM/dd") + " " + arrTime[1];
                                    work.To = DateTime.ParseExact(dtmWork, "yyyy/MM/dd HH:mm", null);
                                    work.AllDay = false;
                                }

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
                EventData work = InitializeEventData();
                StreamReader sr = new StreamReader(TargetFile, Encoding.GetEncoding("shift_jis"));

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
