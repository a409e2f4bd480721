using System;
using System.IO;

namespace Crossing
{
    public class LogFile
    {
        /// <summary>
        /// 写失败时最多重试的次数
        /// </summary>
        private const int TryWriteCount = 10;
        public static void SaveLog(string fileMsg, int tryCount = 0)
        {
            try
            {
                // Append mode creates the day's file if needed; each call opens and closes it, so
                // lines from different calls are written one at a time.
                using (FileStream fs = new FileStream(GetFilePath(), FileMode.Append, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(GetCurrentTimeString() + fileMsg);
                        sw.Close();
                        fs.Close();
                    }
                }
            }
            catch (Exception)
            {
                // Retries by recursion at most TryWriteCount times; after a lasting failure such
                // as a denied path the line is dropped.
                if (tryCount < TryWriteCount)
                {
                    SaveLog(fileMsg, tryCount + 1);
                }
            }
        }
        /// <summary>
        /// 获取目前系统的时间字符串
        /// 2010-01-01 20:20:20.123
        /// </summary>
        /// <returns></returns>
        private static String GetCurrentTimeString()
        {
            // DateTime.Now is read once, so the seconds and the milliseconds come from one instant.
            DateTime now = DateTime.Now;
            return now.ToString() + "." + now.Millisecond.ToString("000") + "     ";
        }
        /// <summary>
        /// 获取文件路径
        /// </summary>
        /// <returns></returns>
        private static String GetFilePath()
        {
            string path = "c:\\AGV_LOG";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // One file per calendar day, e.g. c:\AGV_LOG\2010-01-01_.log.
            return path + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + "_.log";
        }
    }

}
