/*
 * Runs the whole sync as a fixed sequence of steps. It returns 0 on success, or -1 at the first
 * failed step after logging that step's name and closing the log. Newer device files under
 * POMERA_ROOT are first copied to PC_ROOT, so edits made on the device are kept. Old event blocks
 * in the fetch range are then stripped, and fresh events are fetched, sorted and written as new
 * blocks. Finally POMERA_ROOT is emptied and refilled from PC_ROOT. Stripping before writing keeps
 * blocks from piling up, and the copy back follows the rewrite so the device receives the new
 * blocks.
 */
using System;

namespace PomeSche
{
    class Program
    {
        static int Main(string[] args)
        {
            const int ERR_NONE = 0;
            const int ERR_EXIT = -1;

            // Holds the current step's name, so one failure message fits every step.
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

            TextFileList[] arrPomeraFile = pText.GetList(pInitial.POMERA_ROOT);

            try
            {
                // No copy limit here, so every newer device file comes across.
                pText.CopyNewFile(arrPomeraFile, pInitial.PC_ROOT);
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

            TextFileList[] arrGetRangeFile = pText.GetList(pInitial.PC_ROOT, TextFile.CHECK_MODE_GET);
            // Only files dated within GET_FROM..GET_TO are stripped here; MakePartialFile strips
            // any other day it writes to.
            if (!pPartial.DeleteEventBlock(arrGetRangeFile))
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

            // Sort also builds the date list that MakePartialFile walks, so it has to succeed
            // first.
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

            // The device folder is deleted and recreated empty, so in the next step every listed
            // file is missing there and gets copied, up to MAX_FILES.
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

            TextFileList[] arrTransferFile = pText.GetList(pInitial.PC_ROOT, TextFile.CHECK_MODE_TRANSFER);

            try
            {
                pText.CopyNewFile(arrTransferFile, pInitial.POMERA_ROOT, pInitial.MAX_FILES);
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

            return ERR_NONE;
        }
    }
}
