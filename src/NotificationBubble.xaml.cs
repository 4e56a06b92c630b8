/*
 * Shows one notification inside a tray balloon, with an optional sender picture and click-to-open
 * behaviour. The creator sets the public fields, then calls Init, which downloads the picture by
 * hash and sets it in a callback. Clicking the bubble opens the referenced object either in a chat
 * mole or a message window, chosen by the recipient's syncer, and then closes the balloon.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using H.NotifyIcon;

namespace Desktop
{
    public partial class NotificationBubble : UserControl
    {
        public string ObjectId;
        public string SecretPath;
        public string MessageId;
        public string PictureHash;
        public string RecipientId;

        public NotificationBubble()
        {
            this.InitializeComponent();

            // Marking the preview event handled keeps the click from reaching the bubble's own
            // click handler, so closing never opens the object.
            this.CloseButton.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                var taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
                if (taskbarIcon != null)
                {
                    taskbarIcon.CloseBalloon();
                }
                e.Handled = true;
            };
        }

        /// <summary>
        /// Call after setting PictureHash; without a hash no download happens and the default
        /// picture stays.
        /// </summary>
        public void Init()
        {
            if (string.IsNullOrEmpty(this.PictureHash))
            {
                return;
            }

            Downloader.Delegate callback = (url, picturePath) =>
            {
                // A null path means the download produced no file, so the picture is left
                // unchanged.
                if (picturePath == null)
                {
                    return;
                }
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(picturePath);
                // OnLoad reads the whole file during EndInit, so decoding errors surface inside
                // the try below.
                image.CacheOption = BitmapCacheOption.OnLoad;
                try
                {
                    image.EndInit();
                }
                catch (Exception e)
                {
                    var fi = new FileInfo(picturePath);
                    var message = string.Format("path: {0} exists: {1} size: {2}", picturePath, fi.Exists, fi.Exists ? fi.Length : 0);
                    // Rethrows with the path, whether the file exists and its size, to help tell a
                    // missing or truncated download from a bad image.
                    throw new Exception(message, e);
                }
                this.ProfilePicture.Source = image;
            };

            var cdn = CdnDownloader.GetInstance();
            cdn.DownloadFileAsync(Host.CdnBaseUrl + "/" + this.PictureHash, callback);
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Without an object id the click only dismisses the balloon.
            if (this.ObjectId != null)
            {
                var syncer = ApplicationController.Instance.GetSyncerForUserId(this.RecipientId);
                if (syncer.ShouldOpenObjectInMole(this.ObjectId))
                {
                    ApplicationController.Instance.OpenChatMole(this.RecipientId, this.ObjectId, this.SecretPath, this.MessageId);
                }
                else
                {
                    ApplicationController.Instance.OpenMessageWindow(this.RecipientId, this.ObjectId, this.SecretPath, this.MessageId);
                }
            }
            var taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            if (taskbarIcon != null)
            {
                taskbarIcon.CloseBalloon();
            }
        }
    }
}
