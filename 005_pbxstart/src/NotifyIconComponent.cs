/*
 * Wraps a Windows Forms tray icon for the WPF app, with a context menu holding check-for-update,
 * about and exit items. Clicks are passed on to the public OnOpenMainView, CheckNewVer and
 * OnCloseApp delegates. The exit and update handlers call their delegates directly, so these must
 * be assigned before those items are clicked. Icon clicks test OnOpenMainView for null first. The
 * parameterless constructor takes its texts from WPF resources; in RMS mode it hides the about and
 * update items and swaps the tooltip and icon. ShowTip and ChangeIcon let the owner show balloon
 * tips and switch to an exception icon.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows;

namespace pbxstart
{
    public class NotifyIconComponent : System.ComponentModel.Component
    {
        //主程序打开事件
        public EventHandler OnOpenMainView;
        //关闭程序事件
        public EventHandler OnCloseApp;

        /// <summary>
        /// Holds the about dialog while it is open, so a second About click activates that dialog
        /// instead of opening another.
        /// </summary>
        private MessageDlg VmsgDlg;
        //检查是否有新版本
        public EventHandler CheckNewVer;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon taskNotifyIcon;
        private System.Windows.Forms.ContextMenuStrip taskContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem Aboutpbxstart;
        private System.Windows.Forms.ToolStripMenuItem CloseApp;
        private System.Windows.Forms.ToolStripMenuItem CheckVersionNew;

        public NotifyIconComponent()
        {
            //初始化组件
            InitializeComponent();
            this.taskNotifyIcon.Visible = true;
            //绑定右键事件
            this.CloseApp.Click += this.CloseAppClick;
            this.Aboutpbxstart.Click += this.AboutpbxstartClick;
            this.CheckVersionNew.Click += this.CheckNewVersionClick;
            this.taskNotifyIcon.Text = System.Windows.Application.Current.FindResource("strAppName").ToString();
            this.CloseApp.Text = System.Windows.Application.Current.FindResource("strExit").ToString();
            this.Aboutpbxstart.Text = System.Windows.Application.Current.FindResource("strAbout").ToString();
            this.CheckVersionNew.Text = System.Windows.Application.Current.FindResource("strRemd40").ToString();

            if (App.RMS)
            {
                Aboutpbxstart.Visible = false;
                CheckVersionNew.Visible = false;
                taskNotifyIcon.Text = "RMS";
                System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NotifyIconComponent));
                this.taskNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("pbxrecordRMS")));
            }
        }
        /// <summary>
        /// Registers with the container and builds the controls, but skips the event wiring,
        /// localised texts and RMS handling of the parameterless constructor.
        /// </summary>
        public NotifyIconComponent(System.ComponentModel.IContainer container)
        {
            ///
            /// Required for Windows.Forms Class Composition Designer support
            ///
            container.Add(this);

            //初始化组件
            InitializeComponent();
        }

        /// <summary>
        /// 鼠标左键打开主页面
        /// </summary>
        private void OpenMainViewClick(object sender,
                                       System.Windows.Forms.MouseEventArgs e)
        {
            // Any button except the right one opens the main view; the right button is left to the
            // context menu.
            if (e.Button == MouseButtons.Right)
                return;
            if (this.OnOpenMainView != null)
            {
                this.OnOpenMainView(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 任务栏显示消息
        /// </summary>
        public void ShowTip(string msg, string tipTitle = "Tip")
        {
            // The balloon is requested for 3000 ms with the info icon.
            taskNotifyIcon.ShowBalloonTip(3000, tipTitle, msg, ToolTipIcon.Info);
        }
        /// <summary>
        /// 鼠标右键关于，显示程序版本
        /// </summary>
        private void AboutpbxstartClick(object sender, EventArgs e)
        {
            // VmsgDlg is non-null only while ShowDialog is running, because it is reset to null
            // once the dialog closes.
            if (VmsgDlg == null) {
                VmsgDlg = new MessageDlg(System.Windows.MessageBoxImage.Asterisk, MessageBoxButton.OK);
                VmsgDlg.Title = System.Windows.Application.Current.FindResource("strAbout").ToString();

            } else {
                VmsgDlg.Activate();
                return;
            }
            // Both version numbers are literals written into the text, not read from the assembly.
            VmsgDlg.Message = string.Format("{0}\t{1}\n{2}\t{3}",System.Windows.Application.Current.FindResource("strVersion0").ToString(), "2.3.27", System.Windows.Application.Current.FindResource("strVersion1").ToString(), "1.0.9");
            VmsgDlg.ShowDialog();
            VmsgDlg = null;
        }
             

        /// <summary>
        /// 鼠标右键关闭程序
        /// </summary>
        private void CloseAppClick(object sender, EventArgs e)
        {
            this.OnCloseApp(this, EventArgs.Empty);
        }

        /// <summary>
        ///变更异常状态的图标
        /// </summary>
        public void ChangeIcon()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NotifyIconComponent));
            // The icon is loaded from this component's own resources under the key "exception".
            this.taskNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("exception")));
        }


        private void CheckNewVersionClick(object sender, EventArgs e)
        {
            CheckNewVer(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the container also disposes the tray icon and its context menu, which were
            // both created inside it.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tray icon and the menu in update, about, exit order; the parameterless
        /// constructor overwrites the default texts set here with localised resource strings.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NotifyIconComponent));
            this.taskNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.taskContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.CheckVersionNew = new System.Windows.Forms.ToolStripMenuItem();
            this.Aboutpbxstart = new System.Windows.Forms.ToolStripMenuItem();
            this.CloseApp = new System.Windows.Forms.ToolStripMenuItem();
            this.taskContextMenuStrip.SuspendLayout();
            // 
            // taskNotifyIcon
            // 
            this.taskNotifyIcon.ContextMenuStrip = this.taskContextMenuStrip;
            this.taskNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("taskNotifyIcon.Icon")));
            this.taskNotifyIcon.Text = "pbxrecord";
            this.taskNotifyIcon.Visible = true;
            this.taskNotifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OpenMainViewClick);
            // 
            // taskContextMenuStrip
            // 
            this.taskContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CheckVersionNew,
            this.Aboutpbxstart,
            this.CloseApp});
            this.taskContextMenuStrip.Name = "taskContextMenuStrip";
            this.taskContextMenuStrip.Size = new System.Drawing.Size(182, 70);
            // 
            // CheckVersionNew
            // 
            this.CheckVersionNew.Name = "CheckVersionNew";
            this.CheckVersionNew.Size = new System.Drawing.Size(181, 22);
            this.CheckVersionNew.Text = "CheckVersionNew";
            // 
            // Aboutpbxstart
            // 
            this.Aboutpbxstart.Name = "Aboutpbxstart";
            this.Aboutpbxstart.Size = new System.Drawing.Size(181, 22);
            this.Aboutpbxstart.Text = "Aboutpbxstart";
            // 
            // CloseApp
            // 
            this.CloseApp.Name = "CloseApp";
            this.CloseApp.Size = new System.Drawing.Size(181, 22);
            this.CloseApp.Text = "CloseApp";
            this.taskContextMenuStrip.ResumeLayout(false);
        }
    }


}
