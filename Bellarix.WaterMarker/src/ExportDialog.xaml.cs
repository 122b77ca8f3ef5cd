/*
 * Collects export settings in a modal window: an output image format, a target folder and whether
 * to overwrite source files or save new ones. The constructor seeds the folder from the current
 * user's registry value if that folder still exists, otherwise from the process current directory,
 * then fills the format list and localized captions. ExportWithOverwrite and the two radio buttons
 * are kept in step in both directions. OK or Enter runs AcceptSettings, and Cancel or Escape
 * closes with a false result. Browse stores the chosen folder in the registry only when new files
 * are being saved.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Drawing.Imaging;
using Microsoft.Win32;
using System.IO;
using Bellarix.WaterMarker.Localization;
using Bellarix.WaterMarker.Controls;
using WinForms = System.Windows.Forms;

namespace Bellarix.WaterMarker
{
    public partial class ExportDialog : DialogWindow
    {
        /// <summary>
        /// Typed as object so that null, the key of the first list entry, can stand for keeping
        /// each image's original format alongside the ImageFormat values.
        /// </summary>
        public static readonly DependencyProperty ExportImageFormatProperty =
            DependencyProperty.Register("ExportImageFormat", typeof(object), typeof(ExportDialog), new UIPropertyMetadata(null));

        public static readonly DependencyProperty FolderNameProperty =
            DependencyProperty.Register("FolderName", typeof(string), typeof(ExportDialog), new UIPropertyMetadata(String.Empty));

        /// <summary>
        /// Defaults to true, so overwrite mode is the starting choice; WPF does not run the change
        /// callback for the default value, only for later changes.
        /// </summary>
        public static readonly DependencyProperty ExportWithOverwriteProperty =
            DependencyProperty.Register("ExportWithOverwrite", typeof(bool), typeof(ExportDialog), new UIPropertyMetadata(true, OnExportWithOverwriteChanged));

        public ExportDialog()
        {
            this.InitializeComponent();

            string folderName = null;

            // Initialize the output path
            RegistryKey keyRoot = Registry.CurrentUser;

            RegistryKey key;
            // Opened read-only; if the key is absent, OpenSubKey returns null and folderName stays
            // null.
            key = keyRoot.OpenSubKey("Bellarix Watermarker", RegistryKeyPermissionCheck.ReadSubTree);
            if (key != null)
            {
                // A value stored as a non-string type becomes null through the as cast; a stored
                // folder that has since been deleted is discarded.
                folderName = key.GetValue("Export folder", string.Empty) as string;
                if (!String.IsNullOrEmpty(folderName))
                {
                    DirectoryInfo dri = new DirectoryInfo(folderName);
                    if (!dri.Exists) { folderName = null; }
                }
                key.Close();
            }

            // Reached when the key, the value or the folder is missing, so FolderName is never
            // left empty here.
            if (String.IsNullOrEmpty(folderName))
            {
                folderName = Environment.CurrentDirectory;
            }

            this.FolderName = folderName;

            // Entries are key and caption pairs; the null key comes first, so the original format
            // is the first option in the list.
            List<KeyValuePair<object, string>> exportFormats = new List<KeyValuePair<object,string>>();
            exportFormats.Add(new KeyValuePair<object, string>(null, ExportDialogResources.FormatAsOriginal));
            exportFormats.Add(new KeyValuePair<object, string>(ImageFormat.Bmp, ExportDialogResources.FormatBmp));
            exportFormats.Add(new KeyValuePair<object, string>(ImageFormat.Jpeg, ExportDialogResources.FormatJpeg));
            exportFormats.Add(new KeyValuePair<object, string>(ImageFormat.Png, ExportDialogResources.FormatPng));
            exportFormats.Add(new KeyValuePair<object, string>(ImageFormat.Tiff, ExportDialogResources.FormatTif));
            exportFormats.Add(new KeyValuePair<object, string>(ImageFormat.Gif, ExportDialogResources.FormatGif));

            ImageFormatComboBox.ItemsSource = exportFormats;

            // Setup localized captions
            this.Title = ExportDialogResources.Caption;
            this.TextLabel.Text = ExportDialogResources.Text;
            this.OverwriteRadioButton.Content = ExportDialogResources.Overwrite;
            this.ExportToRadioButton.Content = ExportDialogResources.SaveNewFiles;
            this.BrowseButton.Content = ExportDialogResources.BrowseButton;
            this.FormatLabel.Text = ExportDialogResources.ExportImageFormat;
            this.OkButton.Content = ExportDialogResources.OkButton;
            this.CancelButton.Content = ExportDialogResources.CancelButton;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            AcceptSettings();
        }

        private void AcceptSettings()
        {
            // Overwrite mode writes beside the source files, so the folder is not checked and the
            // dialog closes at once.
            if (!this.ExportWithOverwrite)
            {
                DirectoryInfo dri = new DirectoryInfo(this.FolderName);
                if (!dri.Exists)
                {
                    // Any failure to create the folder, such as a bad path or denied access, is
                    // swallowed; the existence check below decides the outcome instead.
                    try
                    {
                        dri.Create();

                        // Re-request FileSystemInfo
                        dri = new DirectoryInfo(this.FolderName);
                    }
                    catch { }
                }

                // DialogResult is not set on this path, so the dialog stays open and the user can
                // correct the folder.
                if (!dri.Exists)
                {
                    MessageBox.Show(ExportDialogResources.SpecifiedFolderNotExistsException, ExportDialogResources.Caption, MessageBoxButton.OK);
                    return;
                }

                DialogResult = true;
            }
            else
            {
                DialogResult = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Escape closes with a false result, and marking it handled stops it from reaching the
            // focused control.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
            }

            // Enter is marked handled even when AcceptSettings keeps the dialog open because the
            // folder is missing.
            if (e.Key == Key.Enter)
            {
                AcceptSettings();
                e.Handled = true;
            }
        }

        public object ExportImageFormat
        {
            get { return this.GetValue(ExportImageFormatProperty); }
            set { this.SetValue(ExportImageFormatProperty, value); }
        }

        public string FolderName
        {
            get { return (string)this.GetValue(FolderNameProperty); }
            set { this.SetValue(FolderNameProperty, value); }
        }

        public bool ExportWithOverwrite
        {
            get { return (bool)this.GetValue(ExportWithOverwriteProperty); }
            set { this.SetValue(ExportWithOverwriteProperty, value); }
        }

        private static void OnExportWithOverwriteChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ExportDialog window = target as ExportDialog;
            if (window != null)
            {
                // Setting IsChecked raises the Checked handlers, which assign the same value back;
                // WPF ignores an unchanged value, so this does not loop.
                window.OverwriteRadioButton.IsChecked = (bool)e.NewValue;
                window.ExportToRadioButton.IsChecked = !(bool)e.NewValue;
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            WinForms.FolderBrowserDialog dlg = new WinForms.FolderBrowserDialog();
            dlg.Description = ExportDialogResources.BrowseFolderDescription;
            dlg.ShowNewFolderButton = true;

            // The browser starts at the current FolderName if it exists, else at the stored
            // registry folder if that exists, else at no preset path.
            string folderName = this.FolderName;

            if (!String.IsNullOrEmpty(folderName))
            {
                DirectoryInfo dri = new DirectoryInfo(folderName);
                if (!dri.Exists)
                {
                    folderName = null;
                }
            }

            if (String.IsNullOrEmpty(folderName))
            {
                RegistryKey keyRoot = Registry.CurrentUser;

                RegistryKey key;
                key = keyRoot.OpenSubKey("Bellarix Watermarker", RegistryKeyPermissionCheck.ReadSubTree);
                if (key != null)
                {
                    folderName = key.GetValue("Export folder", string.Empty) as string;
                    if (!String.IsNullOrEmpty(folderName))
                    {
                        DirectoryInfo dri = new DirectoryInfo(folderName);
                        if (!dri.Exists) { folderName = null; }
                    }
                    key.Close();
                }
            }

            // May be null when neither candidate folder exists.
            dlg.SelectedPath = folderName;

            // Only OK has an effect; Cancel leaves FolderName and the registry unchanged.
            switch (dlg.ShowDialog())
            {
                case System.Windows.Forms.DialogResult.OK:
                    if (!this.ExportWithOverwrite)
                    {
                        RegistryKey keyRoot = Registry.CurrentUser;

                        RegistryKey key;
                        // CreateSubKey creates the key when it does not exist yet, unlike the
                        // OpenSubKey reads above.
                        key = keyRoot.CreateSubKey("Bellarix Watermarker", RegistryKeyPermissionCheck.ReadWriteSubTree);
                        if (key != null)
                        {
                            key.SetValue("Export folder", dlg.SelectedPath);
                            key.Close();
                        }
                    }
                    FolderName = dlg.SelectedPath;
                    break;
            }
        }

        private void OverwriteRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ExportWithOverwrite = true;
        }

        private void ExportToRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ExportWithOverwrite = false;
        }
    }
}
