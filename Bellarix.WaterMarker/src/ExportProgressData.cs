using System;
using System.Threading;
using System.Windows.Forms;
using Bellarix.WaterMarker.ProjectComponents;

namespace Bellarix.WaterMarker
{
    /// <summary>
    /// The message that the export worker sends with ReportProgress. When ResetEvent is set, the
    /// worker waits on it until the UI thread has shown the dialog asked for and stored the answer.
    /// </summary>
    public class ExportProgressData
    {
        private MessageBoxButtons dialogButtons = MessageBoxButtons.OK;

        public FileItem FileItem { get; set; }
        public Exception Exception { get; set; }
        public string ExceptionMessage { get; set; }
        public ManualResetEvent ResetEvent { get; set; }

        public MessageBoxButtons DialogButtons
        {
            get { return dialogButtons; }
            set { dialogButtons = value; }
        }

        public DialogResult DialogResult { get; set; }
        public bool ShowOverwriteDialog { get; set; }
        public string TargetPath { get; set; }
        public OverwriteFileForm.OverwriteResult OverwriteDialogResult { get; set; }
        public bool ExportCompleted { get; set; }
    }
}
