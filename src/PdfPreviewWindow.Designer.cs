namespace Desktop
{
    partial class PdfPreviewWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        private System.Windows.Forms.Panel panel;
        private System.Windows.Forms.Integration.ElementHost loading;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (!_webView.IsDisposed))
            {
                _webView.Dispose();
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel = new System.Windows.Forms.Panel();
            this.loading = new System.Windows.Forms.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(1534, 1475);
            this.panel.TabIndex = 0;
            // 
            // loading
            // 
            this.loading.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(247)))), ((int)(((byte)(249)))));
            this.loading.Dock = System.Windows.Forms.DockStyle.Fill;
            this.loading.Location = new System.Drawing.Point(0, 0);
            this.loading.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.loading.Name = "loading";
            this.loading.Size = new System.Drawing.Size(1534, 1475);
            this.loading.TabIndex = 1;
            this.loading.Text = "elementHost1";
            this.loading.Child = null;
            // 
            // PdfPreviewWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1534, 1475);
            this.Controls.Add(this.loading);
            this.Controls.Add(this.panel);
            this.Icon = global::Desktop.Properties.Resources.Icon;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "PdfPreviewWindow";
            this.Text = "Jaltetra";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PdfPreviewWindow_FormClosing);
            this.Load += new System.EventHandler(this.PdfPreviewWindow_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
