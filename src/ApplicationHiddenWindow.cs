/*
 * Provides a Windows Forms window that is never shown, whose handle receives private messages that
 * activate or exit the application, or, in dev builds only, throw to simulate a crash.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Permissions;

namespace Desktop
{
    public class ApplicationHiddenWindow : Form
    {
        private ApplicationHiddenWindow _instance;
        private System.ComponentModel.IContainer components;

        public ApplicationHiddenWindow()
        {
            InitializeComponent();
        }

        [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Win32.WM_ACTIVATE_JALTETRA)
            {
                ApplicationController.Instance.Activate();
            }
            else if (m.Msg == Win32.WM_EXIT_JALTETRA)
            {
                ApplicationController.Instance.Exit();
            }
            else if (m.Msg == Win32.WM_CRASH_JALTETRA && Build.IsDevBuild())
            {
                throw new Exception();
            }
            // Every message, handled or not, still goes to the base window procedure.
            base.WndProc(ref m);
        }

        protected override void SetVisibleCore(bool value)
        {
            // On the first visibility change the native handle is created so messages can arrive,
            // then the form is forced invisible whatever value was requested.
            if (_instance == null)
            {
                CreateHandle();
                _instance = this;
            }
            base.SetVisibleCore(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(12, 25);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(274, 229);
            this.Name = "ApplicationHiddenWindow";
            this.ResumeLayout(false);
        }
    }
}
