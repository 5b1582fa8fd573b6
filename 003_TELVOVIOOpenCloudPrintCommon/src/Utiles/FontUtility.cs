/*
 * Creates System.Drawing fonts for rendering and prefers font files in the application's own
 * "fonts" folder over fonts installed on the system. CreateFont maps a few display names to file
 * names and loads that file through a PrivateFontCollection when it exists; otherwise it asks GDI+
 * for the font by name. While it checks and loads the file it holds the read side of a static
 * ReaderWriterLockSlim. InstalledFontNames and CheckFont query the system's
 * InstalledFontCollection, and IsFontSupportsChinese tests whether GDI+ substitutes another family
 * for a name. Win32 imports let InstallFont copy a font into the Windows fonts directory and
 * register it.
 */
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Font = System.Drawing.Font;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles
{
    public class FontUtility
    {
        // Logging
        private static ILogFactory log4NetFactory =
            new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\log4net.config"));

        /// <summary>
        /// In a static field initializer, GetCurrentMethod is the type initializer, so its
        /// DeclaringType names this class as the logger source.
        /// </summary>
        private static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// WriteProfileString writes to the win.ini "fonts" section, where InstallFont records the
        /// installed file so the font stays registered.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WriteProfileString", SetLastError = true)]
        private static extern int WriteProfileString(string lpszSection, string lpszKeyName, string lpszString);

        /// <summary>
        ///     字体变化的时候，通知所有的窗口字体已经修改
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="Msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("USER32.DLL")]
        public static extern int SendMessage(int hWnd, uint Msg, int wParam, int lParam);

        [DllImport("gdi32")]
        public static extern int AddFontResource(string lpFileName);

        /// <summary>
        /// Does nothing when a file with the same name already exists in %WINDIR%\fonts, even if
        /// its contents differ. Otherwise it copies the file there, adds it for the current session
        /// with AddFontResource, and records it under the "fonts" section. Example: ...\abc.ttf
        /// becomes %WINDIR%\fonts\abc.ttf with key "abc(TrueType)" and value "abc.ttf".
        /// </summary>
        private void InstallFont(string fontPath)
        {
            var fontName = Path.GetFileName(fontPath);
            var baseFontName = Path.GetFileNameWithoutExtension(fontPath);
            var SystemFontPath = Environment.GetEnvironmentVariable("WINDIR") + "\\fonts";
            var newFontPath = SystemFontPath + "\\" + fontName;
            if (!File.Exists(newFontPath))
            {
                File.Copy(fontPath, newFontPath);
                AddFontResource(newFontPath);
                WriteProfileString("fonts", baseFontName + "(TrueType)", fontName);
            }
        }

        /// <summary>
        /// Static and shared by every thread; CreateFont takes only the read side, so concurrent
        /// CreateFont calls do not block one another.
        /// </summary>
        private static ReaderWriterLockSlim fontLock = new ReaderWriterLockSlim();
        #region 字体下载
        /// <summary>
        /// 下载字体文件
        /// </summary>
        /// <param name="ttfName"></param>
        public static void DownloadFonts(string ttfName)
        {
            // Creates the application's fonts folder, where CreateFont looks for files, if it is
            // not there yet.
            var fontPath = AppDomain.CurrentDomain.BaseDirectory + @"\fonts";
            if (!Directory.Exists(fontPath))
            {
                Directory.CreateDirectory(fontPath);
            }
            var url = $"https://app-download.example/appSettings/fontsconfig.txt";
        }
        public static List<FontNameAndFileName> InstalledFontNames()
        {
            // Each entry gets only FontName; FontFileName stays null.
            var fonts = new InstalledFontCollection();
            var fontFamilies = fonts.Families;
            var list = new List<FontNameAndFileName>();
            for (int i = 0, count = fontFamilies.Length; i < count; i++)
            {
                FontNameAndFileName fontNameAndFileName = new FontNameAndFileName();
                fontNameAndFileName.FontName = fontFamilies[i].Name;
                list.Add(fontNameAndFileName);
            }
            return list;
        }
        #endregion
        /// <summary>
        /// 创建Font
        /// </summary>
        /// <param name="fontName"></param>
        /// <param name="emSize"></param>
        /// <param name="fontStyle"></param>
        /// <returns></returns>
        public static Font CreateFont(string fontName, float emSize, FontStyle fontStyle = FontStyle.Regular)
        {
            System.Drawing.Font font;
            string ttfFontName = fontName;
            // Maps known display names to file names in the application's fonts folder; for the
            // two YaHei names, Bold selects the bold file. Any other name is used as a file name
            // unchanged, so "Arial" looks for a file named "Arial" with no extension. Such a file
            // usually does not exist, so the call falls through to creating the font by name.
            switch (fontName)
            {
                case "黑体":
                    ttfFontName = "simhei.ttf";
                    break;
                case "新宋体":
                case "宋体":
                    ttfFontName = "simsun.ttc";
                    break;
                case "华文行楷":
                    ttfFontName = "STXINGKA.TTF";
                    break;
                case "微软雅黑":
                case "Microsoft YaHei UI":
                    if (fontStyle == System.Drawing.FontStyle.Bold)
                    {
                        ttfFontName = "msyhbd.ttc";
                    }
                    else
                    {
                        ttfFontName = "msyh.ttc";
                    }
                    break;
                default:
                    break;
            }
            try
            {
                // The read lock covers both the existence check and the file load.
                fontLock.EnterReadLock();
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\fonts\\" + ttfFontName))
                {
                    // Each call builds a new collection. Families[0] is the first family in the
                    // file, so only the first face of a .ttc collection is used.
                    PrivateFontCollection pfc = new PrivateFontCollection();
                    pfc.AddFontFile(AppDomain.CurrentDomain.BaseDirectory + "\\fonts\\" + ttfFontName);
                    // GDI+ throws ArgumentException when the loaded family does not support the
                    // requested style; the catch rethrows it to the caller.
                    font = new Font(pfc.Families[0], emSize, fontStyle);
                }
                else
                {
                    // The fallback uses the original display name with the requested style. GDI+
                    // substitutes a default family when the name is not installed.
                    font = new Font(fontName, emSize, fontStyle);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // Runs on every path, including the rethrow, so the read lock is always released.
                fontLock.ExitReadLock();
            }
            return font;
        }

        /// <summary>
        /// 判断操作系统是否安装了此字体
        /// </summary>
        /// <param name="fontName">需要判断的字体名称</param>
        /// <returns></returns>
        public static bool IsFontSupportsChinese(string fontName)
        {
            try
            {
                using (Font font = new Font(fontName, 10))
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    string testString = "中文内容测试字体";
                    // The result is true only when GDI+ kept the requested family name (compared
                    // case-insensitively) and measured a non-empty size for the fixed test string.
                    // Any exception gives false.
                    SizeF size = g.MeasureString(testString, font);
                    // GDI+ substitutes another family for a name that is not installed.
                    return font.Name.Equals(fontName, StringComparison.OrdinalIgnoreCase) && size.Width > 0 && size.Height > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 同步方法：检查指定字体是否安装
        /// </summary>
        /// <param name="familyName">字体名称</param>
        /// <param name="fontStyle">字体样式</param>
        /// <returns></returns>
        public static bool CheckFont(string familyName, FontStyle fontStyle = FontStyle.Regular)
        {
            // Needs an exact, case-sensitive family name. The first match decides the result
            // through IsStyleAvailable, and no match gives false.
            var fonts = new InstalledFontCollection();
            var fontFamilies = fonts.Families;
            foreach (var font in fontFamilies)
            {
                if (font.Name.Equals(familyName))
                {
                    return font.IsStyleAvailable(fontStyle);
                }
            }
            return false;
        }
    }
    #region 字体属性类
    /// <summary>
    /// Pairs a family name with its file name; InstalledFontNames fills in only the name.
    /// </summary>
    public class FontNameAndFileName
    {
        public string FontName { get; set; }

        public string FontFileName { get; set; }
    }
    #endregion
}
