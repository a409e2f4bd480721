/*
 * Reads and writes single keys of Windows INI files through the kernel32 private-profile
 * functions. Both helpers are static, keep no state and pass each call straight to the API with
 * the given section, key and file path.
 */
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AGVSystem.Cls
{   
    public class FileRW
    {
        #region 读写ini变量
        [DllImport("kernel32")]
        /// <summary>
        /// 写入ini
        /// </summary>
        /// <returns></returns>
        public static extern int WritePrivateProfileString(
            string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        /// <summary>
        /// 读取ini
        /// </summary>
        /// <returns></returns>
        public static extern int GetPrivateProfileString(
            string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        #endregion

        #region 读取ini
        /// <summary> 
        /// 读Ini文件 
        /// </summary> 
        /// <param name="section"></param> 
        /// <param name="key"></param> 
        /// <param name="file"></param> 
        /// <returns></returns> 
        public static string ReadIniValue(string Section, string Key, string file)
        {
            // The 1024-character buffer caps the length of the value read. The empty default makes
            // a missing key or file come back as an empty string.
            System.Text.StringBuilder temp = new System.Text.StringBuilder(1024);
            GetPrivateProfileString(Section, Key, "", temp, 1024, file);
            return temp.ToString();
        }
        #endregion

        #region 写入ini
        /// <summary> 
        /// 写Ini文件 
        /// </summary> 
        /// <param name="section"></param> 
        /// <param name="key"></param> 
        /// <param name="file"></param> 
        /// <returns></returns> 
        public static long WriteIniValue(string Section, string Key, string value, string file)
        {
            // The API's int result is returned widened to long, and zero means the write failed.
            return WritePrivateProfileString(Section, Key, value, file);
        }
        #endregion

    }
}
