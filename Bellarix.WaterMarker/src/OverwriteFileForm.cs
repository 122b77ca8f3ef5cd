/*
 * Shows a modal "file already exists" prompt with five answer buttons and returns the clicked
 * answer as an OverwriteResult. Each button's click handler stores its own value in the result
 * field and closes the form. The hidden ShowDialog resets that field to Cancel before showing, so
 * closing the window any other way also yields Cancel. Setting FileName puts the bare file name
 * into the description label.
 */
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
            /// <summary>
            /// No button of this form assigns None; when no button is clicked, ShowDialog returns
            /// Cancel.
            /// </summary>
            None,
            Yes,
            YesToAll,
            No,
            NoToAll,
            Cancel
        }

        /// <summary>
        /// This field is reset to Cancel in ShowDialog, so a form shown a second time does not
        /// return the previous answer.
        /// </summary>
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
            // AutoSize with GrowAndShrink lets the form take the size of its table layout, so no
            // fixed size is set.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Label titleLabel = new Label() { AutoSize = true, Margin = new Padding(4, 4, 4, 8), Text = MiscResources.OverwriteDialog_Title };
            titleLabel.Font = new Font(titleLabel.Font, FontStyle.Bold);
            // A maximum width of 480 with height 0 makes long descriptions wrap at 480 pixels
            // while the label grows in height.
            descriptionLabel = new Label() { AutoSize = true, Margin = new Padding(4, 0, 4, 12), MaximumSize = new Size(480, 0) };

            // WrapContents false keeps all five buttons on one row.
            FlowLayoutPanel buttons = new FlowLayoutPanel() { AutoSize = true, WrapContents = false };
            buttons.Controls.Add(CreateButton(MiscResources.Button_Yes, OverwriteResult.Yes));
            buttons.Controls.Add(CreateButton(MiscResources.Button_YesToAll, OverwriteResult.YesToAll));
            buttons.Controls.Add(CreateButton(MiscResources.Button_No, OverwriteResult.No));
            buttons.Controls.Add(CreateButton(MiscResources.Button_NoToAll, OverwriteResult.NoToAll));
            Button cancelButton = CreateButton(MiscResources.Button_Cancel, OverwriteResult.Cancel);
            buttons.Controls.Add(cancelButton);
            // Assigning CancelButton makes Escape click this button, which sets result to Cancel
            // and closes the form.
            CancelButton = cancelButton;

            // With one column, the title, the description and the button row stack vertically in
            // the order they are added.
            TableLayoutPanel layout = new TableLayoutPanel() { AutoSize = true, ColumnCount = 1, Padding = new Padding(8) };
            layout.Controls.Add(titleLabel);
            layout.Controls.Add(descriptionLabel);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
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
                // The "File Name" text in the resource string is replaced with just the file part
                // of the path, so a path ending in \out\a.jpg shows a.jpg.
                descriptionLabel.Text = MiscResources.OverwriteDialog_Description.Replace("File Name", Path.GetFileName(value));
            }
        }
        private string fileName;

        /// <summary>
        /// Because this hides Form.ShowDialog with new, a caller holding the form as a plain Form
        /// gets the base DialogResult; only through an OverwriteFileForm reference is the
        /// OverwriteResult returned.
        /// </summary>
        public new OverwriteResult ShowDialog(IWin32Window owner)
        {
            result = OverwriteResult.Cancel;
            // The base call blocks until the form closes; its own DialogResult is ignored.
            base.ShowDialog(owner);
            return result;
        }

        private Button CreateButton(string text, OverwriteResult buttonResult)
        {
            Button button = new Button() { Text = text, AutoSize = true };
            // The anonymous delegate captures buttonResult, so each button stores its own value.
            button.Click += delegate
            {
                result = buttonResult;
                Close();
            };
            return button;
        }
    }
}
