/*
 * Builds the window in code: a Tools menu whose items open three dialogs modally or close the
 * window, and a label showing the configured WebApiOwinHostAddress under a running-service
 * message.
 */
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace TELVOVIO.OpenCloudPrint.PrintClient.UI
{
    /// <summary>
    /// The main window: its menu opens the dialogs, and closing it ends the program.
    /// </summary>
    public class MainForm : Form
    {
        public MainForm()
        {
            var menu = new MenuStrip();
            var tools = new ToolStripMenuItem("工具");
            tools.DropDownItems.Add("字体下载", null, (s, e) => OpenDialog(new FontDownload()));
            tools.DropDownItems.Add("本地资源清理", null, (s, e) => OpenDialog(new LocalResourcesRefreshForm()));
            tools.DropDownItems.Add("问题反馈", null, (s, e) => OpenDialog(new CommitBug()));
            tools.DropDownItems.Add(new ToolStripSeparator());
            tools.DropDownItems.Add("退出", null, (s, e) => Close());
            menu.Items.Add(tools);
            MainMenuStrip = menu;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "打印服务运行中\n" + ConfigurationManager.AppSettings["WebApiOwinHostAddress"]
            });
            // Added after the filling label, so the menu docks first at the top and the label
            // fills only the space below.
            Controls.Add(menu);
            ClientSize = new Size(360, 160);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "OpenCloudPrint";
        }

        private void OpenDialog(Form dialog)
        {
            // ShowDialog does not dispose a form on close, so each fresh dialog is disposed here.
            using (dialog)
            {
                dialog.ShowDialog(this);
            }
        }
    }
}
