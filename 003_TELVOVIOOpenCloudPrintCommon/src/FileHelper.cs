using System.IO;
using System.Text;

namespace TELVOVIO.OpenCloudPrint.Common
{
    /// <summary>
    /// Whole-file reads and writes in UTF-8; a write creates the file's folder.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// The file's text, or an empty string when there is no such file.
        /// </summary>
        public static string GetContentByPath(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
        }

        public static void ReWriteFileContent(string path, string content)
        {
            CreateFolderOf(path);
            File.WriteAllText(path, content, Encoding.UTF8);
        }

        public static FileInfo GetFileInfo(string path)
        {
            return new FileInfo(path);
        }

        public static void SaveFile(string path, Stream content)
        {
            CreateFolderOf(path);
            using (var file = File.Create(path))
            {
                content.CopyTo(file);
            }
        }

        private static void CreateFolderOf(string path)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
    }
}
