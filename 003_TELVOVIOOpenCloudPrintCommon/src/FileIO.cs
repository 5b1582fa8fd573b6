/*
 * Static helpers that copy, move and delete directory trees, delete single files, and set or clear
 * the Hidden and ReadOnly attributes. CopyDirectory does the recursive copy for both move methods,
 * and MoveDirectoryAndDelete removes the source only after that copy returns normally.
 * ReclusiveSetAttribute walks a tree and calls CancelHiddenDirectory and CancelHiddenFile on each
 * folder and file it reaches. All methods share one static log4net logger, configured from
 * Config\log4net.config under the application base directory.
 */
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using System;
using System.IO;
using System.Reflection;

namespace TELVOVIO.OpenCloudPrint.Common {
    public class FileIO {

        /// <summary>
        /// Static fields initialise in textual order, so appName (the running executable's file
        /// name) is set before log4NetFactory reads it.
        /// </summary>
        private static string appName = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

        private static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"), appName);
        /// <summary>
        /// In a static initialiser, GetCurrentMethod is the type's static constructor, so the
        /// logger is named after FileIO.
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 移动文件夹
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="destinationDirectory"></param>
        public static void MoveDirectory(string sourceDirectory, string destinationDirectory) {
            // A missing source is a silent no-op. Only CopyDirectory runs, so the source tree
            // stays in place afterwards.
            if (!Directory.Exists(sourceDirectory)) {
                return;
            }
            CopyDirectory(sourceDirectory, destinationDirectory);
        }
        /// <summary>
        /// 移动文件夹，完了以后，删除以前的文件夹
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="destinationDirectory"></param>
        public static void MoveDirectoryAndDelete(string sourceDirectory, string destinationDirectory) {
            if (!Directory.Exists(sourceDirectory)) {
                return;
            }
            CopyDirectory(sourceDirectory, destinationDirectory);

            // Runs only if CopyDirectory returned without throwing, so a failed copy leaves the
            // source intact; true deletes all contents.
            Directory.Delete(sourceDirectory, true);


        }
        /// <summary>
        /// 粘贴文件夹
        /// </summary>
        /// <param name="sourceDirectory">文件夹路径</param>
        /// <param name="destinationDirectory">目标目录</param>
        public static void CopyDirectory(string sourceDirectory, string destinationDirectory) {
            // Each recursion level logs and rethrows, so a failure deep in the tree is logged once
            // per enclosing level on its way to the caller.
            try {


                if (!Directory.Exists(sourceDirectory)) {
                    return;
                }
                if (!Directory.Exists(destinationDirectory)) {
                    Directory.CreateDirectory(destinationDirectory);
                }
                string[] files = Directory.GetFiles(sourceDirectory);
                foreach (string file in files) {
                    string name = Path.GetFileName(file);
                    string dest = Path.Combine(destinationDirectory, name);

                    // Without the overwrite flag, File.Copy throws IOException if the destination
                    // already holds a file of that name, which aborts the copy; files copied
                    // before that stay.
                    File.Copy(file, dest);
                }
                string[] folders = Directory.GetDirectories(sourceDirectory);
                foreach (string folder in folders) {
                    string name = Path.GetFileName(folder);
                    string dest = Path.Combine(destinationDirectory, name);

                    CopyDirectory(folder, dest);
                }
            } catch (Exception e) {
                logger.Error("Copy file error:" + e.Message);
                throw;
            }
        }
        /// <summary>  
        /// 删除文件夹  
        /// </summary>  
        /// <param name="directory"></param>  
        public static void DeleteDirectory(string directory) {
            try {
                if (Directory.Exists(directory)) {
                    // Files are deleted directly and subdirectories by recursion before the final
                    // Directory.Delete. A file that cannot go (for example one marked ReadOnly)
                    // throws, and the catch below only logs it, so the call returns normally with
                    // the tree partly deleted.
                    foreach (string d in Directory.GetFileSystemEntries(directory)) {
                        if (File.Exists(d)) {
                            File.Delete(d);
                        } else {
                            DeleteDirectory(d);
                        }
                    }
                    Directory.Delete(directory, true);
                }
            } catch (Exception e) {
                logger.Error("Delete directory error " + e.Message);
            }
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so a path that never existed also returns
        /// true; any exception (bad path, access denied, file in use) is logged and gives false.
        /// </summary>
        public static bool DeleteFile(string filePath) {
            try {
                File.Delete(filePath);
                if (!File.Exists(filePath)) {
                    return true;
                }
            } catch (Exception e) {
                logger.Error("Delete file error " + e.Message);
            }

            return false;
        }


        /// <summary>
        /// 递归设置隐藏文件夹和文件属性
        /// </summary>
        /// <param name="directory">文件夹路径</param>
        public static void ReclusiveSetAttribute(string directory) {
            try {
                if (!Directory.Exists(directory)) {
                    return;
                }

                // Order is the folder itself, then its direct files, then each subfolder, which is
                // cleared here and again at the start of its own call. An exception is logged as a
                // warning and stops only this level; the parent level goes on with its next
                // folder.
                CancelHiddenDirectory(directory);
                string[] files = Directory.GetFiles(directory);
                foreach (string file in files) {
                    CancelHiddenFile(file);
                }

                string[] folders = Directory.GetDirectories(directory);
                foreach (string folder in folders) {
                    CancelHiddenDirectory(folder);
                    ReclusiveSetAttribute(folder);
                }
            } catch (Exception ex) {
                logger.Warn(ex.Message);
            }
        }
        /// <summary>
        /// 设置文件夹为隐藏
        /// </summary>
        /// <param name="path"></param>
        public static void HiddenDirectory(string path) {
            // There is no existence check, so a missing path throws to the caller; unlike
            // HiddenFile, ReadOnly is not added.
            DirectoryInfo folder = new DirectoryInfo(path);
            File.SetAttributes(path, folder.Attributes | FileAttributes.Hidden);
            logger.Warn(string.Format("Setting Directory [{0}] Attribute...", path));
        }
        /// <summary>
        /// 设置文件属性为隐藏
        /// </summary>
        /// <param name="path"></param>
        public static void HiddenFile(string path) {
            FileInfo file = new FileInfo(path);
            // Keeps existing attributes and adds both flags, e.g. Archive becomes
            // Archive|Hidden|ReadOnly.
            File.SetAttributes(path, file.Attributes | FileAttributes.Hidden | FileAttributes.ReadOnly);
            logger.Warn(string.Format("Setting File [{0}] Attribute...", path));
        }
        /// <summary>
        /// 取消文件夹隐藏属性
        /// </summary>
        /// <param name="path"></param>
        public static void CancelHiddenDirectory(string path) {
            DirectoryInfo folder = new DirectoryInfo(path);
            if (folder.Exists) {
                // Clears both Hidden and ReadOnly and keeps the rest, e.g.
                // Directory|Hidden|ReadOnly becomes Directory; a missing path is skipped without
                // logging.
                File.SetAttributes(path, folder.Attributes & ~FileAttributes.Hidden & ~FileAttributes.ReadOnly);
                logger.Warn(string.Format("Cancelling Directory [{0}] Attribute...", path));
            }
        }
        /// <summary>
        /// 取消文件夹隐藏属性和只读属性
        /// </summary>
        /// <param name="path"></param>
        public static void CancelHiddenFile(string path) {
            FileInfo file = new FileInfo(path);
            if (file.Exists) {
                // Same masking for a file; File.Delete cannot remove a ReadOnly file until this
                // flag is cleared.
                File.SetAttributes(path, file.Attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden);
                logger.Warn(string.Format("Cancelling File [{0}] Attribute...", path));
            }
        }
    }
}
