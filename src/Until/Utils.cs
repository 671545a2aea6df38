/*
 * Path helpers for per-user files under the roaming ApplicationData folder, plus a plain text
 * overwrite.
 */
using System;
using System.IO;

namespace PrintSetup.Until
{
    public class Utils
    {
        // 用户 ApplicationData 下 folderName 文件夹中的 fileName 路径，文件夹不存在时创建
        public static string CreatUserRoleFilePath(string fileName, string folderName)
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folderName);
            // CreateDirectory also makes missing parents and does nothing for an existing folder,
            // so the check only saves a call.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            return Path.Combine(folderPath, fileName);
        }

        // 覆盖写入文本 (UTF-8)
        public static void TxtFileOverwrite(string path, string text)
        {
            File.WriteAllText(path, text);
        }
    }
}
