/*
 * Checks font lookup and the auto-start entry. A simhei.ttf in the program's fonts folder serves
 * the name 黑体, and without it an installed family is used. The per-user Run registry value is set
 * and removed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.Common
{
    public class FontAndStartupTests
    {
        [Fact]
        public void CreateFontTakesTheProgramsFontFileAndFallsBackWithoutIt()
        {
            var fonts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fonts");
            Directory.CreateDirectory(fonts);
            var file = Path.Combine(fonts, "simhei.ttf");
            // A DejaVu file under that name makes it plain whether the file was used, since its
            // own family name comes back.
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf", file, true);
            try
            {
                Assert.Equal("DejaVu Serif", FontUtility.CreateFont("黑体", 12).FontFamily.Name);
            }
            finally
            {
                // The file is deleted in finally so a failure cannot leave it behind to change the
                // fallback check below.
                File.Delete(file);
            }
            var fallback = FontUtility.CreateFont("黑体", 12);
            // Without the file the name resolves to some other family, but the requested size is
            // kept.
            Assert.NotEqual("DejaVu Serif", fallback.FontFamily.Name);
            Assert.Equal(12, fallback.Size);
            var bold = FontUtility.CreateFont("DejaVu Serif", 11, FontStyle.Bold);
            Assert.Equal(new object[] { "DejaVu Serif", 11f, FontStyle.Bold }, new object[] { bold.FontFamily.Name, bold.Size, bold.Style });
            Assert.Equal(FontStyle.Italic, FontUtility.CreateFont("DejaVu Sans", 12, FontStyle.Italic).Style);
            // An installed CJK font reports Chinese support, and an unknown name reports none
            // rather than throwing.
            Assert.True(FontUtility.IsFontSupportsChinese("WenQuanYi Zen Hei"));
            Assert.False(FontUtility.IsFontSupportsChinese("NoSuchFont"));
        }

        [Fact]
        public void AutoStartupSetsAndClearsItsRunValue()
        {
            const string run = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            AutoStartup.StartupByCurrentUser(true);
            // The value holds the executable's path. Turning startup off removes the value rather
            // than blanking it.
            Assert.Equal(Application.ExecutablePath, Registry.CurrentUser.OpenSubKey(run).GetValue("OpenCloudPrintClient"));
            AutoStartup.StartupByCurrentUser(false);
            Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("OpenCloudPrintClient"));
        }
    }
}
