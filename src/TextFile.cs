/*
 * Lists, filters, compares and copies dated daily text files kept in yyyyMM month folders, and can
 * wipe and recreate a folder tree. GetList walks one level of month folders under a root. It keeps
 * files named yyyyMMdd.txt whose name begins with the folder name, optionally limited to the
 * transfer or fetch date range from the config, and returns them sorted by path. CopyNewFile
 * copies such a list into another root under the same month folder and skips targets that are not
 * older than the source. The range modes need the config from the two-argument constructor.
 */
using System;
using System.IO;

namespace PomeSche
{
    class TextFile
    {
        /// <summary>
        /// Range modes for GetList: no filter, TRANSFER_FROM..TRANSFER_TO, or GET_FROM..GET_TO.
        /// </summary>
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
            // Returns -1 when either file is missing, 0 when the write times are less than three
            // seconds apart, 1 when Target1 is newer and 2 when Target2 is newer.
            int intReturn = -1;

            //どちらかのファイルが対象外である時は "-1" を返す
            if (!File.Exists(Target1) || !File.Exists(Target2))
            {
                return intReturn;
            }

            DateTime dtmTarget1 = File.GetLastWriteTime(Target1);
            DateTime dtmTarget2 = File.GetLastWriteTime(Target2);
            // Duration makes every component non-negative, so the sum below is zero only when
            // days, hours and minutes are all zero. A gap of 2.9 seconds has Seconds 2 and counts
            // as equal; a gap of 3 seconds does not.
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
            // A limit of 0 means no cap.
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
                // The target keeps the source's month folder and file name, giving for example
                // POMERA_ROOT\201003\20100305.txt.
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
                // An existing target is overwritten only when the source is newer by three seconds
                // or more; targets that are equal or newer are left alone.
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

                    // Returned entries are struct copies of the source entries with FullName
                    // pointing at the copy, so the caller's array keeps the source paths.
                    Array.Resize(ref arrReturn, intCount + 1);
                    arrReturn[intCount] = fileCopyFrom;
                    arrReturn[intCount].FullName = tPathFileName;
                    intCount++;

                    // Only actual copies count toward MaxCopyCount, so skipped files do not use up
                    // the limit. At the limit the loop stops, and later files are neither checked
                    // nor copied.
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
            // With boolCheck off there is no month filter. It is off in NOCHECK mode, and also
            // when the chosen range runs from MinValue to MaxValue, unbounded at both ends.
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
                        // The bounds become yyyyMM numbers to compare with folder names;
                        // 2010-03-15 to 2010-05-02 gives 201003..201005, so folder 201004 is
                        // searched and 201006 is not.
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
                            // A folder name that is not a number leaves intMonth at 0. Every
                            // DateTime formats to at least 101, so 0 is below any from-month and
                            // such folders are skipped when filtering.
                            int.TryParse(Path.GetFileName(chkSubDir), out intMonth);
                        }

                        if (!boolCheck || (boolCheck && intMonthFrom <= intMonth && intMonth <= intMonthTo))
                        {
                            // Only direct subfolders are searched, so files lying directly in
                            // TargetPath are not listed.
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
                // Errors are logged and rethrown to the caller.
                throw ex;
            }

            return SortList(arrReturn);
        }
        public TextFileList[] GetList(string TargetPath, string RootPath, int CheckMode)
        {
            TextFileList[] arrReturn = new TextFileList[0];

            // A missing folder yields an empty array.
            if(Directory.Exists(TargetPath))
            {
                int intCount = 0;
                foreach (string chkFile in Directory.GetFiles(TargetPath))
                {
                    bool boolCheck = true;

                    // A file passes only with a .txt extension in any case, an eight-character
                    // name, a name beginning with its folder's name and a name that parses as
                    // yyyyMMdd. So 201003\20100305.txt passes, but 201003\20100405.txt does not.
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

                    // For a folder path this yields its last segment, such as "201003".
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

                    // A file that failed above still has MinValue here, but boolCheck stays false
                    // either way. With no range configured, the comparison against MinValue and
                    // MaxValue passes every date.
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

            // Entries come in the order Directory.GetFiles returns them; the two-argument GetList
            // sorts the combined list.
            return arrReturn;
        }

        //TextFileListをソート
        public TextFileList[] SortList(TextFileList[] TargetList)
        {
            // Orders entries by FullName as strings, which is date order for the
            // yyyyMM\yyyyMMdd.txt layout under one root. Each sorted name is matched back to its
            // entry by a linear search, and an empty list is returned as it is.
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
            // Deleting a folder that does not exist counts as success, so a missing path is simply
            // created.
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
                    // Read-only flags are cleared first, because a recursive delete fails on
                    // read-only files.
                    if ((tFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        tFile.Attributes = FileAttributes.Normal;
                    }
                }

                foreach (DirectoryInfo di in TargetPath.GetDirectories())
                {
                    // Subfolders are cleared and deleted first. Their result is not checked, so
                    // anything left behind makes the Delete below throw, which is logged and
                    // returns false.
                    DeleteDirectory(di);
                }

                if ((TargetPath.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // Setting the attributes to Directory alone removes the read-only flag from
                    // the folder itself.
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
            // An existing folder counts as success, and CreateDirectory also creates any missing
            // parent folders.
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
