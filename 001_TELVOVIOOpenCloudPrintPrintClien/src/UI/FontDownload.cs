/*
 * Lets the user fetch the font files that a JSON font map lists but that are not yet on disk. For
 * each font already present, it shows a row with a check mark. On load the form reads the map into
 * listFonts and collects the file names in the font path. Entries with a matching file are marked
 * as downloaded and the rest go into needDownloadFonts. Clicking the button downloads every file
 * of each pending font into the fonts directory over HTTP, with a progress bar and label reporting
 * the percentage, then adds a row for that font. The vertical offset locationY is shared by the
 * load step and the click handler so rows stack one below another.
 */
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using TELVOVIO.OpenCloudPrint.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace TELVOVIO.OpenCloudPrint.PrintClient.UI {
    public class FontDownload : Form {
        #region
        static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);     //i log 对象工厂
        static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);       //log 对象logger
        #endregion
        private System.Windows.Forms.Label label1;
        private Button btnDownload;
        /// <summary>
        /// Target folder for downloads; the constructor creates it if it does not exist.
        /// </summary>
        private string fontsDirectory = AppDomain.CurrentDomain.BaseDirectory + "\\fonts\\";
        /// <summary>
        /// Stays null until ReadFontsMap parses the map; InitialFonts treats null as an empty map.
        /// </summary>
        private List<FontMapEntity> listFonts = null;                                           //字体Ziti.Map list
        private List<string> listDownloadedFonts = new List<string>();          //fonts目录已存在的字体列表 
        /// <summary>
        /// Filled by InitialFonts with entries whose download flag is still 0 and read by
        /// btnDownload_Click, so the Load handler must have run before the button is used.
        /// </summary>
        private List<FontMapEntity> needDownloadFonts = new List<FontMapEntity>();          //待下载字体列表
        private System.Windows.Forms.ProgressBar downloadProgress;
        /// <summary>
        /// Running top offset for the next font row: InitialFonts adds 30 per row,
        /// btnDownload_Click adds 35, and each row also makes the form 25 pixels taller.
        /// </summary>
        private int locationY = 0;                                                                                              //显示下载字体top位置
        private IContainer components = null;


        public FontDownload() {
            InitializeComponent();
            if (!Directory.Exists(fontsDirectory)) {
                Directory.CreateDirectory(fontsDirectory);
            }
        }

        /// <summary>
        /// Streams url into filename in 1024-byte chunks, pumping the message loop between chunks
        /// so the progress bar and label repaint on the UI thread. Errors are handled here with a
        /// message box and are not passed on, so a caller such as btnDownload_Click continues with
        /// its next file.
        /// </summary>
        private void DownloadFile(string url, string filename, string fontName)//下载文件
        {
            downloadProgress.Visible = true;
            // Moves the label near the bottom of the current form height and puts the progress bar
            // just above it, since rows added earlier may have made the form taller.
            label1.Location = new Point(label1.Location.X, this.Height - 60);
            downloadProgress.Location = new Point(downloadProgress.Location.X, label1.Location.Y - 10);
            label1.Visible = true;
            Application.DoEvents();
            float percent = 0;
            Stream st = null;
            Stream so = null;
            try {
                HttpWebRequest Myrq = (HttpWebRequest)HttpWebRequest.Create(url);
                HttpWebResponse myrp = (HttpWebResponse)Myrq.GetResponse();
                long totalBytes = myrp.ContentLength;
                if (downloadProgress != null) {
                    // The bar's range is the byte length the server reports, so Value can be set
                    // directly to the running byte count.
                    downloadProgress.Maximum = (int)totalBytes;
                }
                st = myrp.GetResponseStream();
                so = new FileStream(filename, FileMode.Create);
                long totalDownloadedByte = 0;
                byte[] by = new byte[1024];
                int osize = st.Read(by, 0, by.Length);
                while (osize > 0) {
                    totalDownloadedByte = osize + totalDownloadedByte;
                    Application.DoEvents();
                    so.Write(by, 0, osize);
                    if (downloadProgress != null) {
                        downloadProgress.Value = (int)totalDownloadedByte;
                    }
                    osize = st.Read(by, 0, by.Length);
                    // Worked example: with totalBytes 2048000 and 1024000 bytes read, percent is
                    // 50 and the label shows the font name followed by 50%.
                    percent = (float)totalDownloadedByte / (float)totalBytes * 100;
                    label1.Text = string.Format("{0}下载{1}%", fontName, (int)percent);
                    Application.DoEvents(); //必须加注这句代码，否则label1将因为循环执行太快而来不及显示信息
                }
                // A download that stops short of its length is a failure.
                if (totalBytes > 0 && totalDownloadedByte < totalBytes) {
                    throw new IOException("下载中断");
                }
                label1.Text = "下载完成";
                Application.DoEvents();
                so.Close();
                st.Close();
            } catch (Exception ex) {
                // The streams are closed and the partial file removed, so a later run downloads
                // the font again.
                so?.Close();
                st?.Close();
                File.Delete(filename);
                MessageBox.Show("下载异常：" + ex.Message);
            } finally {
                // Runs on both success and failure, so the label is empty once each file is
                // finished.
                label1.Text = "";
            }
        }

        private void Simhei_Download() {
            string filename = "simhei.ttf";
            string localFile = fontsDirectory + filename;
            if (!File.Exists(localFile)) {
                string url = "https://font-files.example/fonts/simhei.ttf";
                DownloadFile(url, localFile, "黑体");
            } else {
                MessageBox.Show("当前字体已存在");
            }
        }

        private void Simsun_Download() {
            string filename = "simsun.ttc";
            string localFile = fontsDirectory + filename;
            if (!File.Exists(localFile)) {
                string url = "https://font-files.example/fonts/simsun.ttc";
                DownloadFile(url, localFile, "宋体");
            } else {
                MessageBox.Show("当前字体已存在");
            }
        }

        private void MicrosoftYaHei_Download() {
            string filename = "msyh.ttc";
            string filenameBd = "msyhbd.ttc";
            string localFile = fontsDirectory + filename;
            if (!File.Exists(localFile) && !File.Exists(fontsDirectory + filenameBd)) {
                string url = "https://font-files.example/fonts/msyh.ttc";
                DownloadFile(url, localFile, "微软雅黑");
                url = "https://font-files.example/fonts/msyhbd.ttc";
                DownloadFile(url, fontsDirectory + filenameBd, "微软雅黑粗体");
            } else {
                MessageBox.Show("当前字体已存在");
            }
        }

        private void HWXK_Download() {
            string filename = "STXINGKA.TTF";
            string localFile = fontsDirectory + filename;
            if (!File.Exists(localFile)) {
                string url = "https://font-files.example/fonts/STXINGKA.TTF";
                DownloadFile(url, localFile, "华文行楷");
            } else {
                MessageBox.Show("当前字体已存在");
            }
        }
        /// <summary>
        /// Hides the button first so it cannot be clicked again mid-download, then downloads every
        /// file of each pending font in map order and adds that font's row. The row is added even
        /// if a file failed, because DownloadFile reports failures itself.
        /// </summary>
        private void btnDownload_Click(object sender, EventArgs e)
        {
            btnDownload.Visible = false;
            for (int i = 0; i < needDownloadFonts.Count; i++) {
                foreach (string ttf in needDownloadFonts[i].ttfs) {
                    Font_Download(needDownloadFonts[i].fontName, ttf);
                }
                DisplayDownloadFont(needDownloadFonts[i].fontName, locationY);
                locationY += 35;
            }

            // After the loop the form shows the same all-downloaded message that InitialFonts
            // shows when nothing is pending.
            downloadProgress.Visible = false;
            label1.Text = "模板字体全部已下载";
            label1.Font = new Font("微软雅黑", 9, FontStyle.Bold);
            label1.ForeColor = Color.Red;
            label1.Location = new Point(label1.Location.X, this.Height - 60);
        }

        /// <summary>
        /// 字体下载
        /// </summary>
        private void Font_Download(string fontName, string ttf) {
            string filename = ttf;
            string localFile = fontsDirectory + filename;
            // Files already present are skipped, so running again after a partial failure fetches
            // only the missing files.
            if (!File.Exists(localFile)) {
                // The base comes from the FontServerUrl app setting, with a built-in base as
                // fallback; the file name is appended directly, so the setting must end with a
                // path separator.
                string url = (System.Configuration.ConfigurationManager.AppSettings["FontServerUrl"] ?? "https://font-files.example/fonts/") + ttf;
                // A file name containing "bd." is labelled as bold: for example, msyhbd.ttc under
                // the font 微软雅黑 shows as 微软雅黑[粗体]. Only the local parameter changes, so the suffix
                // does not carry over to the next file.
                if (ttf.Contains("bd."))
                {
                    fontName += "[粗体]";
                }
                DownloadFile(url, localFile, fontName);
            }
        }

        /// <summary>
        /// Order matters: the map and the list of local files must both be read before InitialFonts
        /// compares them.
        /// </summary>
        private void FontDownload_Load(object sender, EventArgs e)
        {
            ReadFontsMap();
            GetDownloadedFonts();
            InitialFonts();
        }

        private void ReadFontsMap() {
            // A null path is passed as an empty string. An empty map leaves listFonts null, and a
            // parse error is only logged, which also leaves it null.
            string mapJson = FileHelper.GetContentByPath(AppManagementInfo.GetFontsMap ?? "");
            if (!string.IsNullOrEmpty(mapJson)) {
                try {
                    listFonts = JsonConvert.DeserializeObject<List<FontMapEntity>>(mapJson);
                } catch (Exception ex) {
                    logger.Error("Read font map error:" + ex.Message);
                }
            }
        }
        private void GetDownloadedFonts() {
            // Collects the file names in AppManagementInfo.GetFontPath, which InitialFonts matches
            // by exact name against each entry's ttfs.
            DirectoryInfo dir = new DirectoryInfo(AppManagementInfo.GetFontPath);
            FileSystemInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files) {
                listDownloadedFonts.Add(file.Name ?? "");
            }
        }

        private void InitialFonts() {
            if (listFonts != null) {
                for (int i = 0; i < listFonts.Count; i++) {
                    foreach (string ttf in listFonts[i].ttfs) {
                        // An entry counts as downloaded as soon as any one of its files is
                        // present; the break stops its row from being added twice.
                        if (listDownloadedFonts.Contains(ttf)) {
                            listFonts[i].download = 1;
                            DisplayDownloadFont(listFonts[i].fontName, locationY);
                            locationY += 30;
                            break;
                        }
                    }
                }
            }
            // Entries still at download 0 become the pending list. With no map this list is empty
            // and the form goes straight to the all-downloaded state.
            needDownloadFonts = (listFonts ?? new List<FontMapEntity>()).Where(x => x.download == 0).ToList<FontMapEntity>();
            if (needDownloadFonts == null || needDownloadFonts.Count == 0) {
                btnDownload.Visible = false;
                label1.Text = "模板字体全部已下载";
                label1.Font = new Font("微软雅黑", 9, FontStyle.Bold);
                label1.ForeColor = Color.Red;
                label1.Visible = true;
                label1.Location = new Point(label1.Location.X, this.Height - 60);
            } else {
                label1.Visible = false;
                btnDownload.Visible = true;
                // The button is placed 80 pixels above the bottom because the form height has
                // already grown by the rows added above it.
                btnDownload.Location = new Point(btnDownload.Location.X, this.Height - 80);
            }
        }

        /// <summary>
        /// Adds a label drawn with a Font built from the font name and a check-mark image 5 pixels
        /// to its right at the given offset. It then grows the form by 25 pixels so the bottom
        /// controls stay below the rows. Control names are derived from the font name.
        /// </summary>
        private void DisplayDownloadFont(string fontName, int locationY) {
            Label lbl = new Label();
            lbl.Text = fontName;
            lbl.Name = "btn" + fontName;
            lbl.Width = 70;
            lbl.Location = new Point(40, 18 + locationY);
            lbl.Font = new Font(fontName, 11);
            this.Controls.Add(lbl);

            PictureBox pb = new PictureBox();
            pb.Name = "pb" + fontName;
            pb.Location = new Point(lbl.Width + 45, 15 + locationY);
            pb.Size = new Size(20, 20);
            pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.Image = TELVOVIO.OpenCloudPrint.PrintClient.Properties.Resources.done;//右对齐显示
            this.Controls.Add(pb);
            this.Height += 25;
            Application.DoEvents();
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the label and progress bar start hidden, and the button click and form
        /// Load events are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.btnDownload = new System.Windows.Forms.Button();
            this.downloadProgress = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 69);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(155, 16);
            this.label1.TabIndex = 5;
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label1.Visible = false;
            // 
            // btnDownload
            // 
            this.btnDownload.Location = new System.Drawing.Point(33, 12);
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Size = new System.Drawing.Size(103, 30);
            this.btnDownload.TabIndex = 6;
            this.btnDownload.Text = "字体下载";
            this.btnDownload.UseVisualStyleBackColor = true;
            this.btnDownload.Click += new System.EventHandler(this.btnDownload_Click);
            // 
            // downloadProgress
            // 
            this.downloadProgress.Location = new System.Drawing.Point(12, 56);
            this.downloadProgress.Name = "downloadProgress";
            this.downloadProgress.Size = new System.Drawing.Size(151, 10);
            this.downloadProgress.TabIndex = 10;
            this.downloadProgress.Visible = false;
            // 
            // FontDownload
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(179, 73);
            this.Controls.Add(this.btnDownload);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.downloadProgress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FontDownload";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "字体下载";
            this.Load += new System.EventHandler(this.FontDownload_Load);
            this.ResumeLayout(false);

        }
    }
}
