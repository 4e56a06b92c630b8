/*
 * Shows error message boxes owned by a given form, and writes a downloaded byte array to the file
 * picked in a SaveFileDialog. A failure to open that file is reported through one of the boxes
 * instead of being thrown.
 */
using System.Windows.Forms;
using System.IO;
using static Desktop.Localization;

namespace Desktop
{
    class Dialogs
    {
        public static  void ShowDownloadError(Form owner)
        {
            string message = _("We could not download your file at this time. There may be an issue with your internet connection, or there may be a temporary problem with the Jaltetra service.");
            MessageBox.Show(owner, message, _("Download Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static  void ShowFileOpenError(Form owner)
        {
            string message = _("The download can't be completed because the destination file can't be opened. If it is open in another program, please close the program first, or choose a different location to save the file.");
            MessageBox.Show(owner, message, _("File Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void SaveFile(Form owner, SaveFileDialog dialog, byte[] result)
        {
            Stream stream;

            try
            {
                // OpenFile uses the dialog's chosen file name, so the dialog must already have
                // been confirmed; an IOException here, such as a locked file, ends with the error
                // box and no write.
                stream = dialog.OpenFile();
            }
            catch (IOException)
            {
                ShowFileOpenError(owner);
                return;
            }

            // Write errors still reach the caller, but the finally disposes the stream first.
            try
            {
                stream.Write(result, 0, result.Length);
            }
            finally
            {
                stream.Dispose();
            }
        }
    }
}
