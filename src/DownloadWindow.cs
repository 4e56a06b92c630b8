/*
 * Shows a small progress window that downloads a URL into memory with a WebClient and then lets
 * the user save the bytes to disk. The constructor sets the client's headers and event handlers.
 * OnLoad starts the asynchronous download, and progress events move the bar. The completion
 * handler closes the window, then does nothing on cancel, logs and reports an error, or opens a
 * save dialog whose filter comes from the file's extension. The static ShouldDownloadUrl tells
 * callers whether a link points at a downloadable blob.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Desktop
{
    public class DownloadWindow : Form
    {
        private readonly string _url;
        private readonly string _fileName;
        private readonly WebClient _webClient;
        private IContainer components;
        private ProgressBar _progressBar;
        private Button _cancelButton;
        private Label _label;
        
        public DownloadWindow(User user, string deviceVersion, string url, string fileName)
        {
            InitializeComponent();
            _url = url;
            // A null name falls back to "File.dat". The ".dat" extension is left out of the save
            // dialog's filter, so such downloads offer only the all-files entry.
            _fileName = fileName ?? "File.dat";
            _webClient = IoUtils.CreateWebClient();
            // Only requests under the API base URL carry the user's bearer token; links to any other
            // host are fetched without it.
            if (Host.IsApiUrl(_url))
            {
                _webClient.Headers.Add("Authorization", String.Format("Bearer {0}", user.AuthToken));
            }
            _webClient.Headers.Add("User-Agent", Build.GetMiscUserAgent());
            _webClient.Headers.Add("X-Jaltetra-Device-Version", deviceVersion);
            _webClient.DownloadProgressChanged += DownloadProgressChanged;
            _webClient.DownloadDataCompleted += DownloadDataCompleted;
            _cancelButton.Text = Localization._("Cancel");
            _cancelButton.Click += OnCancelClick;
            // The label shows the name as received. Only after this is _fileName replaced by the
            // IoUtils.ValidFileName result, which then feeds the extension filter and the save
            // dialog's suggested name.
            _label.Text = Localization.Format(Localization._("Downloading %(file_name)s…"), new { file_name = _fileName });
            _fileName = IoUtils.ValidFileName(_fileName);
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            // Cancelling makes the completion handler run with Cancelled set, which closes the
            // window without any message.
            _webClient.CancelAsync();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // The download starts only once the form is loading. A WebException thrown while
                // starting it closes the window and shows the error dialog with this form as
                // owner.
                _webClient.DownloadDataAsync(new Uri(_url));
            }
            catch (WebException ex)
            {
                Close();
                Logging.Error("BLOB Downloading " + _url + " failed: " + ex.Message);
                Dialogs.ShowDownloadError(this);
            }
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Check.MainThread();
            // ProgressPercentage runs from 0 to 100, which matches the bar's default range.
            _progressBar.Value = e.ProgressPercentage;
        }

        private void DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            Check.MainThread();
            if (Disposing || IsDisposed) return;
            // The window closes before the cancel, error and success branches run, so it closes
            // whatever the outcome.
            Close();
            if (e.Cancelled) return;
            if (e.Error != null)
            {
                Logging.Error("BLOB Downloading " + _url + " failed: " + e.Error);
                Dialogs.ShowDownloadError(this);
                return;
            }
            string filter = "All files (*.*)|*.*";
            var extension = Path.GetExtension(_fileName);
            if (extension != null)
            {
                extension = extension.ToLower();
                // For example, "Report.PDF" gives ".pdf" and the filter ".pdf files
                // (*.pdf)|*.pdf|All files (*.*)|*.*". An empty extension or ".dat" keeps only the
                // all-files entry.
                if (extension.Length > 0 && !extension.Equals(".dat"))
                {
                    filter = $"{extension} files (*{extension})|*{extension}|{filter}";
                }
            }

            using (var saveFileDialog = new SaveFileDialog
            {
                Filter = filter,
                FileName = _fileName,
                InitialDirectory = IoUtils.GetLastUserChosenDirectory(),
            })
            {
                if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen folder is remembered so the next save dialog opens there.
                    // e.Result holds the downloaded bytes.
                    IoUtils.SetLastUserChosenDirectory(Path.GetDirectoryName(saveFileDialog.FileName));
                    Dialogs.SaveFile(this, saveFileDialog, e.Result);
                }
            }
        }

        public static bool ShouldDownloadUrl(string url)
        {
            var uri = new Uri(url);
            if (uri.Fragment.Equals("#noloop"))
                return false;
            var baseUrl = uri.Scheme + "://" + uri.Host;
            if (uri.Port > -1 && !uri.IsDefaultPort)
            {
                baseUrl += (":" + uri.Port);
            }
            if (baseUrl.Equals(Host.WebBaseUrl) && uri.Segments.Length == 4 && uri.Segments[1].Equals("blob/"))
                return true;
            if (baseUrl.Equals(Host.CdnBaseUrl) && uri.Segments.Length == 2)
                return true;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _progressBar = new ProgressBar();
            _cancelButton = new Button();
            _label = new Label();
            SuspendLayout();
            // 
            // _progressBar
            // 
            _progressBar.Location = new Point(12, 41);
            _progressBar.Name = "_progressBar";
            _progressBar.Size = new Size(363, 23);
            _progressBar.TabIndex = 0;
            // 
            // _cancelButton
            // 
            _cancelButton.AutoSize = true;
            _cancelButton.Location = new Point(300, 70);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new Size(75, 23);
            _cancelButton.TabIndex = 1;
            _cancelButton.Text = "Cancel";
            _cancelButton.UseVisualStyleBackColor = true;
            // 
            // _label
            // 
            _label.AutoSize = true;
            _label.Location = new Point(12, 16);
            _label.Name = "_label";
            _label.Size = new Size(78, 13);
            _label.TabIndex = 2;
            _label.Text = "Downloading...";
            // 
            // DownloadWindow
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            ClientSize = new Size(387, 105);
            Controls.Add(_label);
            Controls.Add(_cancelButton);
            Controls.Add(_progressBar);
            Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DownloadWindow";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
