/*
 * Shows one image file item as a thumbnail inside a UserControl whose DataContext is that item,
 * turned by the item's quarter-turn count and overlaid with its project's watermark. Setting the
 * DataContext does several things: it queues the item's load at low dispatcher priority, copies
 * the project's watermark into the Watermark dependency property and subscribes to the item's
 * change notifications. Those notifications, the watermark's own changes and the Loaded event all
 * lead to UpdateImageLayout, which sizes the image and places the overlay. The masked watermark
 * bitmap is cached in a field and rebuilt only after the watermark is replaced or its MaskColor or
 * Tolerance changes. Unloading cancels a running load and drops the language-change subscription.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bellarix.WaterMarker.Localization;
using Bellarix.WaterMarker.ProjectComponents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Drawing;

namespace Bellarix.WaterMarker.Controls
{
    /// <summary>
    /// Interaction logic for ImageThumbnail.xaml
    /// </summary>
    public partial class ImageThumbnail : UserControl
    {
        /// <summary>
        /// A dependency property, so XAML can bind or style against it; the control sets it from
        /// the item's loading state.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(
                "IsLoading",
                typeof(bool),
                typeof(ImageThumbnail),
                new UIPropertyMetadata(
                    false,
                    new PropertyChangedCallback(OnIsLoadingChanged)));

        /// <summary>
        /// Every change of this property runs OnWatermarkChanged, which moves the change
        /// subscription, drops the cached bitmap and lays out again. WPF does not call the callback
        /// when the same instance is assigned again, so a repeated assignment keeps the cache.
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(
                "Watermark",
                typeof(Watermark),
                typeof(ImageThumbnail),
                new UIPropertyMetadata(
                    null,
                    new PropertyChangedCallback(OnWatermarkChanged)));

        /// <summary>
        /// Bitmap built from the watermark's masked thumbnail stream; null means the next layout
        /// pass builds it, which also happens again after a failed build.
        /// </summary>
        private BitmapImage watermarkImageSource;

        public ImageThumbnail()
        {
            InitializeComponent();
            DataContextChanged += new DependencyPropertyChangedEventHandler(ImageThumbnail_DataContextChanged);
            // If the item finished loading before the control entered the tree, no IsLoading
            // notification will follow, so the flag and the layout are settled here.
            this.Loaded += (o, e) =>
                {
                    if (DisplayedFileItem != null && DisplayedFileItem.IsLoaded)
                    {
                        this.IsLoading = false;
                        UpdateImageLayout();
                    }
                    // The language subscription is held only while the control is loaded, and
                    // Unloaded removes it; a new delegate for the same instance method compares
                    // equal, so that removal matches.
                    App.ApplicationLanguageChanged += new EventHandler(App_ApplicationLanguageChanged);
                };
            this.Unloaded += (o, e) =>
                {
                    // Cancels a load that is still running when the control leaves the tree.
                    if (DisplayedFileItem != null && DisplayedFileItem.IsLoading)
                    {
                        DisplayedFileItem.AbortLoad();
                    }
                    App.ApplicationLanguageChanged -= new EventHandler(App_ApplicationLanguageChanged);
                };
            // Named elements such as RemoveButton exist only after InitializeComponent, so
            // localizing must come after it.
            this.LocalizeUI();
        }

        private void App_ApplicationLanguageChanged(object sender, EventArgs e)
        {
            this.LocalizeUI();
        }

        private void LocalizeUI()
        {
            this.RemoveButton.ToolTip = MiscResources.ImageThumbnail_RemoveButtonToolTip;
            this.MissingFileLabel.Text = MiscResources.ImageThumbnail_MissingFile;
        }

        private void ImageThumbnail_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the previous item so its notifications stop reaching this control.
            if (e.OldValue is FileItem)
            {
                ((FileItem)e.OldValue).PropertyChanged -= EditedFileItem_PropertyChanged;
            }
            if (DisplayedFileItem != null)
            {
                this.Thumbnail.Source = DisplayedFileItem.Thumbnail;
                if (!DisplayedFileItem.IsLoaded)
                {
                    // Captured in a local so the deferred call loads the item shown now, even if
                    // the DataContext changes before the dispatcher runs it.
                    FileItem shownItem = DisplayedFileItem;
                    // Background priority queues the load behind input, layout and rendering, so
                    // the thumbnails appear before any file is read.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            shownItem.BeginLoad();
                        }));
                }
                // Setting Watermark runs OnWatermarkChanged, which already lays out once; the
                // explicit call below also covers an unchanged watermark, where the callback does
                // not fire.
                if (DisplayedFileItem.ParentProject != null)
                {
                    this.Watermark = DisplayedFileItem.ParentProject.Watermark;
                }
                else
                {
                    this.Watermark = null;
                }
                this.UpdateImageLayout();
                // Subscribed after the current state is copied, so only later changes to the
                // thumbnail, the loading state and the project's watermark arrive here.
                DisplayedFileItem.PropertyChanged += new PropertyChangedEventHandler(EditedFileItem_PropertyChanged);
                // Set after the first layout. For an item still to load, the Loaded handler or the
                // item's IsLoading notification sets it back.
                this.IsLoading = !DisplayedFileItem.IsLoaded;
            }
        }

        public bool IsLoading
        {
            get
            {
                return (bool)GetValue(IsLoadingProperty);
            }
            set
            {
                SetValue(IsLoadingProperty, value);
            }
        }

        private static void OnIsLoadingChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
        }

        private void EditedFileItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Invoke runs the update on the control's UI thread and blocks the raising thread
            // until it is done; on the UI thread itself it runs at once.
            Dispatcher.Invoke(new Action(() =>
                {
                    // Notifications whose sender is the parent project rather than the item are
                    // handled here too; from the project, only a Watermark change is acted on.
                    if (sender == DisplayedFileItem.ParentProject && e.PropertyName == "Watermark")
                    {
                        if (DisplayedFileItem.ParentProject != null)
                        {
                            this.Watermark = DisplayedFileItem.ParentProject.Watermark;
                        }
                        else
                        {
                            this.Watermark = null;
                        }
                    }
                    else if (sender == DisplayedFileItem && e.PropertyName == "Thumbnail")
                    {
                        this.Thumbnail.Source = DisplayedFileItem.Thumbnail;
                    }
                    else if (sender == DisplayedFileItem && e.PropertyName == "IsLoading")
                    {
                        this.IsLoading = DisplayedFileItem.IsLoading;
                    }
                    // Runs after every notification, including properties not matched above, so
                    // any other change of the item or the project also lays the image out again.
                    UpdateImageLayout();
                }));
        }

        /// <summary>
        /// Lays out two layers: first the thumbnail, sized to the item's rendered size and rotated,
        /// then the watermark overlay, which is hidden when there is no watermark or its bitmap
        /// cannot be built.
        /// </summary>
        private void UpdateImageLayout()
        {
            // A control whose item is gone (a closed editor, a discarded list entry) has nothing
            // to lay out when its watermark changes.
            if (DisplayedFileItem == null)
            {
                return;
            }
            System.Drawing.Size imageSize = DisplayedFileItem.GetRenderedImageSize();
            // Size.Empty means no rendered size is known yet; the thumbnail keeps its previous
            // size and rotation, but the watermark part below still runs.
            if (imageSize != System.Drawing.Size.Empty)
            {
                this.ImageGrid.Width = imageSize.Width;
                this.ImageGrid.Height = imageSize.Height;
                // One or three quarter turns swap the sides. The element keeps the unrotated
                // proportions, and negative margins let its longer side overflow the grid. For a
                // 200 x 100 rendered size, dx is 100, the element is 100 wide and 200 tall, and
                // the margin is 0, -50, 0, -50. For 100 x 200 the margin is -50, 0, -50, 0
                // instead.
                if (DisplayedFileItem.RotateCount == 1 || DisplayedFileItem.RotateCount == 3)
                {
                    var dx = imageSize.Width - imageSize.Height;
                    var centerHeightHalf = dx / 2.0;
                    var centerWidthHalf = - dx / 2.0;
                    this.Thumbnail.Width = imageSize.Height;
                    this.Thumbnail.Height = imageSize.Width;
                    this.Thumbnail.Margin = new Thickness(Math.Min(0, centerHeightHalf), Math.Min(0, centerWidthHalf), Math.Min(0, centerHeightHalf), Math.Min(0, centerWidthHalf));
                }
                else
                {
                    this.Thumbnail.Width = imageSize.Width;
                    this.Thumbnail.Height = imageSize.Height;
                    this.Thumbnail.Margin = new Thickness(0,0,0,0);
                }
                // Each count adds a quarter turn: 1 gives 90 degrees, 2 gives 180.
                this.ThumbnailRotateTransform.Angle = 90 * DisplayedFileItem.RotateCount;
            }
            if (this.Watermark != null)
            {
                // Built once per watermark; later passes reuse the cached bitmap and only
                // reposition it.
                if (watermarkImageSource == null)
                {
                    try
                    {
                        var watermarkImageStream = this.Watermark.GetMaskedThumbnailStream();
                        if (watermarkImageStream != null)
                        {
                            var tempImageSource = new BitmapImage();
                            tempImageSource.BeginInit();
                            tempImageSource.StreamSource = watermarkImageStream;
                            tempImageSource.EndInit();
                            this.watermarkImageSource = tempImageSource;
                            this.WatermarkImage.Source = this.watermarkImageSource;
                            
                        }
                        else
                        {
                            // A null stream hides the overlay, so no earlier watermark's bitmap
                            // stays on show.
                            this.MarginGrid.Visibility = System.Windows.Visibility.Collapsed;
                            return;
                        }
                    }
                    catch
                    {
                        // Any failure to read or decode the stream hides the overlay; the cache
                        // stays null, so the next layout pass tries again.
                        this.MarginGrid.Visibility = System.Windows.Visibility.Collapsed;
                        return;
                    }
                }

                // MarginGrid insets the overlay area by Distance: Width on the left and right,
                // Height on the top and bottom.
                this.MarginGrid.Margin = new Thickness(this.Watermark.Distance.Width,
                                                        Watermark.Distance.Height,
                                                        Watermark.Distance.Width,
                                                        Watermark.Distance.Height);
                this.WatermarkImage.Opacity = DisplayedFileItem.GetOpacity();
                // Each case pins the image to the chosen corner or edge. The sides facing away
                // from that anchor get a margin of minus Distance, so the image may reach past the
                // inset by that much; on a centred axis both sides get it. With Distance 10 x 5
                // and TopLeft, the margin is 0, 0, -10, -5. Math.Min turns a negative Distance
                // into a zero margin.
                switch (DisplayedFileItem.GetAlignment())
                {
                    case ContentAlignment.TopLeft:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        this.WatermarkImage.Margin = new Thickness(0, 0,
                                                                    Math.Min(0, - Watermark.Distance.Width),
                                                                    Math.Min(0, -Watermark.Distance.Height));
                        break;
                    case ContentAlignment.TopCenter:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        this.WatermarkImage.Margin = new Thickness(Math.Min(0, -Watermark.Distance.Width), 0,
                                                                    Math.Min(0, -Watermark.Distance.Width),
                                                                    Math.Min(0, -Watermark.Distance.Height));
                        break;
                    case ContentAlignment.TopRight:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        this.WatermarkImage.Margin = new Thickness(Math.Min(0, -Watermark.Distance.Width), 0, 0,
                                                                    Math.Min(0, -Watermark.Distance.Height));
                        break;
                    case ContentAlignment.MiddleLeft:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        this.WatermarkImage.Margin = new Thickness(0, Math.Min(0, -Watermark.Distance.Height),
                                                                    Math.Min(0, -Watermark.Distance.Width),
                                                                    Math.Min(0, -Watermark.Distance.Height));
                        break;
                    case ContentAlignment.MiddleCenter:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        this.WatermarkImage.Margin = new Thickness(Math.Min(0, -Watermark.Distance.Width), Math.Min(0, -Watermark.Distance.Height),
                                                                    Math.Min(0, -Watermark.Distance.Width),
                                                                    Math.Min(0, -Watermark.Distance.Height));
                        break;
                    case ContentAlignment.MiddleRight:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        this.WatermarkImage.Margin = new Thickness(Math.Min(0, -Watermark.Distance.Width), Math.Min(0, -Watermark.Distance.Height), 0,
                                                                    Math.Min(0, -Watermark.Distance.Height));
                        break;
                    case ContentAlignment.BottomLeft:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        this.WatermarkImage.Margin = new Thickness(0, Math.Min(0, -Watermark.Distance.Height),
                                                                    Math.Min(0, -Watermark.Distance.Width),
                                                                    0);
                        break;
                    case ContentAlignment.BottomCenter:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        this.WatermarkImage.Margin = new Thickness(Math.Min(0, -Watermark.Distance.Width), Math.Min(0, -Watermark.Distance.Height),
                                                                    Math.Min(0, -Watermark.Distance.Width),
                                                                    0);
                        break;
                    case ContentAlignment.BottomRight:
                        this.WatermarkImage.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        this.WatermarkImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                        this.WatermarkImage.Margin = new Thickness(Math.Min(0, -Watermark.Distance.Width), Math.Min(0, -Watermark.Distance.Height), 0,
                                                                    0);
                        break;
                }
                // The overlay takes the watermark's own size, and the grid is shown only once
                // alignment, margins and size are all set.
                var imgSize = this.Watermark.GetWatermarkSize();
                this.WatermarkImage.Width = imgSize.Width;
                this.WatermarkImage.Height = imgSize.Height;
                this.MarginGrid.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Without a watermark the overlay is hidden.
                this.MarginGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Yields the FileItem in the DataContext, or null for any other value; UpdateImageLayout
        /// and RemoveButton_Click check for null.
        /// </summary>
        public FileItem DisplayedFileItem
        {
            get
            {
                return this.DataContext as FileItem;
            }
        }

        public Watermark Watermark
        {
            get
            {
                return (Watermark)GetValue(WatermarkProperty);
            }
            set
            {
                SetValue(WatermarkProperty, value);
            }
        }

        /// <summary>
        /// Static callback required by the property metadata; it forwards to the instance overload
        /// below.
        /// </summary>
        private static void OnWatermarkChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var thumbnail = target as ImageThumbnail;
            if (thumbnail != null)
            {
                thumbnail.OnWatermarkChanged(e.OldValue as Watermark, e.NewValue as Watermark);
            }
        }

        /// <summary>
        /// Moves the change subscription from the old watermark to the new one and drops the cached
        /// bitmap, because that bitmap came from the old one.
        /// </summary>
        private void OnWatermarkChanged(Watermark oldWatermark, Watermark newWatermark)
        {
            if (oldWatermark != null)
            {
                oldWatermark.PropertyChanged -= new PropertyChangedEventHandler(watermark_PropertyChanged);
            }
            this.watermarkImageSource = null;
            if (newWatermark != null)
            {
                newWatermark.PropertyChanged += watermark_PropertyChanged;
            }
            UpdateImageLayout();
        }

        private void watermark_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two properties clear the cached bitmap; any other change keeps it and
            // just lays it out again.
            if (e.PropertyName == "MaskColor" || e.PropertyName == "Tolerance")
            {
                this.watermarkImageSource = null;
            }
            UpdateImageLayout();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Removes the item only while it is still in its project's Items list.
            if (this.DisplayedFileItem != null && DisplayedFileItem.ParentProject != null)
            {
                if (DisplayedFileItem.ParentProject.Items.Contains(DisplayedFileItem))
                {
                    DisplayedFileItem.ParentProject.Items.Remove(DisplayedFileItem);
                }
            }
        }
    }
}
