/*
 * A WPF control that edits a Project's global image-resize and watermark settings. It treats its
 * DataContext as the Project and mirrors the project's Watermark into a dependency property. Each
 * time either changes, the old object is unhooked and the new one hooked, so only the current
 * project and watermark refresh the check boxes and the masked thumbnail preview. User edits from
 * number boxes, check boxes, the colour picker, the browse dialog and drag-and-drop are written
 * back to the Project or its Watermark. While loaded, a language change re-runs LocalizeUI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Bellarix.WaterMarker.Localization;
using Bellarix.WaterMarker.ProjectComponents;
using Size = System.Drawing.Size;

namespace Bellarix.WaterMarker.Controls
{
	/// <summary>
	/// Interaction logic for GlobalSettings.xaml
	/// </summary>
	public partial class GlobalSettings
	{
		public GlobalSettings()
		{
			// LocalizeUI runs right away so texts exist before the first load. The language
			// subscription is added in Loaded and removed in Unloaded, so the static App event
			// does not hold the control after it leaves the tree.
			InitializeComponent();

			DataContextChanged += GlobalSettings_DataContextChanged;
			Loaded += GlobalSettings_Loaded;
			Unloaded += GlobalSettings_Unloaded;
			LocalizeUI();
		}

		private void GlobalSettings_Unloaded(object sender, RoutedEventArgs e)
		{
			App.ApplicationLanguageChanged -= App_ApplicationLanguageChanged;
		}

		private void GlobalSettings_Loaded(object sender, RoutedEventArgs e)
		{
			App.ApplicationLanguageChanged += App_ApplicationLanguageChanged;
		}

		private void App_ApplicationLanguageChanged(object sender, EventArgs e)
		{
			LocalizeUI();
		}

		/// <summary>
		/// Called from the constructor and on every language change; it reassigns every caption,
		/// and also resets the placement list from EditorPanel.GetAlignmentNames.
		/// </summary>
		private void LocalizeUI()
		{
			ImageSettingsLabel.Text = GlobalSettingsResources.ImageSettings;
			ResizeImagesCheckBox.Content = GlobalSettingsResources.ResizeImages;
			ImagesKeepAspectRatioCheckbox.Content = GlobalSettingsResources.ImagesUniformResize;
			AdjustToOrientationCheckBox.Content = GlobalSettingsResources.ImagesAdjustToOrientation;
			WatermarkSettingsLabel.Text = GlobalSettingsResources.WatermarkSettings;
			CorruptWatermarkTextBlock.Text = GlobalSettingsResources.CorruptWatermark;
			BrowseWatermarkButton.Content = GlobalSettingsResources.BrowseWatermarkButton;
			RemoveWatermarkButton.ToolTip = GlobalSettingsResources.RemoveWatermarkButtonToolTip;
			PlacementLabel.Text = GlobalSettingsResources.Placement;
			PlacementComboBox.ItemsSource = EditorPanel.GetAlignmentNames();
			ResizeWatermarkCheckBox.Content = GlobalSettingsResources.ResizeWatermark;
			WatermarkKeepAspectRatioCheckbox.Content = GlobalSettingsResources.WatermarkKeepAspectRatio;
			DistanceLabel.Text = GlobalSettingsResources.Distance;
			HorizontalDistanceLabel.Text = GlobalSettingsResources.HorizontalDistance;
			VerticalDistanceLabel.Text = GlobalSettingsResources.VerticalDistance;
			UseMaskColorCheckBox.Content = GlobalSettingsResources.UseMaskColor;
			ToleranceLabel.Text = GlobalSettingsResources.Tolerance;
			OpacityLabel.Text = GlobalSettingsResources.Opacity;
			ResetAllImagesButton.Content = GlobalSettingsResources.ResetAllImagesButton;
			// The four unit labels share one resource string.
			pxLabel1.Text = pxLabel2.Text = pxLabel3.Text = pxLabel4.Text = GlobalSettingsResources.px;
		}

		private void GlobalSettings_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Unhooking the previous project stops its property changes from updating this control
			// once another DataContext is set.
			var old = e.OldValue as Project;

			if(old != null)
			{
				old.PropertyChanged -= currentProject_PropertyChanged;
			}

			var project = e.NewValue as Project;

			if(project != null)
			{
				project.PropertyChanged += currentProject_PropertyChanged;

				// Loading is started here so the preview can appear later, when the watermark's
				// Loaded event calls UpdateWatermarkPreview.
				if(project.Watermark != null && !project.Watermark.IsLoaded)
				{
					project.Watermark.BeginLoad();
				}

				// Setting the dependency property runs OnWatermarkChanged, which moves the
				// watermark handlers and refreshes the UI.
				Watermark = project.Watermark; //Taken care of in SetValue
			}
			else
			{
				Watermark = null; //Taken care of in SetValue
			}

			// These calls still matter when the new project holds the same Watermark instance as
			// before: the property value does not change, so OnWatermarkChanged is not called.
			UpdateWatermarkPreview();
			UpdateCheckBoxes();
		}

		/// <summary>
		/// Checks each box exactly when its value is set, and shows the mask colour. Its handlers
		/// then find nothing to change.
		/// </summary>
		private void UpdateCheckBoxes()
		{
			ResizeImagesCheckBox.IsChecked = CurrentProject != null && CurrentProject.ResizeSize != null;
			ResizeWatermarkCheckBox.IsChecked = Watermark != null && Watermark.Size != null;
			UseMaskColorCheckBox.IsChecked = Watermark != null && Watermark.MaskColor != null;
			// The mask colour is read only when the box was just checked, which guarantees
			// Watermark is non-null and MaskColor has a value. The four ARGB channels are copied
			// across from System.Drawing to the WPF colour type.
			if(UseMaskColorCheckBox.IsChecked == true)
			{
				System.Drawing.Color mask = Watermark.MaskColor.Value;
				ColorPickerDropDown.SelectedColor = System.Windows.Media.Color.FromArgb(mask.A, mask.R, mask.G, mask.B);
			}
		}

		/// <summary>
		/// Gets or sets the Watermark associated with this Section.
		/// </summary>
		/// <value>An object of type <see cref="Watermark"/>.</value>
		public Watermark Watermark
		{
			get { return (Watermark)GetValue(WatermarkProperty); }
			set { SetValue(WatermarkProperty, value); }
		}

		/// <summary>
		/// Identifies the WatermarkProperty dependency property
		/// </summary>
		public static readonly DependencyProperty WatermarkProperty =
			DependencyProperty.Register("Watermark", typeof(Watermark), typeof(GlobalSettings),
				new UIPropertyMetadata(null, OnWatermarkChanged));

		/// <summary>
		/// Static change callback required by the dependency property; it forwards to the instance
		/// method when the target is a GlobalSettings.
		/// </summary>
		private static void OnWatermarkChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			var gs = target as GlobalSettings;

			if(gs != null)
			{
				gs.OnWatermarkChanged(e.OldValue as Watermark, e.NewValue as Watermark);
			}
		}

		/// <summary>
		/// Moves the Loaded and PropertyChanged subscriptions from the old watermark to the new
		/// one. The distance boxes are set in code rather than bound, and show 0 when there is no
		/// watermark.
		/// </summary>
		private void OnWatermarkChanged(Watermark oldWatermark, Watermark newWatermark)
		{
			if(oldWatermark != null)
			{
				oldWatermark.Loaded -= watermark_Loaded;
				oldWatermark.PropertyChanged -= watermark_PropertyChanged;
			}

			if(newWatermark != null)
			{
				newWatermark.Loaded += watermark_Loaded;
				newWatermark.PropertyChanged += watermark_PropertyChanged;

				DistanceWidthTextBox.Value = newWatermark.Distance.Width;
				DistanceHeightTextBox.Value = newWatermark.Distance.Height;
			}
			else
			{
				DistanceWidthTextBox.Value = 0;
				DistanceHeightTextBox.Value = 0;
			}

			UpdateWatermarkPreview();
			UpdateCheckBoxes();
		}

		private void watermark_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			//Redraw masked preview...
			if(e.PropertyName == "MaskColor" || e.PropertyName == "Tolerance")
			{
				UpdateWatermarkPreview();
			}
			UpdateCheckBoxes();
		}

		private void watermark_Loaded(object sender, EventArgs e)
		{
			UpdateWatermarkPreview();
		}

		/// <summary>
		/// Shows the thumbnail grid only when the watermark returns a stream and it decodes. A null
		/// stream or a decode error collapses the grid, and a decode error also clears the image
		/// source.
		/// </summary>
		private void UpdateWatermarkPreview()
		{
			bool show = false;

			if(Watermark != null)
			{
				Stream ms = Watermark.GetMaskedThumbnailStream();

				if(ms != null)
				{
					try
					{
						System.Windows.Media.Imaging.BitmapImage thumbnailImage =
							new System.Windows.Media.Imaging.BitmapImage();
						thumbnailImage.BeginInit();
						thumbnailImage.StreamSource = ms;
						thumbnailImage.EndInit();
						// Freezing makes the bitmap read-only and usable from any thread.
						thumbnailImage.Freeze();

						ThumbnailImage.Source = thumbnailImage;
						show = true;
					}
					catch
					{
						ThumbnailImage.Source = null;
					}
				}
			}

			ThumbnailGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		}

		private void currentProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// A replaced watermark or a changed project file both mean the project's watermark
			// must be re-read and, if needed, loaded. Every other property change, ResizeSize for
			// example, only refreshes the check boxes.
			if(e.PropertyName == "Watermark" || e.PropertyName == "ProjectFile")
			{
				if(CurrentProject.Watermark != null && !CurrentProject.Watermark.IsLoaded)
				{
					CurrentProject.Watermark.BeginLoad();
				}

				Watermark = CurrentProject.Watermark; //Taken care of in SetValue
			}
			UpdateCheckBoxes();
		}

		public Project CurrentProject
		{
			// Null whenever the DataContext is not a Project; most handlers below check this
			// first.
			get { return DataContext as Project; }
		}

		/// <summary>
		/// The last folder used is kept under the current user's registry key in the value
		/// "Watermark folder". The read-only open returns null when the key does not exist yet, in
		/// which case the dialog opens at its default location.
		/// </summary>
		private void BrowseWatermarkButton_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.RegistryKey regkey = null;

			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Multiselect = false;
			dialog.Filter = GlobalSettingsResources.OpenWatermarkFilters;

			regkey = Registry.CurrentUser.OpenSubKey(App.ApplicationRegistryKey,
				Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);

			if(regkey != null)
			{
				string watermarkFolder = regkey.GetValue("Watermark folder", string.Empty) as string;

				if(!string.IsNullOrEmpty(watermarkFolder))
				{
					dialog.InitialDirectory = watermarkFolder;
				}

				regkey.Close();
			}

			if(dialog.ShowDialog().GetValueOrDefault(false))
			{
				// CreateSubKey opens the key or creates it, so the chosen folder is saved even on
				// first use.
				regkey = Registry.CurrentUser.CreateSubKey(App.ApplicationRegistryKey,
					Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);

				if(regkey != null)
				{
					regkey.SetValue("Watermark folder", Path.GetDirectoryName(dialog.FileName));
					regkey.Close();
				}

				// The new watermark is not loaded here; currentProject_PropertyChanged starts
				// loading it when the project reports a "Watermark" change.
				CurrentProject.Watermark = new Watermark(dialog.FileName);
			}
		}

		/// <summary>
		/// The typed height is kept and, when the ratio is locked, the width is derived from the
		/// image's native ratio. Example: image 400x200 gives ratio 2, so height 150 gives width
		/// 300. With both maximums at 500, height 600 gives width 1200. Then r = min(500/1200,
		/// 500/600) ≈ 0.417, and the size becomes 500x250.
		/// </summary>
		private void WatermarkHeightTextBox_ValueChanged(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				if(CurrentProject.Watermark.Size != null)
				{
					Size s = new Size(CurrentProject.Watermark.Size.Value.Width, (int)WatermarkHeightTextBox.Value.Value);

					//Watermark's size is adjusted depending on its ratio. Based on presets where the user can break the ratio
					//(eg, Fit inside with N% ), it should not be questioned. We deal with it here: If ratio should be 
					//kept, we adjust the width to proper ratio, and if it's too large we shrink both width and height
					//by witdth ratio.
					if(CurrentProject.Watermark.KeepAspectRatio)
					{
						double ratio = 0;

						if(CurrentProject.Watermark.ImageSize.Width > 0 || CurrentProject.Watermark.ImageSize.Height > 0)
						{
							ratio = (double)CurrentProject.Watermark.ImageSize.Width / CurrentProject.Watermark.ImageSize.Height;
							s.Width = (int)Math.Round(s.Height * ratio);

							int maxSide = (int)Math.Min(
								WatermarkWidthTextBox.MaxValue.HasValue ? WatermarkWidthTextBox.MaxValue.Value : Int32.MaxValue,
								WatermarkHeightTextBox.MaxValue.HasValue ? WatermarkHeightTextBox.MaxValue.Value : Int32.MaxValue);

							if(s.Width > maxSide || s.Height > maxSide)
							{
								double r = Math.Min((double)maxSide / s.Width, (double)maxSide / s.Height);

								s.Width = (int)Math.Round(s.Width * r);
								s.Height = (int)Math.Round(s.Height * r);
							}
						}
					}

					CurrentProject.Watermark.Size = s;
					// Assigning Size does not update the boxes by itself here, so both bindings
					// pull the possibly adjusted pair back into the boxes.
					WatermarkWidthTextBox.GetBindingExpression(NumericValueTextBox.ValueProperty).UpdateTarget();
					WatermarkHeightTextBox.GetBindingExpression(NumericValueTextBox.ValueProperty).UpdateTarget();
				}
			}
		}

		/// <summary>
		/// Mirror of the height handler: the typed width is kept and the height is derived. With
		/// ratio 2, width 300 gives height 150. A pair larger than the smaller of the two box
		/// maximums is scaled down as a whole.
		/// </summary>
		private void WatermarkWidthTextBox_ValueChanged(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				if(CurrentProject.Watermark.Size != null)
				{
					Size s = new Size((int)WatermarkWidthTextBox.Value.Value, CurrentProject.Watermark.Size.Value.Height);

					//Watermark's size is adjusted depending on its ratio. Based on presets where the user can break the ratio
					//(eg, Fit inside with N% ), it should not be questioned. We deal with it here: If ratio should be 
					//kept, we adjust the height to proper ratio, and if it's too large we shrink both width and height
					//by height ratio.
					if(CurrentProject.Watermark.KeepAspectRatio)
					{
						double ratio = 0;

						if(CurrentProject.Watermark.ImageSize.Width > 0 || CurrentProject.Watermark.ImageSize.Height > 0)
						{
							ratio = (double)CurrentProject.Watermark.ImageSize.Width / CurrentProject.Watermark.ImageSize.Height;
							s.Height = (int)Math.Round(s.Width / ratio);

							int maxSide = (int)Math.Min(
								WatermarkWidthTextBox.MaxValue.HasValue ? WatermarkWidthTextBox.MaxValue.Value : Int32.MaxValue,
								WatermarkHeightTextBox.MaxValue.HasValue ? WatermarkHeightTextBox.MaxValue.Value : Int32.MaxValue);

							if(s.Width > maxSide || s.Height > maxSide)
							{
								double r = Math.Min((double)maxSide / s.Width, (double)maxSide / s.Height);

								s.Width = (int)Math.Round(s.Width * r);
								s.Height = (int)Math.Round(s.Height * r);
							}
						}
					}

					CurrentProject.Watermark.Size = s;
					WatermarkWidthTextBox.GetBindingExpression(NumericValueTextBox.ValueProperty).UpdateTarget();
					WatermarkHeightTextBox.GetBindingExpression(NumericValueTextBox.ValueProperty).UpdateTarget();
				}
			}
		}

		/// <summary>
		/// Image resize dimensions are edited independently, with no ratio handling, and only while
		/// ResizeSize has a value. Otherwise the box edit is ignored.
		/// </summary>
		private void ImageWidthTextBox_ValueChanged(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null)
			{
				if(CurrentProject.ResizeSize != null)
				{
					CurrentProject.ResizeSize = new Size((int)ImageWidthTextBox.Value.Value, CurrentProject.ResizeSize.Value.Height);
				}
			}
		}

		private void ImageHeightTextBox_ValueChanged(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null)
			{
				if(CurrentProject.ResizeSize != null)
				{
					CurrentProject.ResizeSize = new Size(CurrentProject.ResizeSize.Value.Width, (int)ImageHeightTextBox.Value.Value);
				}
			}
		}

		/// <summary>
		/// A default is set only when Size is null, so checking the box from UpdateCheckBoxes keeps
		/// an existing size. The default is the watermark's native ImageSize, or 200x200 when that
		/// is empty.
		/// </summary>
		private void ResizeWatermarkCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				if(CurrentProject.Watermark.Size == null)
				{
					if(CurrentProject.Watermark.ImageSize != Size.Empty)
					{
						CurrentProject.Watermark.Size = CurrentProject.Watermark.ImageSize;
					}
					else
					{
						CurrentProject.Watermark.Size = new Size(200, 200);
					}
				}
			}
		}

		/// <summary>
		/// Default resize target of 1024x768, set only when no size exists yet.
		/// </summary>
		private void ResizeImagesCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null)
			{
				if(CurrentProject.ResizeSize == null)
				{
					CurrentProject.ResizeSize = new Size(1024, 768);
				}
			}
		}

		/// <summary>
		/// Default mask colour is fully opaque (255, 0, 255), applied only when no mask colour is
		/// set.
		/// </summary>
		private void UseMaskColorCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				if(CurrentProject.Watermark.MaskColor == null)
				{
					CurrentProject.Watermark.MaskColor = System.Drawing.Color.FromArgb(255, 255, 0, 255);
				}
			}
		}

		/// <summary>
		/// Distance is a Size that is replaced as a whole, so each box keeps the other component as
		/// it stands.
		/// </summary>
		private void DistanceHeightTextBox_ValueChanged(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				CurrentProject.Watermark.Distance = new Size(CurrentProject.Watermark.Distance.Width, (int)DistanceHeightTextBox.Value.Value);
			}
		}

		private void DistanceWidthTextBox_ValueChanged(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				CurrentProject.Watermark.Distance = new Size((int)DistanceWidthTextBox.Value.Value, CurrentProject.Watermark.Distance.Height);
			}
		}

		/// <summary>
		/// A null MaskColor means no masking; UpdateCheckBoxes reads null as unchecked.
		/// </summary>
		private void UseMaskColorCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				CurrentProject.Watermark.MaskColor = null;
			}
		}

		/// <summary>
		/// A null Size turns watermark resizing off.
		/// </summary>
		private void ResizeWatermarkCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				CurrentProject.Watermark.Size = null;
			}
		}

		/// <summary>
		/// A null ResizeSize turns image resizing off.
		/// </summary>
		private void ResizeImagesCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null)
			{
				CurrentProject.ResizeSize = null;
			}
		}

		/// <summary>
		/// The picked colour, alpha included, is stored only while the mask box is checked. Picking
		/// a colour with the box unchecked leaves MaskColor null.
		/// </summary>
		private void ColorPickerDropDown_SelectedColorChanged(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Watermark != null)
			{
				if(UseMaskColorCheckBox.IsChecked.GetValueOrDefault(false))
				{
					System.Windows.Media.Color selectedColor = ColorPickerDropDown.SelectedColor;
					CurrentProject.Watermark.MaskColor =
						System.Drawing.Color.FromArgb(selectedColor.A, selectedColor.R, selectedColor.G, selectedColor.B);
				}
			}
		}

		/// <summary>
		/// Shows that a drop is accepted only for exactly one file. Data that is not a file drop
		/// leaves Effects as it was.
		/// </summary>
		private void WatermarkGrid_DragEnter(object sender, DragEventArgs e)
		{
			IDataObject iData = e.Data;

			if(iData.GetDataPresent(DataFormats.FileDrop))
			{
				string[] files = iData.GetData(DataFormats.FileDrop) as string[];

				//Should only drop 1 file.
				if(files != null && files.Length == 1)
				{
					e.Effects = DragDropEffects.All;
				}
				else
				{
					e.Effects = DragDropEffects.None;
				}
			}
		}

		/// <summary>
		/// The dropped file is loaded before it is assigned, so a file that fails to load never
		/// replaces the current watermark. The event is marked handled only when the path exists.
		/// </summary>
		private void WatermarkGrid_Drop(object sender, DragEventArgs e)
		{
			IDataObject iData = e.Data;

			if(iData.GetDataPresent(DataFormats.FileDrop))
			{
				string[] files = iData.GetData(DataFormats.FileDrop) as string[];

				//Should only drop 1 file.
				if(files != null && files.Length == 1)
				{
					FileInfo dropped = new FileInfo(files[0]);

					if(dropped.Exists)
					{
						Watermark w = new Watermark(dropped.FullName);
						w.Loaded += droppedWatermark_Loaded;
						w.BeginLoad();

						e.Handled = true;
					}
				}
			}
		}

		/// <summary>
		/// Unsubscribing makes this run once per dropped watermark. CurrentProject is read when
		/// loading finishes, so the watermark goes to whichever project is current at that moment.
		/// </summary>
		private void droppedWatermark_Loaded(object sender, EventArgs e)
		{
			Watermark w = sender as Watermark;

			if(w != null)
			{
				w.Loaded -= droppedWatermark_Loaded;

				if(!w.IsFailed && CurrentProject != null)
				{
					CurrentProject.Watermark = w;
				}
			}
		}

		/// <summary>
		/// Setting the project's watermark to null flows back through
		/// currentProject_PropertyChanged, which clears the preview and check boxes.
		/// </summary>
		private void RemoveWatermarkButton_Click(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null)
			{
				CurrentProject.Watermark = null;
			}
		}

		private void ResetAllImagesButton_Click(object sender, RoutedEventArgs e)
		{
			if(CurrentProject != null && CurrentProject.Items != null)
			{
				// Iterates a copy of the items, so the loop does not enumerate the live collection
				// while each item is being changed.
				var itemsCopy = new FileItem[CurrentProject.Items.Count];
				CurrentProject.Items.CopyTo(itemsCopy, 0);

				foreach(FileItem item in itemsCopy)
				{
					// Sets both LocalOpacity and LocalAlignment to null on every item.
					item.LocalOpacity = null;
					item.LocalAlignment = null;
				}
			}
		}
	}
}
