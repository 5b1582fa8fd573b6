using System.Windows.Forms;

namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    public partial class CommitBug : Form
    {
        public CommitBug()
        {
            InitializeComponent();
        }

        private void buttonCommitBug_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void CommitBug_Load(object sender, System.EventArgs e)
        {           
            Common.LanguageHelper.SetLang(this, typeof(CommitBug));
        }
    }
}
namespace TELVOVIO.OpenCloudPrint.PrintClient
{
    partial class CommitBug
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CommitBug));
            this.label1 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.buttonCommitBug = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // textBox1
            // 
            resources.ApplyResources(this.textBox1, "textBox1");
            this.textBox1.Name = "textBox1";
            // 
            // buttonCommitBug
            // 
            resources.ApplyResources(this.buttonCommitBug, "buttonCommitBug");
            this.buttonCommitBug.Name = "buttonCommitBug";
            this.buttonCommitBug.UseVisualStyleBackColor = true;
            this.buttonCommitBug.Click += new System.EventHandler(this.buttonCommitBug_Click);
            // 
            // CommitBug
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonCommitBug);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.Name = "CommitBug";
            this.Load += new System.EventHandler(this.CommitBug_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button buttonCommitBug;

    }
}
