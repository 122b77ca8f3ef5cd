/*
 * Edits the FileItem taken from DataContext. It decodes the file at full size on a background
 * thread, mirrors the item's opacity and placement into a slider and a combo box, and writes the
 * user's changes back to the item as local values. Each DataContext change detaches from the
 * previous item and its project's watermark, attaches to the new ones and starts a new load;
 * loadNumber makes results of superseded loads be dropped. Change notifications from the item and
 * the watermark are queued on the Dispatcher before the controls refresh. Navigation, closing and
 * load completion are reported as bubbling routed events for the host to act on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Bellarix.WaterMarker.Localization;
using Bellarix.WaterMarker.ProjectComponents;

namespace Bellarix.WaterMarker
{
    /// <summary>
    /// The editor of the image selected in the list: the image at full resolution with the
    /// watermark where the export puts it, the image's own opacity and placement, and its details.
    /// </summary>
    public partial class EditorPanel : UserControl
    {
        /// <summary>
        /// Null when DataContext is not a FileItem; every handler checks for that before touching
        /// it.
        /// </summary>
        private FileItem editedFileItem;
        /// <summary>
        /// Kept so that its handler can be removed when the item or the project's watermark
        /// changes.
        /// </summary>
        private Watermark watermark;
        /// <summary>
        /// Null while a load is running and after a failed one; UpdateInfo shows a pixel size only
        /// when it is set.
        /// </summary>
        private BitmapImage fullImage;
        // Each load gets a number; a load whose number is no longer current was cancelled.
        private int loadNumber;
        /// <summary>
        /// True while code sets the slider and the combo box, so their change handlers do not store
        /// those values in the item as local overrides.
        /// </summary>
        private bool updatingControls;

        public EditorPanel()
        {
            InitializeComponent();

            // The preview shows only the image; the editor has its own remove button and labels.
            Preview.RemoveButton.Visibility = Visibility.Collapsed;
            Preview.MissingFileLabel.Visibility = Visibility.Collapsed;
            Preview.ImageIndexTextBlock.Visibility = Visibility.Collapsed;
            Preview.FileNameTextBlock.Visibility = Visibility.Collapsed;

            // The App event is static and keeps its handlers' targets alive, so the panel
            // subscribes only while it is loaded.
            DataContextChanged += EditorPanel_DataContextChanged;
            Loaded += (sender, e) => App.ApplicationLanguageChanged += App_ApplicationLanguageChanged;
            Unloaded += (sender, e) => App.ApplicationLanguageChanged -= App_ApplicationLanguageChanged;
            // Fills the texts before any language change; at this point there is no item, so only
            // the preview size and the unknown info texts are set.
            LocalizeUI();
        }

        #region Events

        public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(
            "Closed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditorPanel));

        public event RoutedEventHandler Closed
        {
            add { AddHandler(ClosedEvent, value); }
            remove { RemoveHandler(ClosedEvent, value); }
        }

        public static readonly RoutedEvent ImageLoadingFinishedEvent = EventManager.RegisterRoutedEvent(
            "ImageLoadingFinished", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditorPanel));

        public event RoutedEventHandler ImageLoadingFinished
        {
            add { AddHandler(ImageLoadingFinishedEvent, value); }
            remove { RemoveHandler(ImageLoadingFinishedEvent, value); }
        }

        public static readonly RoutedEvent PreviousImageSelectedEvent = EventManager.RegisterRoutedEvent(
            "PreviousImageSelected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditorPanel));

        public event RoutedEventHandler PreviousImageSelected
        {
            add { AddHandler(PreviousImageSelectedEvent, value); }
            remove { RemoveHandler(PreviousImageSelectedEvent, value); }
        }

        public static readonly RoutedEvent NextImageSelectedEvent = EventManager.RegisterRoutedEvent(
            "NextImageSelected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditorPanel));

        public event RoutedEventHandler NextImageSelected
        {
            add { AddHandler(NextImageSelectedEvent, value); }
            remove { RemoveHandler(NextImageSelectedEvent, value); }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the edited image.
        /// </summary>
        public FileItem EditedFileItem
        {
            get { return editedFileItem; }
        }

        /// <summary>
        /// Gets whether the image could not be loaded (missing or unreadable file).
        /// </summary>
        public bool IsFailed { get; private set; }

        /// <summary>
        /// Gets whether the image has been loaded, so there is something to export.
        /// </summary>
        public new bool IsLoaded { get; private set; }

        #endregion

        /// <summary>
        /// The nine placements with their localized names.
        /// </summary>
        internal static List<KeyValuePair<ContentAlignment, string>> GetAlignmentNames()
        {
            // Listed row by row from top left to bottom right, the order in which the combo box
            // shows them.
            List<KeyValuePair<ContentAlignment, string>> names = new List<KeyValuePair<ContentAlignment, string>>();
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.TopLeft, MiscResources.ContentAlignment_TopLeft));
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.TopCenter, MiscResources.ContentAlignment_TopCenter));
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.TopRight, MiscResources.ContentAlignment_TopRight));
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.MiddleLeft, MiscResources.ContentAlignment_MiddleLeft));
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.MiddleCenter, MiscResources.ContentAlignment_MiddleCenter));
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.MiddleRight, MiscResources.ContentAlignment_MiddleRight));
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.BottomLeft, MiscResources.ContentAlignment_BottomLeft));
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.BottomCenter, MiscResources.ContentAlignment_BottomCenter));
            names.Add(new KeyValuePair<ContentAlignment, string>(ContentAlignment.BottomRight, MiscResources.ContentAlignment_BottomRight));
            return names;
        }

        private void App_ApplicationLanguageChanged(object sender, EventArgs e)
        {
            LocalizeUI();
        }

        private void LocalizeUI()
        {
            PrevPictureButton.ToolTip = EditorPanelResources.PrevPictureButtonToolTip;
            NextPictureButton.ToolTip = EditorPanelResources.NextPictureButtonToolTip;
            RotateLeftButton.ToolTip = EditorPanelResources.RotateLeftButtonToolTip;
            RotateRightButton.ToolTip = EditorPanelResources.RotateRightButtonToolTip;
            ResetTo100Button.ToolTip = EditorPanelResources.ResetTo100ToolTip;
            ResetButton.ToolTip = EditorPanelResources.ResetButtonToolTip;
            RemoveButton.ToolTip = EditorPanelResources.RemoveButtonToolTip;
            OpacityLabel.Text = GlobalSettingsResources.Opacity;
            PlacementLabel.Text = GlobalSettingsResources.Placement;
            LoadingTextBlock.Text = EditorPanelResources.Loading;
            MissingFileTextBlock.Text = EditorPanelResources.MissingFile;
            InfoLocationLabel.Text = EditorPanelResources.InfoLocation;
            InfoFileSizeLabel.Text = EditorPanelResources.InfoFileSize;
            InfoImageSizeLabel.Text = EditorPanelResources.InfoImageSize;

            // Replacing ItemsSource clears the selection and raises SelectionChanged; the flag
            // keeps that from writing a placement, and UpdateControls then selects the item's
            // current one again.
            updatingControls = true;
            AlignmentComboBox.ItemsSource = GetAlignmentNames();
            updatingControls = false;
            UpdateControls();
            // Rebuilds the info texts so the unknown and byte words appear in the new language.
            UpdateInfo();
        }

        private void EditorPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching first stops the previous item and watermark from calling into the panel
            // once it shows another item.
            DetachItem();
            editedFileItem = DataContext as FileItem;
            if (editedFileItem != null)
            {
                editedFileItem.PropertyChanged += EditedFileItem_PropertyChanged;
                AttachWatermark();
                BeginImageLoad();
            }
            // Runs even when the new context is not a FileItem, which returns the preview to
            // fitted size.
            UpdateControls();
            UpdateInfo();
        }

        private void DetachItem()
        {
            if (editedFileItem != null)
            {
                editedFileItem.PropertyChanged -= EditedFileItem_PropertyChanged;
            }
            if (watermark != null)
            {
                watermark.PropertyChanged -= Watermark_PropertyChanged;
                watermark = null;
            }
        }

        /// <summary>
        /// Follows the project's watermark, whose opacity and placement apply while the image has
        /// none of its own.
        /// </summary>
        private void AttachWatermark()
        {
            // This also runs when the item reports a new watermark, so the old subscription is
            // removed first to avoid a double handler.
            if (watermark != null)
            {
                watermark.PropertyChanged -= Watermark_PropertyChanged;
            }
            watermark = editedFileItem.ParentProject != null ? editedFileItem.ParentProject.Watermark : null;
            if (watermark != null)
            {
                watermark.PropertyChanged += Watermark_PropertyChanged;
            }
        }

        /// <summary>
        /// The item relays its project's changes with the project as sender.
        /// </summary>
        private void EditedFileItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // By the time the queued action runs, the panel may have lost its item or switched to
            // another, so it rechecks and works on the current one.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (editedFileItem == null)
                {
                    return;
                }
                // A new watermark object on the project moves the subscription to it.
                if (e.PropertyName == "Watermark")
                {
                    AttachWatermark();
                }
                else if (e.PropertyName == "Thumbnail" && fullImage != null)
                {
                    // The preview takes the item's new list thumbnail; the editor keeps the full image.
                    Preview.Thumbnail.Source = fullImage;
                    UpdateInfo();
                }
                // Any other notified property still refreshes the slider, the combo box and the
                // preview size.
                UpdateControls();
            }));
        }

        private void Watermark_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Queued on the UI thread because the controls may only be touched there.
            Dispatcher.BeginInvoke(new Action(UpdateControls));
        }

        /// <summary>
        /// Decodes the image file at full resolution on a worker thread.
        /// </summary>
        private void BeginImageLoad()
        {
            // The worker keeps this number; a later load or Close raises loadNumber, and the
            // result is then ignored.
            int number = ++loadNumber;
            string path = editedFileItem.FileInfo.FullName;
            // Cleared before the worker starts, so the info panel does not report the previous
            // image while this one loads.
            fullImage = null;
            IsLoaded = false;
            IsFailed = false;
            LoadingPanel.Visibility = Visibility.Visible;
            MissingFileTextBlock.Visibility = Visibility.Collapsed;

            Thread loader = new Thread(() =>
            {
                BitmapImage image = null;
                Exception error = null;
                try
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // The bytes are read up front and OnLoad decodes them during EndInit, so the
                    // file is not kept open once loading ends.
                    image.StreamSource = new MemoryStream(File.ReadAllBytes(path));
                    image.EndInit();
                    // A frozen image can be handed to the UI thread.
                    image.Freeze();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                // Posted for success and failure alike; loadNumber is only read and changed on the
                // UI thread, so the comparison needs no lock.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (number == loadNumber)
                    {
                        // The image is passed only without an error, so an image left half built
                        // by an exception is never shown.
                        OnImageLoaded(error == null ? image : null, error);
                    }
                }));
            });
            // A background thread does not keep the process running when the application exits.
            loader.IsBackground = true;
            loader.Start();
        }

        private void OnImageLoaded(BitmapImage image, Exception error)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            if (error != null)
            {
                IsFailed = true;
                // Only a missing file or folder shows the message; any other error, such as a file
                // that cannot be decoded, sets IsFailed with no text.
                if (error is FileNotFoundException || error is DirectoryNotFoundException)
                {
                    MissingFileTextBlock.Visibility = Visibility.Visible;
                }
            }
            else
            {
                fullImage = image;
                // The preview shows the decoded full image in place of the list thumbnail.
                Preview.Thumbnail.Source = image;
                IsLoaded = true;
            }
            UpdateControls();
            UpdateInfo();
            // Raised on failure as well, so handlers tell the outcome apart through IsLoaded and
            // IsFailed.
            RaiseEvent(new RoutedEventArgs(ImageLoadingFinishedEvent));
        }

        /// <summary>
        /// Shows the image's opacity and placement, and sizes the preview.
        /// </summary>
        private void UpdateControls()
        {
            updatingControls = true;
            if (editedFileItem != null)
            {
                // Setting these raises the controls' change handlers, which skip writing back
                // while updatingControls is true.
                OpacitySlider.Value = editedFileItem.GetOpacity();
                AlignmentComboBox.SelectedValue = editedFileItem.GetAlignment();
            }
            updatingControls = false;

            // At 100% the preview takes the rendered size and scrolls; otherwise it fits the editor.
            bool actualSize = ResetTo100Button.IsChecked == true && editedFileItem != null;
            System.Drawing.Size renderedSize = actualSize ? editedFileItem.GetRenderedImageSize() : System.Drawing.Size.Empty;
            // NaN restores automatic sizing, so the preview stretches to the editor again.
            Preview.Width = actualSize ? renderedSize.Width : double.NaN;
            Preview.Height = actualSize ? renderedSize.Height : double.NaN;
            // Disabled scroll bars measure the content at the viewport's size, which makes it fit
            // rather than scroll.
            PreviewScrollViewer.HorizontalScrollBarVisibility = actualSize ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            PreviewScrollViewer.VerticalScrollBarVisibility = actualSize ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        }

        /// <summary>
        /// Shows the image's folder, file size and pixel size; read when the image is (re)loaded,
        /// not on every setting change.
        /// </summary>
        private void UpdateInfo()
        {
            FileInfo file = editedFileItem != null ? editedFileItem.FileInfo : null;
            InfoLocationTextBlock.Text = file != null ? file.DirectoryName : EditorPanelResources.InfoUnknown;
            InfoFileSizeTextBlock.Text = EditorPanelResources.InfoUnknown;
            if (file != null)
            {
                // FileInfo caches its data, so it is refreshed to catch a file changed or deleted
                // since the item was created.
                file.Refresh();
                if (file.Exists)
                {
                    // Only a length of exactly 1 takes the singular word; 0 and 2048 both use the
                    // plural.
                    InfoFileSizeTextBlock.Text = file.Length + " " + (file.Length == 1 ? EditorPanelResources.byteText : EditorPanelResources.bytesText);
                }
            }
            InfoImageSizeTextBlock.Text = fullImage != null
                ? string.Format(EditorPanelResources.imageSizeFormat, fullImage.PixelWidth, fullImage.PixelHeight)
                : EditorPanelResources.InfoUnknown;
        }

        /// <summary>
        /// Stops the panel's work and raises Closed.
        /// </summary>
        public void Close()
        {
            // Invalidates a load still in progress, so its result is not applied after the panel
            // closes.
            loadNumber++;
            DetachItem();
            // Removed here as well because Unloaded may come later or not at all.
            App.ApplicationLanguageChanged -= App_ApplicationLanguageChanged;
            RaiseEvent(new RoutedEventArgs(ClosedEvent));
        }

        /// <summary>
        /// Handles the editor's shortcuts: L and R rotate, Delete removes the image.
        /// </summary>
        /// <returns>true when the key was used.</returns>
        public bool SendKeyDown(KeyEventArgs e)
        {
            // Other keys return false and e is left unhandled, so the caller can pass them on.
            switch (e.Key)
            {
                case Key.L:
                    Rotate(-1);
                    return true;
                case Key.R:
                    Rotate(1);
                    return true;
                case Key.Delete:
                    Remove();
                    return true;
            }
            return false;
        }

        private void Rotate(int quarterTurns)
        {
            if (editedFileItem != null)
            {
                // Turns accumulate without wrapping here, e.g. two left turns from 0 leave -2.
                editedFileItem.RotateCount += quarterTurns;
            }
        }

        private void Remove()
        {
            // The Contains check makes a second Delete on an item already removed do nothing.
            if (editedFileItem != null && editedFileItem.ParentProject != null && editedFileItem.ParentProject.Items.Contains(editedFileItem))
            {
                // The panel keeps showing the removed item until its DataContext changes.
                editedFileItem.ParentProject.Items.Remove(editedFileItem);
            }
        }

        private void PrevPictureButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(PreviousImageSelectedEvent));
        }

        private void NextPictureButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(NextImageSelectedEvent));
        }

        private void RotateLeftButton_Click(object sender, RoutedEventArgs e)
        {
            Rotate(-1);
        }

        private void RotateRightButton_Click(object sender, RoutedEventArgs e)
        {
            Rotate(1);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            Remove();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (editedFileItem != null)
            {
                // Null clears the image's own values, so the project's watermark opacity and
                // placement apply again.
                editedFileItem.LocalOpacity = null;
                editedFileItem.LocalAlignment = null;
            }
        }

        private void ResetTo100Button_Changed(object sender, RoutedEventArgs e)
        {
            // Handles both checking and unchecking, switching between actual size and fitted size.
            UpdateControls();
        }

        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!updatingControls && editedFileItem != null)
            {
                // Any user move of the slider stores a local opacity, even one that ends on the
                // project's value.
                editedFileItem.LocalOpacity = OpacitySlider.Value;
            }
        }

        private void AlignmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The type check skips the null SelectedValue seen while the selection is cleared.
            if (!updatingControls && editedFileItem != null && AlignmentComboBox.SelectedValue is ContentAlignment)
            {
                editedFileItem.LocalAlignment = (ContentAlignment)AlignmentComboBox.SelectedValue;
            }
        }
    }
}
