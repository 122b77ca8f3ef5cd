using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Bellarix.WaterMarker.Localization;

namespace Bellarix.WaterMarker
{
    /// <summary>
    /// The "file already exists" prompt of the batch export. Closing the window counts as Cancel.
    /// </summary>
    public class OverwriteFileForm : Form
    {
        public enum OverwriteResult
        {
            None,
            Yes,
            YesToAll,
            No,
            NoToAll,
            Cancel
        }

        private OverwriteResult result = OverwriteResult.Cancel;
        private Label descriptionLabel;

        public OverwriteFileForm()
        {
            Text = MiscResources.OverwriteDialog_Caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel buttons = new FlowLayoutPanel() { AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(8) };
            buttons.Controls.Add(CreateButton(MiscResources.Button_Yes, OverwriteResult.Yes));
            buttons.Controls.Add(CreateButton(MiscResources.Button_YesToAll, OverwriteResult.YesToAll));
            buttons.Controls.Add(CreateButton(MiscResources.Button_No, OverwriteResult.No));
            buttons.Controls.Add(CreateButton(MiscResources.Button_NoToAll, OverwriteResult.NoToAll));
            Button cancelButton = CreateButton(MiscResources.Button_Cancel, OverwriteResult.Cancel);
            buttons.Controls.Add(cancelButton);
            CancelButton = cancelButton;

            descriptionLabel = new Label() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(12, 4, 12, 8), MaximumSize = new Size(480, 0) };
            Label titleLabel = new Label() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(12, 12, 12, 4), Text = MiscResources.OverwriteDialog_Title };
            titleLabel.Font = new Font(titleLabel.Font, FontStyle.Bold);

            Controls.Add(buttons);
            Controls.Add(descriptionLabel);
            Controls.Add(titleLabel);
        }

        /// <summary>
        /// Gets or sets the path of the file that already exists.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                descriptionLabel.Text = MiscResources.OverwriteDialog_Description.Replace("File Name", Path.GetFileName(value));
            }
        }
        private string fileName;

        public new OverwriteResult ShowDialog(IWin32Window owner)
        {
            result = OverwriteResult.Cancel;
            base.ShowDialog(owner);
            return result;
        }

        private Button CreateButton(string text, OverwriteResult buttonResult)
        {
            Button button = new Button() { Text = text, AutoSize = true };
            button.Click += delegate
            {
                result = buttonResult;
                Close();
            };
            return button;
        }
    }
}
