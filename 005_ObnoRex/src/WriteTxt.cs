/*
 * Appends timestamped lines to text log files, with each writer behind its own static lock so that
 * writes through the same method do not interleave. SaveLog1 is the main path used across the
 * plugin. It writes into a per-day folder under the application's log directory, grouped by
 * Assembly_name and named by filename, and retries on IO errors. SaveLog4 tries the same file once
 * and hands any failure to SaveLog1. SaveLog2 and SaveLog3 write to fixed folders on drive C
 * instead.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ObnoRex
{
    public class WriteTxt
    {
        /// <summary>
        /// 写失败时最多重试的次数
        /// </summary>
        private const int TryWriteCount = 10;
        private static object obj_saveLog1 = new object();
        /// <summary>
        /// tryCount is the retry depth, and callers normally leave it at 0. Each failed attempt
        /// calls the method again with tryCount + 1, so one line gets at most eleven attempts in
        /// total.
        /// </summary>
        public static void SaveLog1(string fileMsg, string filename = "插件日志", string Assembly_name = "插件日志", int tryCount = 0)
        {
            lock (obj_saveLog1)
            {
                try
                {
                    // FileMode.Append creates the file when it is missing and writes at its end,
                    // so each call adds exactly one line.
                    using (FileStream fs = new FileStream(GetFilePath1(filename, Assembly_name), FileMode.Append, FileAccess.Write))
                    {
                        using (StreamWriter m_streamWriter = new StreamWriter(fs))
                        {
                            m_streamWriter.WriteLine(GetCurrentTimeString() + fileMsg);
                            m_streamWriter.Close();
                            fs.Close();
                        }
                    }

                }
                catch (Exception)
                {
                    // Retries recursively at most TryWriteCount times while holding the lock; after
                    // a lasting IO error the line is dropped.
                    if (tryCount < TryWriteCount)
                    {
                        SaveLog1(fileMsg, filename, Assembly_name, tryCount + 1);
                    }
                }
            }
         
        }

        private static object obj_saveLog4 = new object();
        public static void SaveLog4(string fileMsg, string filename, string Assembly_name)
        {
            lock (obj_saveLog4)
            {
                try
                {
                    using (FileStream fs = new FileStream(GetFilePath1(filename, Assembly_name), FileMode.Append, FileAccess.Write))
                    {
                        using (StreamWriter m_streamWriter = new StreamWriter(fs))
                        {
                            m_streamWriter.WriteLine(GetCurrentTimeString() + fileMsg);
                            m_streamWriter.Close();
                            fs.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    // The fallback starts SaveLog1's own retry count from zero and takes
                    // obj_saveLog1 while obj_saveLog4 is still held.
                    SaveLog1(fileMsg, filename, Assembly_name);
                }
            }
           
        }
        private static string GetCurrentTimeString()
        {
            // The time text follows the current culture's long time pattern and carries no date;
            // the date appears only in the folder name.
            return "[" + DateTime.Now.ToLongTimeString() + "]：";
        }

        /// <summary>
        /// Builds StartupPath\log\yyyyMMdd\Assembly_Name, creates the folder if it is missing, and
        /// returns a file path inside it. For filename "api日志" and Assembly_Name "插件日志" the result
        /// ends in \插件日志\api日志_.log.
        /// </summary>
        private static string GetFilePath1(string filename, string Assembly_Name)
        {
            #region 记录日志到mosun
            string path1 = Application.StartupPath + "\\log\\" + DateTime.Now.ToString("yyyyMMdd") + "\\" + Assembly_Name;
            if (!Directory.Exists(path1))
            {
                Directory.CreateDirectory(path1);
            }
            #endregion

            #region 记录日志到插件
            string path2 = Application.StartupPath + "\\log\\" + DateTime.Now.ToString("yyyyMMdd") + "\\" + Assembly_Name;
            if (!Directory.Exists(path2))
            {
                Directory.CreateDirectory(path2);
            }
            #endregion

            return path2 + "\\" + filename + "_.log";
        }

        #region 老版

        /// <summary>
        /// Same bounded recursive retry as SaveLog1, writing to one fixed file per day.
        /// </summary>
        public static void SaveLog2(string fileMsg, int tryCount = 0)
        {
            lock (obj_saveLog2)
            {
                try
                {
                    if (!Directory.Exists(@"c:\pathlog\"))
                    {
                        Directory.CreateDirectory(@"c:\pathlog\");
                    }
                    // Writes one file per day directly in that folder, named yyyyMMdd_.log;
                    // FileMode.Append creates it when it is missing.
                    using (FileStream m_fileStream = new FileStream(@"c:\pathlog\" + DateTime.Now.ToString("yyyyMMdd") + "" + "_.log", FileMode.Append))
                    {
                        using (StreamWriter m_streamWriter = new StreamWriter(m_fileStream))
                        {
                            m_streamWriter.WriteLine(GetCurrentTimeString() + fileMsg);
                            m_streamWriter.Close();
                            m_fileStream.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    if (tryCount < TryWriteCount)
                    {
                        SaveLog2(fileMsg, tryCount + 1);
                    }
                }
            }
        }
        private static object obj_saveLog2 = new object();
        public static void SaveLog3(string fileMsg, string id, int tryCount = 0)
        {
            lock (obj_saveLog3)
            {
                try
                {
                    // SaveLog3 gives each id its own file inside a per-day folder, so id "3"
                    // writes to a file ending in \yyyyMMdd\3_.log, and it uses SaveLog1's bounded
                    // retry.
                    if (!Directory.Exists(@"c:\neclog\" + DateTime.Now.ToString("yyyyMMdd") + ""))
                    {
                        Directory.CreateDirectory(@"c:\neclog\" + DateTime.Now.ToString("yyyyMMdd") + "");
                    }
                    using (FileStream m_fileStream = new FileStream(@"c:\neclog\" + DateTime.Now.ToString("yyyyMMdd") + "" + "\\" + id + "_.log", FileMode.Append))
                    {
                        using (StreamWriter m_streamWriter = new StreamWriter(m_fileStream))
                        {
                            m_streamWriter.WriteLine(GetCurrentTimeString() + fileMsg);
                            m_streamWriter.Close();
                            m_fileStream.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    if (tryCount < TryWriteCount)
                    {
                        SaveLog3(fileMsg, id, tryCount + 1);
                    }
                }
            }
        }
        private static object obj_saveLog3 = new object();
        #endregion
    }
}
