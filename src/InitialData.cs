/*
 * Reads a settings XML file named after the product in the current directory, streaming through it
 * with an XmlReader and using section flags to route each child element's text into readonly
 * fields. After reading, it opens the supplied LogFile at the configured or default path and
 * level. It then checks the required values, the two root directories, the date ranges and the
 * account owner marks, and fills in default block and all-day texts. Enable records whether
 * construction reached its end without a failing check. Dates accept a yyyy/MM/dd form or a day
 * count relative to the construction time.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace PomeSche
{
    /// <summary>
    /// One account entry from an account element; Enable becomes true at the closing account tag
    /// only when both the name and password texts were non-empty.
    /// </summary>
    struct AccountData
    {
        public  string  Name;
        public  string  Password;
        public  string  OwnerMark;
        public  bool    Enable;
    }

    /// <summary>
    /// Loads and checks all settings once, in its constructor; each readonly field keeps either the
    /// parsed value or its initializer default.
    /// </summary>
    class InitialData
    {
        // 初期設定データの取得に成功したかどうか
        public readonly bool Enable;

        // 本アプリケーションの名前を格納する
        public readonly string ApplicationName = Application.ProductName;

        // 本アプリケーションのバージョンを格納する
        public readonly string Version = Application.ProductVersion;

        // Google Calendar APIのURIを格納する
        public readonly string URI = "";

        // Pomeraのファイルシステムのルートディレクトリを格納する
        public readonly string POMERA_ROOT = "";

        // 本アプリケーションが直接参照を行うルートディレクトリ
        public readonly string PC_ROOT = "";

        // ログファイルの格納先を格納する
        public readonly string LOGFILE = "";

        // ログファイルに出力する情報の詳細度を格納する
        public readonly int LOGLEVEL = LogFile.LEVEL_INFO;

        /// <summary>
        /// Fallback for MAX_FILES when max_files is absent, empty or not an integer.
        /// </summary>
        private static int MAX_FILES_DEFAULT = 1000;

        // 1ディレクトリ内で管理するファイル数の上限を格納する
        public readonly int MAX_FILES = MAX_FILES_DEFAULT;

        // 転送対象ファイルの期間
        public readonly DateTime TRANSFER_FROM = DateTime.MinValue;
        /// <summary>
        /// MinValue and MaxValue leave the transfer range unbounded on any side whose setting is
        /// absent.
        /// </summary>
        public readonly DateTime TRANSFER_TO = DateTime.MaxValue;

        // イベントデータの取得対象期間
        public readonly DateTime GET_FROM = DateTime.MinValue;
        /// <summary>
        /// Same open-ended defaults for the event retrieval range.
        /// </summary>
        public readonly DateTime GET_TO = DateTime.MaxValue;

        /// <summary>
        /// Fallback for RETRIEVE when retrieve is absent, empty or not an integer.
        /// </summary>
        private static int RETRIEVE_DEFAULT = 1000;

        // 1回で取得するイベント数
        public readonly int RETRIEVE = RETRIEVE_DEFAULT;

        // 認証情報
        public readonly AccountData[] Account = new AccountData[0];

        /// <summary>
        /// Name of the one enabled account whose owner mark is empty; stays empty when every
        /// enabled account has a mark.
        /// </summary>
        public readonly string BLANK_ACCOUNT = "";

        // ブロック開始文言
        private static string BLOCK_START_DEFAULT = "// Google Calendar start";
        /// <summary>
        /// Empty until the settings are read; filled from block_start or, failing that, from
        /// BLOCK_START_DEFAULT near the end of the constructor.
        /// </summary>
        public readonly string BLOCK_START = "";

        // ブロック終了文言
        private static string BLOCK_END_DEFAULT = "// Google Calendar end";
        /// <summary>
        /// Filled from block_end or BLOCK_END_DEFAULT in the same way.
        /// </summary>
        public readonly string BLOCK_END = "";

        // 終日文言
        private static string ALLDAY_DEFAULT = "[終日]";
        /// <summary>
        /// Filled from allday or ALLDAY_DEFAULT in the same way.
        /// </summary>
        public readonly string ALLDAY = "";

        // 設定データファイル名
        private string  XMLFILE =
            Directory.GetCurrentDirectory()
            + "\\" + Application.ProductName + ".xml";

        // 処理時点のタイムスタンプ
        private DateTime    TimeStamp = DateTime.Now;

        // 保持する認証情報の数
        private int Accounts = 0;

        // ログ出力クラス
        private LogFile Log;

        /// <summary>
        /// Single pass: read the elements, open the log, then run the checks in order; the first
        /// failing check logs, sets Enable false and returns, leaving later steps such as the
        /// default texts undone.
        /// </summary>
        public InitialData(LogFile LogFileClass) {

            Log = LogFileClass;
            // Messages logged before Log.Open below appear only if the passed LogFile is already
            // enabled; otherwise Output drops them.
            if(!File.Exists(XMLFILE)) {
                Log.Output("InitialData :: InitialData " + XMLFILE + " が見つかりませんでした。", LogFile.LEVEL_ERROR);
                Enable = false;
                return;
            }

            // Section flags: each is set on its start tag and cleared on its end tag, and a child
            // element goes to the first set flag in the order config, calendar, log, account.
            bool    b_Enable        = false;
            bool    b_Config        = false;
            bool    b_Calendar      = false;
            bool    b_Log           = false;
            bool    b_Account       = false;
            bool    b_ValidAccount  = false;

            // Index of the account entry that username, password and mark elements write into.
            int CurrentAccount = 0;

            XmlReaderSettings Settings = new XmlReaderSettings();
            // Without this, indentation between elements would surface as whitespace nodes.
            Settings.IgnoreWhitespace = true;

            XmlReader XML = XmlReader.Create(XMLFILE, Settings);

            try {
                while(XML.Read()) {
    
                    // Elements outside a pomesche element are ignored because every branch below
                    // requires b_Enable.
                    if(XML.NodeType == XmlNodeType.Element) {
                        if(XML.LocalName.Equals("pomesche")) {
                            b_Enable = true;
                        }
                        else if(b_Enable) {
                            if(XML.LocalName.Equals("config")) {
                                b_Config    = true;
                            }
                            else if(XML.LocalName.Equals("calendar")) {
                                b_Calendar  = true;
                            }
                            else if(XML.LocalName.Equals("log")) {
                                b_Log       = true;
                            }
                            else if(XML.LocalName.Equals("account")) {
                                // The guard keeps an account start tag nested inside another from
                                // adding a second entry. Example: three sibling account blocks
                                // grow the array to three entries, with CurrentAccount 0, 1 and 2
                                // in turn.
                                if(!b_Account) {
                                    CurrentAccount = Accounts;
                                    // Array.Resize copies the existing entries into a new array
                                    // one element larger.
                                    Array.Resize(ref this.Account, Accounts + 1);
                                    Account[Accounts].Name          = "";
                                    Account[Accounts].Password      = "";
                                    Account[Accounts].OwnerMark     = "";
                                    Account[Accounts].Enable        = false;
                                    Accounts++;
                                }
                                b_Account = true;
                            }
                            else if(b_Config) {
                                // ReadString returns the element's text and leaves the reader on
                                // its end tag, which has the same LocalName, so the name checks
                                // below still match. Empty values are skipped, keeping the field's
                                // default.
                                string s = XML.ReadString().Trim();
                                if(XML.LocalName.Equals("pc_root") && s != "") {
                                    // Trailing backslashes are removed here because later code
                                    // appends exactly one before testing the directory.
                                    PC_ROOT = DeleteEscapeChar(s);
                                }
                                else if(XML.LocalName.Equals("pomera_root") && s != "") {
                                    POMERA_ROOT = DeleteEscapeChar(s);
                                }
                                else if(XML.LocalName.Equals("transfer_from") && s != "") {
                                    // Accepts a yyyy/MM/dd date or a day count relative to
                                    // TimeStamp, as handled in GetParsedDate.
                                    TRANSFER_FROM = GetParsedDate(s, "FROM");
                                }
                                else if(XML.LocalName.Equals("transfer_to") && s != "") {
                                    TRANSFER_TO = GetParsedDate(s, "TO");
                                }
                                else if(XML.LocalName.Equals("max_files") && s != "") {
                                    // A value Int32.Parse rejects is logged at INFO and the
                                    // previous value, normally MAX_FILES_DEFAULT, remains.
                                    try {
                                        MAX_FILES = Int32.Parse(s);
                                    } catch(Exception) {
                                        Log.Output("InitialData :: InitialData 設定値の数値型変換に失敗しました。");
                                        Log.Output("config.max_files : " + s);
                                        Log.Output("この設定値は無視されます。");
                                    }
                                }
                                else if(XML.LocalName.Equals("block_start") && s != "") {
                                    BLOCK_START = DeleteEscapeChar(s);
                                }
                                else if(XML.LocalName.Equals("block_end") && s != "") {
                                    BLOCK_END = DeleteEscapeChar(s);
                                }
                                else if(XML.LocalName.Equals("allday") && s != "") {
                                    ALLDAY = DeleteEscapeChar(s);
                                }
                            }
                            else if(b_Calendar) {
                                string s = XML.ReadString().Trim();
                                if(XML.LocalName.Equals("uri") && s != "") {
                                    URI = s;
                                }
                                else if(XML.LocalName.Equals("get_from") && s != "") {
                                    GET_FROM = GetParsedDate(s, "FROM");
                                }
                                else if(XML.LocalName.Equals("get_to") && s != "") {
                                    GET_TO = GetParsedDate(s, "TO");
                                }
                                else if(XML.LocalName.Equals("retrieve") && s != "") {
                                    // Same handling as max_files: an unparsable value is logged
                                    // and the previous value remains.
                                    try {
                                        RETRIEVE = Int32.Parse(s);
                                    } catch(Exception) {
                                        Log.Output("InitialData :: InitialData 設定値の数値型変換に失敗しました。");
                                        Log.Output("config.retrieve : " + s);
                                        Log.Output("この設定値は無視されます。");
                                    }
                                }
                            }
                            else if(b_Log) {
                                string s = XML.ReadString().Trim();
                                if(XML.LocalName.Equals("file") && s != "") {
                                    LOGFILE = s;
                                }
                                else if(XML.LocalName.Equals("level") && s != "") {
                                    // The letters e, i and d are matched case-insensitively; any
                                    // other text leaves LOGLEVEL at LEVEL_INFO or an earlier
                                    // setting.
                                    if(s.ToLower().Trim() == "e") {
                                        LOGLEVEL = LogFile.LEVEL_ERROR;
                                    }
                                    else if(s.ToLower().Trim() == "i") {
                                        LOGLEVEL = LogFile.LEVEL_INFO;
                                    }
                                    else if(s.ToLower().Trim() == "d") {
                                        LOGLEVEL = LogFile.LEVEL_DEBUG;
                                    }
                                }
                            }
                            else if(b_Account) {
                                string s = XML.ReadString().Trim();
                                if(XML.LocalName.Equals("username") && s != "") {
                                    Account[CurrentAccount].Name = s;
                                }
                                else if(XML.LocalName.Equals("password") && s != "") {
                                    Account[CurrentAccount].Password = s;
                                }
                                else if(XML.LocalName.Equals("mark") && s != "") {
                                    Account[CurrentAccount].OwnerMark = s;
                                }
                            }
                        }
                    }
                    else if(XML.NodeType == XmlNodeType.EndElement) {
                        // End tags clear the matching section flag so the children of the next
                        // section are routed correctly.
                        if(XML.LocalName.Equals("pomesche")) {
                            b_Enable    = false;
                        }
                        else if(XML.LocalName.Equals("config")) {
                            b_Config    = false;
                        }
                        else if(XML.LocalName.Equals("calendar")) {
                            b_Calendar  = false;
                        }
                        else if(XML.LocalName.Equals("log")) {
                            b_Log       = false;
                        }
                        else if(XML.LocalName.Equals("account")) {
                            // An entry is enabled the first time its end tag is seen with both
                            // name and password filled; b_ValidAccount notes that at least one
                            // such entry exists.
                            if(!Account[CurrentAccount].Enable
                                && Account[CurrentAccount].Name != "" && Account[CurrentAccount].Password != "") {
                                Account[CurrentAccount].Enable = true;
                                b_ValidAccount = true;
                            }
                            b_Account = false;
                        }
                    }
                }
                XML.Close();

                // Default log path: the product name with a .log extension in the current
                // directory.
                if(LOGFILE == "") {
                    LOGFILE = Directory.GetCurrentDirectory() + "\\" + this.ApplicationName + ".log";
                }

                // Sets the level from the settings and opens the file; if the LogFile was already
                // enabled, only the level changes and the existing file stays in use.
                Log.Open(LOGFILE, LOGLEVEL);

                // 必要な情報が取得できているか、必須項目チェックを行う
                if(URI == "" || PC_ROOT == "" || POMERA_ROOT == "") {
                    // URI, PC_ROOT and POMERA_ROOT have no defaults, so an absent or empty value
                    // for any of them stops construction.
                    Log.Output("InitialData :: InitialData 必須の設定値が取得できませんでした。", LogFile.LEVEL_ERROR);
                    Log.Output("URI         " + URI, LogFile.LEVEL_ERROR);
                    Log.Output("PC_ROOT     " + PC_ROOT, LogFile.LEVEL_ERROR);
                    Log.Output("POMERA_ROOT " + POMERA_ROOT, LogFile.LEVEL_ERROR);
                    this.Enable = false;
                    return;
                }
                if(!b_ValidAccount) {
                    Log.Output("InitialData :: InitialData 有効なアカウント情報が取得できませんでした。", LogFile.LEVEL_ERROR);
                    this.Enable = false;
                    return;
                }
                // PC側にルートディレクトリが存在するかをチェックする
                if(!Directory.Exists(this.PC_ROOT + "\\")) {
                    // Because trailing backslashes were stripped, appending one gives a single
                    // separator; for example E:\ was stored as E: and is tested here as E:\.
                    Log.Output("InitialData :: InitialData " + this.PC_ROOT + " ディレクトリが存在しません。", LogFile.LEVEL_ERROR);
                    this.Enable = false;
                    return;
                }
                // Pomera側にルートディレクトリが存在するかをチェックする
                if(!Directory.Exists(this.POMERA_ROOT + "\\")) {
                    Log.Output("InitialData :: InitialData " + this.POMERA_ROOT + " ディレクトリが存在しません。", LogFile.LEVEL_ERROR);
                    this.Enable = false;
                    return;
                }
                // ファイル転送対象期間の設定値が正しいかチェックを行う
                if(this.TRANSFER_TO < this.TRANSFER_FROM) {
                    // A reversed transfer range is only logged; this check does not change Enable.
                    Log.Output("InitialData :: InitialData ファイル転送対象期間の設定が不正です。", LogFile.LEVEL_ERROR);
                    Log.Output("FROM " + this.TRANSFER_FROM.ToString("yyyy/MM/dd"), LogFile.LEVEL_ERROR);
                    Log.Output("TO   " + this.TRANSFER_TO.ToString("yyyy/MM/dd"), LogFile.LEVEL_ERROR);
                }
                // イベントデータ取得対象期間の設定値が正しいかチェックを行う
                if(this.GET_TO < this.GET_FROM) {
                    // As above, a reversed retrieval range is logged without stopping
                    // construction.
                    Log.Output("InitialData :: InitialData イベントデータ取得対象期間の設定が不正です。", LogFile.LEVEL_ERROR);
                    Log.Output("FROM " + this.GET_FROM.ToString("yyyy/MM/dd"), LogFile.LEVEL_ERROR);
                    Log.Output("TO   " + this.GET_TO.ToString("yyyy/MM/dd"), LogFile.LEVEL_ERROR);
                }
                // デフォルト文言のセットを実施する
                if(this.BLOCK_START == "") {
                    // Defaults are applied after the checks that can return early, so a failed
                    // construction leaves these three texts empty.
                    this.BLOCK_START = BLOCK_START_DEFAULT;
                }
                if(this.BLOCK_END == "") {
                    this.BLOCK_END = BLOCK_END_DEFAULT;
                }
                if(this.ALLDAY == "") {
                    this.ALLDAY = ALLDAY_DEFAULT;
                }

                // 認証アカウントの情報が妥当かチェックする
                string s_Owner = "";
                // At most one enabled account may have an empty owner mark; a second one fails
                // construction. Non-empty marks are collected in s_Owner as tab-separated text.
                bool    b_Blank = false;
                for(int i = 0; i < Accounts; i++) {
                    if(Account[i].Enable) {
                        if(Account[i].OwnerMark == "") {
                            if(!b_Blank) {
                                BLANK_ACCOUNT   = Account[i].Name;
                                b_Blank         = true;
                            }
                            else {
                                Log.Output("InitialData :: InitialData オーナー識別子が重複しています。", LogFile.LEVEL_ERROR);
                                Log.Output("オーナー識別子 " + Account[i].OwnerMark, LogFile.LEVEL_ERROR);
                                this.Enable = false;
                                return;
                            }
                        }
                        else {
                            // Tabs on both sides of each mark make the search match whole marks
                            // only. Example: after A and AB, s_Owner is tab, A, tab, AB, tab; a
                            // new B finds no tab-B-tab and is added, while a second A finds
                            // tab-A-tab and fails.
                            if(s_Owner != "" && s_Owner.Contains("\t" + Account[i].OwnerMark + "\t")) {
                                Log.Output("InitialData :: InitialData オーナー識別子が重複しています。", LogFile.LEVEL_ERROR);
                                Log.Output("オーナー識別子 " + Account[i].OwnerMark, LogFile.LEVEL_ERROR);
                                this.Enable = false;
                                return;
                            }
                            else {
                                if(s_Owner == "") {
                                    s_Owner = "\t";
                                }
                                s_Owner = s_Owner + Account[i].OwnerMark +"\t";
                            }
                        }
                    }
                }
                // 有効な認証アカウント情報を申告している……その妥当性をチェックする
                bool EnableAccount = false;
                // Scans for any enabled account; finding none stops construction.
                for(int i = 0; i < Accounts; i++) {
                    if(Account[i].Enable) {
                        EnableAccount = true;
                        break;
                    }
                }
                if(!EnableAccount) {
                    Log.Output("InitialData :: InitialData 有効なアカウント情報が取得できませんでした。", LogFile.LEVEL_ERROR);
                    this.Enable = false;
                    return;
                }
            } catch(Exception E) {
                // Any exception in the try block, including XmlException from malformed XML, ends
                // construction here with only the exception type logged; if it happened before
                // Log.Open, whether the message appears depends on the passed LogFile already
                // being enabled.
                Log.Output("InitialData :: InitialData " + E.GetType().FullName, LogFile.LEVEL_ERROR);
                XML.Close();
                Enable = false;
                return;
            }
            // Reached only when no earlier check returned.
            Enable = true;
        }

        /// <summary>
        /// 設定値の末尾に「\」が存在する場合、削除する
        /// </summary>
        /// <param name="TargetData">設定値</param>
        private string DeleteEscapeChar(string TargetData) {
            // The loop removes every trailing backslash, not just one; a value ending in two
            // backslashes loses both.
            string TargetString = TargetData;
            while(TargetString.EndsWith("\\")) {
                TargetString = TargetString.Substring(0, TargetString.Length - 1);
            }
            return TargetString;
        }

        /// <summary>
        /// 期間設定値のフォーマット化を行う。
        /// </summary>
        /// <param name="TargetData">設定値</param>
        /// <param name="Config">設定値FROM/TO</param>
        private DateTime GetParsedDate(string TargetData, string Config) {
            // Stays default(DateTime) when both parse attempts fail, and that value is returned.
            DateTime TargetDate = default(DateTime);

            // First tries an exact date; in the format, the slash stands for the current culture's
            // date separator because the provider is null.
            try {
                // 日付型に変換する
                TargetDate = DateTime.ParseExact(TargetData, "yyyy/MM/dd", null);
            } catch(FormatException) {
                // Fallback: a number of days counted from TimeStamp. The sign is dropped, then
                // FROM counts back and TO counts forward; for example 30 with FROM gives thirty
                // days before construction, and -30 with TO gives thirty days after it.
                try {
                    // 数値型に変換する
                    double Days = Double.Parse(TargetData);
                    // 負数への対応
                    Days = Math.Abs(Days);
                    // FROM指定の場合は過去日、TO指定の場合は未来日に変換する
                    if(Config == "FROM") {
                        Days = - Days;
                    }
                    // AddDays may throw for out-of-range results; that exception leaves this
                    // method and is handled by the constructor's catch.
                    TargetDate = TimeStamp.AddDays(Days);
                } catch(FormatException) {
                    Log.Output("InitialData :: GetParsedDate 設定値の型変換に失敗しました。");
                    Log.Output("TargetData : " + TargetData);
                    Log.Output("この設定値は無視されます。");
                    return default(DateTime);
                }
            } catch(Exception E) {
                Log.Output("InitialData :: GetParsedDate " + E.GetType().FullName, LogFile.LEVEL_ERROR);
                return default(DateTime);
            }
            // FROM snaps to the start of its day and TO to the day's last millisecond, so both
            // ends take in whole days. Example: TO set to 2 at 10:15 becomes two days later at
            // 23:59:59.999.
            string s_Parm = "00:00:00.000";
            if(Config == "TO") {
                s_Parm = "23:59:59.999";
            }
            // Formatting and reparsing with the same culture-dependent separator drops the time of
            // day before s_Parm is appended.
            TargetDate = DateTime.ParseExact(TargetDate.ToString("yyyy/MM/dd") + " " + s_Parm, "yyyy/MM/dd HH:mm:ss.fff", null);

            return TargetDate;
        }
    }
}
