/*
 * Stores and loads settings as JSON files named after a type, kept in a Config folder under the
 * application base directory, one file per type such as ApiModel.json. WriteDb serializes an
 * object with indentation and replaces the file; ReadDb returns the raw text for the caller to
 * deserialize. A recursion-enabled reader-writer lock guards both methods on the same instance.
 * Each failure is retried after a 1 ms sleep, up to a count kept per instance.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;

namespace ObnoRex
{
    public class ConfigBiz
    {
        /// <summary>
        /// This retry budget is shared by all calls on one instance. readcount and writecount only
        /// ever increase, so once ten retries in total have been used, later failures return
        /// immediately.
        /// </summary>
        private const int TryReadWriteCount = 10;
        private string configPath;

        // 读写锁
        private readonly ReaderWriterLockSlim objlock;
        private int readcount = 0;
        private int writecount = 0;

        public ConfigBiz()
        {
            configPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "/Config/";
            // 重试时同一线程再次进入锁
            objlock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        /// <summary>
        /// 数据保存到Json 文件
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="parm">数据</param>
        /// <returns>true成功 false失败</returns>
        public bool WriteDb<T>(object parm)
        {
            objlock.EnterWriteLock();
            try
            {
                // typeof(T) picks the file, while parm is what gets written, so
                // WriteDb<ApiModel>(x) writes x into ApiModel.json whatever type x has.
                string filename = typeof(T).Name + ".json";  // 文件名以类名命名
                if (!Directory.Exists(configPath))
                {
                    Directory.CreateDirectory(configPath);
                }

                // Both branches leave an empty file at the path, recreating it if it already
                // existed, before WriteAllText fills it.
                if (!File.Exists(configPath + filename))
                {
                    FileStream stream = new FileStream(configPath + filename, FileMode.Create, FileAccess.ReadWrite);
                    stream.Close();
                }
                else
                {
                    FileInfo Fi = new FileInfo(configPath + filename);
                    Fi.Delete();
                    FileStream stream = new FileStream(configPath + filename, FileMode.Create, FileAccess.ReadWrite);
                    stream.Close();
                }
                // 直接创建路径下的文件
                File.WriteAllText(configPath + filename, JsonConvert.SerializeObject(parm, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("write error!"+ ex.ToString());
                if (writecount < TryReadWriteCount)
                {
                    Thread.Sleep(1);
                    writecount++;
                    // The retry re-enters the write lock on the same thread, which the lock's
                    // recursion policy allows, and its result is returned.
                    return WriteDb<T>(parm);
                }
                return false;
            }
            finally
            {
                objlock.ExitWriteLock();
            }
        }

        /// <summary>
        /// 读取参数配置管理数据
        /// </summary>
        /// <typeparam name="T">返回数据类型</typeparam>
        /// <returns>返回值</returns>
        public string ReadDb<T>()
        {
            objlock.EnterReadLock();
            try
            {
                string filename = typeof(T).Name + ".json";
                if (!Directory.Exists(configPath))
                {
                    Directory.CreateDirectory(configPath);
                }

                // A missing file is created empty and the call returns null; an existing but empty
                // file instead returns an empty string.
                if (!File.Exists(configPath + filename))
                {
                    FileStream stream = new FileStream(configPath + filename, FileMode.Create, FileAccess.ReadWrite);
                    stream.Close();
                    return null;
                }
                string strs = File.ReadAllText(configPath + filename);
                return strs;
            }
            catch (Exception ex)
            {
                Console.WriteLine("read error!" + ex.ToString());
                if (readcount < TryReadWriteCount)
                {
                    Thread.Sleep(1);
                    readcount++;
                    // Same recursion rule as the write retry: the read lock is re-entered and the
                    // retry's result is returned.
                    return ReadDb<T>();
                }
                return null;
            }
            finally
            {
                objlock.ExitReadLock();
            }
        }
    }
}
