/*
 * Writes text log lines into per-date subfolders of a root folder, and prunes old date folders as
 * soon as it is constructed, so creating a Logger can delete folders before anything is written.
 * Each Write call takes the folder from the entry's date and the file name from its time to the
 * millisecond, plus an optional mark, then appends one line. Entries that share the same
 * millisecond and mark land in the same file.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace Log
{
    /// <summary>
    ///     Logger 紀錄功能
    /// </summary>
    public class Logger
    {
        //-------------------------------------------------------------

        #region - Member -

        /// <summary>
        ///     紀錄檔儲存路徑 (未指定則存於啟動目錄 /Log)
        /// </summary>
        protected string Folder;

        /// <summary>
        ///     資料夾命名 (建議指定 yyyy-MM-dd，以便自動刪除過久前的檔案)
        /// </summary>
        protected string DateFormat = "yyyy-MM-dd";

        /// <summary>
        ///     檔案命名
        /// </summary>
        protected string TimeFormat = "HHmm_ss.fff";

        #endregion
        //-------------------------------------------------------------

        #region - Constructor -

        /// <summary>
        ///     建構函式
        /// </summary>
        /// <param name="folderPath">指定存放路徑</param>
        /// <param name="reserveDays">初始化過久前的資料夾 (天)</param>
        public Logger(string folderPath = null, int reserveDays = 7)
        {
            // A null folderPath falls back to a Log folder under the current working directory;
            // any other value is used as given.
            Folder = Environment.CurrentDirectory + "\\Log";

            if (folderPath != null)
            {
                Folder = folderPath;
            }

            DeleteDaysOver(reserveDays);
        }

        #endregion
        //-------------------------------------------------------------

        #region ◇ Main ◇

        /// <summary>
        ///     紀錄檔寫入
        /// </summary>
        /// <param name="message">紀錄內容</param>
        /// <param name="mark">檔案標記</param>
        /// <param name="timeTicks">指定時間</param>
        public void Write(string message, string mark = null, long timeTicks = long.MinValue)
        {
            //時間
            DateTime time;

            // long.MinValue means no time was supplied. Any other value is read as ticks, so an
            // entry can be filed under a date other than today.
            if (timeTicks == long.MinValue)
            {
                time = DateTime.Now;
            }
            else
            {
                time = new DateTime(timeTicks);
            }

            //資料夾
            string folder = Folder + "\\" + time.ToString(DateFormat);

            // Folder creation sits outside the try block, so a failure here reaches the caller,
            // while a failed file write below is silently dropped.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            //檔案
            string fileName = time.ToString(TimeFormat) + ".txt";

            if (mark != null)
            {
                fileName = time.ToString(TimeFormat) + "_" + mark + ".txt";
            }

            //檔案路徑
            string path = folder + "\\" + fileName;

            //檔案寫入
            try
            {
                // Append mode makes a repeated path gain a line instead of being overwritten.
                using (StreamWriter sw = new StreamWriter(path, true, Encoding.UTF8))
                {
                    sw.WriteLine(message);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
        //-------------------------------------------------------------

        #region ◇ Sub ◇

        /// <summary>
        ///     創建儲存目錄
        /// </summary>
        protected void CreateDirectory(string filePath)
        {
            try
            {
                //不存在 => 創建資料夾
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                }

                //不存在 => 創建檔案
                if (!File.Exists(filePath))
                {
                    // The file is created and closed, then reopened without append to hold one
                    // empty line. Only the root Folder is created here, not any subfolder in
                    // filePath.
                    File.Create(filePath).Close();

                    using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.UTF8))
                    {
                        sw.WriteLine("");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     刪除過期資料夾
        /// </summary>
        protected void DeleteDaysOver(int reserveDays)
        {
            try
            {
                // A missing Folder makes this throw, and the catch below then skips pruning.
                string[] dirNames = Directory.GetDirectories(Folder);

                List<DateTime> listDate = new List<DateTime>();

                foreach (string name in dirNames)
                {
                    string str2Datetime = Path.GetFileName(name);

                    if (DateTime.TryParse(str2Datetime, out DateTime dt))
                    {
                        listDate.Add(dt);
                    }
                }

                //確認是否需要刪除
                if (reserveDays > 0)
                {
                    //保留的資料夾 => 降冪排列
                    listDate = listDate.OrderByDescending(x => x.Date).ToList();

                    //刪除的資料夾 => 保留至指定天數
                    if (listDate.Count > reserveDays)
                    {
                        // Ranking counts folders, not elapsed days. With ten date folders and
                        // reserveDays 7, the seven newest leave the list and the three oldest are
                        // deleted.
                        listDate.RemoveRange(0, reserveDays);
                    }
                    else
                    {
                        // With no more folders than reserveDays, nothing is deleted. A reserveDays
                        // of zero or less skips this whole block, so every date-named folder is
                        // deleted.
                        listDate.Clear();
                    }
                }

                foreach (DateTime dt in listDate)
                {
                    // The path is rebuilt with DateFormat, so a folder whose name parsed but is
                    // spelled another way is not matched and stays.
                    string path = Folder + "\\" + dt.ToString(DateFormat);

                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
        //-------------------------------------------------------------
    }
}
