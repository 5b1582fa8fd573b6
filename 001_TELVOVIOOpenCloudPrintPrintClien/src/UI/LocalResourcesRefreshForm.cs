/*
 * Deletes local data kept by the print client, one checkbox per kind, when the clear button is
 * pressed. Cache entries for templates and images, the template directory, the image directory,
 * the preview folder and older error and info log files are each handled only if their box is
 * checked, in that order. Cache, templates and previews are checked by default; images and logs
 * are not.
 */
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Common.Utiles;
using TELVOVIO.OpenCloudPrint.Interfaces;
using TELVOVIO.OpenCloudPrint.Logging.Log4Net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TELVOVIO.OpenCloudPrint.PrintClient.UI {
    public class LocalResourcesRefreshForm : Form {
        #region
        static ILogFactory log4NetFactory = new Log4NetFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Config\log4net.config"), AppDescriptor.AppName);     //i log 对象工厂
        static ILog logger = log4NetFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);       //log 对象logger
        #endregion
        private CheckBox cbCache;
        private CheckBox cbLocalTemplate;
        private CheckBox cbLocalPic;
        private Button btnClear;
        private CheckBox cbPreviewPic;
        private CheckBox cbHistoryLog;
        private IContainer components = null;

        public LocalResourcesRefreshForm() {
            InitializeComponent();
        }

        /// <summary>
        /// The steps run in sequence inside one try block, so an exception stops every later step,
        /// shows the reason and leaves the form open, while earlier deletions remain done. On
        /// success the form closes.
        /// </summary>
        private void btnClear_Click(object sender, EventArgs e) {
            try {
                if (cbCache.Checked) {
                    logger.Info("Begin clear cache 》》");
                    List<KeyValuePair<string, object>> caches = CachUtile.GetAll();
                    foreach (KeyValuePair<string, object> item in caches) {
                        // Only keys containing "template_" or "img_" are removed; all other cache
                        // entries are kept.
                        if (item.Key.Contains("template_") || item.Key.Contains("img_")) {
                            CachUtile.Delete(item.Key);
                            logger.Info(">> " + item.Key);
                        }
                    }
                    logger.Info("Cache clear finish.");
                }
                if (cbLocalTemplate.Checked) {
                    var fileTemplatePath = AppManagementInfo.GetResourceTemplate;
                    if (Directory.Exists(fileTemplatePath)) {
                        logger.Info("Begin clear local template files 》》");
                        DirectoryInfo dir = new DirectoryInfo(fileTemplatePath);
                        // The logged count is taken before deletion and covers only top-level
                        // files, not files in subfolders that the recursive delete also removes.
                        var fileLen = dir.GetFiles().Length;
                        dir.Delete(true);
                        logger.Info(string.Format("Local template files clear finished [{0}]  ", fileLen));
                    }
                    // Called whether or not the directory existed, after the files are gone.
                    TemplateProcess.InitialCacheList();
                }

                if (cbLocalPic.Checked) {
                    var fileImagePath = AppManagementInfo.GetResourceImage;
                    if (Directory.Exists(fileImagePath)) {
                        logger.Info("Clear local pictures resources》》");
                        DirectoryInfo dir = new DirectoryInfo(fileImagePath);
                        var fileLen = dir.GetFiles().Length;
                        dir.Delete(true);
                        logger.Info(string.Format("Local pictures resources clear finished [{0}] ", fileLen));
                    }
                }

                // The preview folder sits under the application base directory rather than at a
                // path from AppManagementInfo.
                if (cbPreviewPic.Checked) {
                    var preview = AppDomain.CurrentDomain.BaseDirectory + "\\Preview\\";
                    if (Directory.Exists(preview)) {
                        logger.Info("Clear local preview pictures》》");
                        DirectoryInfo dir = new DirectoryInfo(preview);
                        var fileLen = dir.GetFiles().Length;
                        dir.Delete(true);
                        logger.Info(string.Format("Local pictures clear finished [{0}]  ", fileLen));
                    }
                }

                if (cbHistoryLog.Checked) {
                    // A log file is kept only if its name equals today's date formatted as
                    // yyyyMMdd, with no extension; every other file in the folder is deleted.
                    var logName = DateTime.Now.ToString("yyyyMMdd");
                    var errorDir = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\Error\\";
                    if (Directory.Exists(errorDir)) {
                        logger.Info("Local error log clear》》");
                        DirectoryInfo dir = new DirectoryInfo(errorDir);
                        int logLen = 0;
                        foreach (var fl in dir.GetFiles()) {
                            if (!fl.Name.Equals(logName)) {
                                fl.Delete();
                                logLen++;
                            }
                        }

                        logger.Info(string.Format("Error log clear finish [{0}] ", logLen));
                    }
                    // The info log folder gets the same treatment as the error folder,
                    // independently of whether the error folder existed.
                    var infoDir = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\Info\\";
                    if (Directory.Exists(infoDir)) {
                        logger.Info("Local info log clear》》");
                        DirectoryInfo dir = new DirectoryInfo(infoDir);
                        int logLen = 0;
                        foreach (var fl in dir.GetFiles()) {
                            if (!fl.Name.Equals(logName)) {
                                fl.Delete();
                                logLen++;
                            }
                        }
                        logger.Info(string.Format("Info log clear finish [{0}] ", logLen));
                    }
                }
                MessageBox.Show("清理完成。");
                this.Close();
            } catch (Exception ex) {
                MessageBox.Show("清理失败，原因:" + ex.Message);
            }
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
        /// Designer layout; the Checked defaults set here decide which kinds are cleared when the
        /// user changes nothing.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LocalResourcesRefreshForm));
            this.cbCache = new System.Windows.Forms.CheckBox();
            this.cbLocalTemplate = new System.Windows.Forms.CheckBox();
            this.cbLocalPic = new System.Windows.Forms.CheckBox();
            this.btnClear = new System.Windows.Forms.Button();
            this.cbPreviewPic = new System.Windows.Forms.CheckBox();
            this.cbHistoryLog = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // cbCache
            // 
            this.cbCache.AutoSize = true;
            this.cbCache.Checked = true;
            this.cbCache.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbCache.Location = new System.Drawing.Point(22, 12);
            this.cbCache.Name = "cbCache";
            this.cbCache.Size = new System.Drawing.Size(72, 16);
            this.cbCache.TabIndex = 0;
            this.cbCache.Text = "缓存清理";
            this.cbCache.UseVisualStyleBackColor = true;
            // 
            // cbLocalTemplate
            // 
            this.cbLocalTemplate.AutoSize = true;
            this.cbLocalTemplate.Checked = true;
            this.cbLocalTemplate.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbLocalTemplate.Location = new System.Drawing.Point(22, 34);
            this.cbLocalTemplate.Name = "cbLocalTemplate";
            this.cbLocalTemplate.Size = new System.Drawing.Size(96, 16);
            this.cbLocalTemplate.TabIndex = 1;
            this.cbLocalTemplate.Text = "本地模板文件";
            this.cbLocalTemplate.UseVisualStyleBackColor = true;
            // 
            // cbLocalPic
            // 
            this.cbLocalPic.AutoSize = true;
            this.cbLocalPic.Location = new System.Drawing.Point(22, 100);
            this.cbLocalPic.Name = "cbLocalPic";
            this.cbLocalPic.Size = new System.Drawing.Size(96, 16);
            this.cbLocalPic.TabIndex = 2;
            this.cbLocalPic.Text = "本地图片logo";
            this.cbLocalPic.UseVisualStyleBackColor = true;
            // 
            // btnClear
            // 
            this.btnClear.Location = new System.Drawing.Point(22, 127);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(72, 23);
            this.btnClear.TabIndex = 3;
            this.btnClear.Text = "清理";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // cbPreviewPic
            // 
            this.cbPreviewPic.AutoSize = true;
            this.cbPreviewPic.Checked = true;
            this.cbPreviewPic.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbPreviewPic.Location = new System.Drawing.Point(22, 56);
            this.cbPreviewPic.Name = "cbPreviewPic";
            this.cbPreviewPic.Size = new System.Drawing.Size(72, 16);
            this.cbPreviewPic.TabIndex = 4;
            this.cbPreviewPic.Text = "预览图片";
            this.cbPreviewPic.UseVisualStyleBackColor = true;
            // 
            // cbHistoryLog
            // 
            this.cbHistoryLog.AutoSize = true;
            this.cbHistoryLog.Location = new System.Drawing.Point(22, 78);
            this.cbHistoryLog.Name = "cbHistoryLog";
            this.cbHistoryLog.Size = new System.Drawing.Size(96, 16);
            this.cbHistoryLog.TabIndex = 5;
            this.cbHistoryLog.Text = "历史打印日志";
            this.cbHistoryLog.UseVisualStyleBackColor = true;
            // 
            // LocalResourcesRefreshForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(135, 162);
            this.Controls.Add(this.cbHistoryLog);
            this.Controls.Add(this.cbPreviewPic);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.cbLocalPic);
            this.Controls.Add(this.cbCache);
            this.Controls.Add(this.cbLocalTemplate);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "LocalResourcesRefreshForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "本地资源清理";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
