/*
 * Writes timestamped messages to the console and to a Shift_JIS file, filtered by a numeric level.
 * Open creates the writer, overwriting any existing file, and sets Enable. Output prefixes the
 * current time, strips trailing CR and LF, prints to the console, then writes through OutputToLog.
 * An exception while opening or writing turns Enable off, and Close turns it off in every case;
 * while it is off, Output writes nothing, not even to the console, until an Open succeeds.
 */
using System;
using System.IO;
using System.Text;

namespace PomeSche
{
    class LogFile
    {
        // 出力ログレベルを定義する
        public static int LEVEL_ERROR = 0;
        /// <summary>
        /// Higher numbers mean more detail; Output writes a message only when its level is not
        /// above LogLevel.
        /// </summary>
        public static int LEVEL_INFO = 1;
        public static int LEVEL_DEBUG = 2;

        // 文字列の出力を有効にするフラグ
        private bool Enable;

        // ログファイル名
        private string LogFileName;

        // ログ書き込みオブジェクト
        private StreamWriter Log;

        // 出力ログレベル
        private int LogLevel = LEVEL_INFO;

        /// <summary>出力先ファイルパス不明</summary>
        public LogFile() {}

        /// <summary>
        /// 指定したファイルパスに向けて出力する
        /// </summary>
        /// <param name="LogName">出力先ファイルパス</param>
        public LogFile(string LogName) {
            // The result of Open is discarded; a failure shows only as later Output calls doing
            // nothing.
            Open(LogName);
        }

        /// <summary>
        /// 指定したファイルパスに向けて出力する。出力ログレベルを設定する
        /// </summary>
        /// <param name="LogName">出力先ファイルパス</param>
        /// <param name="Level">出力ログレベルLogFile.LEVEL_ERROR、LEVEL_INFO、LEVEL_DEBUG</param>
        public LogFile(string LogName, int Level) {
            // Same as above, with the level set first.
            Open(LogName, Level);
        }

        /// <summary>
        /// 出力ログレベルを変更する
        /// </summary>
        /// <param name="TargetLevel">出力ログレベルLogFile.LEVEL_ERROR、LEVEL_INFO、LEVEL_DEBUG</param>
        public void SetLogLevel(int TargetLevel) {
            LogLevel = TargetLevel;
        }

        /// <summary>
        /// 指定したファイルパスに向けて出力を開始する
        /// </summary>
        /// <param name="LogName">出力先ファイルパス</param>
        /// <returns>true 出力開始成功、false 出力開始失敗</returns>
        public bool Open(string LogName, int Level) {
            // The level is set before opening, so it changes even when Open skips an already
            // enabled file or fails.
            SetLogLevel(Level);
            return Open(LogName);
        }

        public bool Open(string LogName) {

            try {
                // While enabled, a further Open keeps the current file and returns true without
                // using LogName.
                if(!Enable) {
                    // The writer overwrites an existing file, since append is false, and encodes
                    // text as Shift_JIS.
                    LogFileName = LogName;
                    // ログファイル名が指定された場合、ログファイルのオープンを実施する
                    Log = new StreamWriter(LogFileName, false, Encoding.GetEncoding("shift_jis"));
                    if(Log != null) {
                        Enable = false;
                    }
                    Enable = true;
                }
            } catch(Exception E) {
                // 例外が発生した場合は、出力を無効にする
                Console.WriteLine("LogFile :: Open " + E.GetType().FullName, LEVEL_ERROR);
                Console.WriteLine("TARGET " + LogFileName, LEVEL_ERROR);
                // Output stays disabled until a later Open succeeds.
                Enable = false;
                if(this.Log != null) {
                    this.Log.Close();
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// 出力先に指定文字列を出力する
        /// </summary>
        /// <param name="TargetString">出力する文字列</param>
        /// <returns>true 出力成功、false 出力失敗</returns>
        public bool Output(string TargetString) {
            // Messages without a level are treated as INFO.
            return Output(TargetString, LEVEL_INFO);
        }

        /// <summary>
        /// 出力先に指定文字列を出力する
        /// </summary>
        /// <param name="TargetString">出力する文字列</param>
        /// <param name="TargetLevel">出力ログレベルを指定する</param>
        /// <returns>true 出力成功、false 出力失敗</returns>
        public bool Output(string TargetString, int TargetLevel) {
            string OutputString;

            try {
                // Example: with LogLevel INFO, ERROR and INFO messages are written and DEBUG
                // messages are dropped; while disabled, nothing reaches even the console.
                if(Enable && (TargetLevel <= LogLevel)) {
                    // 文字列出力が有効「かつ」文字列の出力レベルが有効な場合

                    // 出力文字列を初期化する
                    OutputString = "";

                    // 現在日時を取得する
                    DateTime NowTime;
                    NowTime = DateTime.Now;

                    // 時刻を出力文字列に追加する
                    OutputString += NowTime.ToString("yyyy/MM/dd HH:mm:ss.fff") + " | ";

                    // 出力文字列に指定文字列を追加する
                    OutputString += TargetString.TrimEnd(new char[] { '\r', '\n' });

                    // 標準出力先に出力文字列の出力を実施する
                    Console.WriteLine(OutputString);

                    // ログファイルに出力文字列の出力を実施する
                    if(!this.OutputToLog(OutputString)) {
                        // OutputToLog has already disabled output and closed the writer.
                        return false;
                    }
                }
            } catch(Exception E) {
                // 例外が発生した場合は、出力を無効にする
                Console.WriteLine("LogFile :: Output " + E.GetType().FullName, LEVEL_ERROR);
                Console.WriteLine("TARGET " + LogFileName, LEVEL_ERROR);
                // Disabling here makes every later Output call return true without writing
                // anything.
                Enable = false;
                this.Log.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// ログファイルに対して指定文字列を出力する
        /// </summary>
        /// <param name="TargetString">出力する文字列</param>
        /// <returns>true 出力成功、false 出力失敗</returns>
        private bool OutputToLog(string TargetString) {

            try {
                if(Enable) {
                    // StreamWriter buffers text, so lines may reach the file only when Close
                    // flushes it.
                    Log.WriteLine(TargetString);
                }
            } catch(Exception E) {
                // 例外が発生した場合は、出力を無効にする
                Console.WriteLine("LogFile :: OutputToLog " + E.GetType().FullName, LEVEL_ERROR);
                Console.WriteLine("TARGET " + LogFileName, LEVEL_ERROR);
                Enable = false;
                this.Log.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// ログファイルの出力を停止する
        /// </summary>
        /// <returns>true 出力終了成功、false 出力終了失敗</returns>
        public bool Close() {

            try {
                // The finally block disables output even if closing throws.
                if(Enable) {
                    // 出力が有効な場合、出力を終了する
                    Log.Close();
                }
            } catch(Exception E) {
                Console.WriteLine("LogFile :: Close " + E.GetType().FullName, LEVEL_ERROR);
                Console.WriteLine("TARGET " + LogFileName, LEVEL_ERROR);
                return false;
            } finally {
                // 出力を無効にする
                Enable = false;
            }

            return true;
        }
    }
}
