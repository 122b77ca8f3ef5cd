/*
 * Holds the current Project as the window's DataContext, lists its image items, opens an
 * EditorPanel for the selected one, and imports, saves, loads and exports projects. Setting
 * CurrentProject raises DataContextChanged, which moves the handlers to the new project and its
 * collection, closes the open editor and refreshes the title, toolbar and counter. Exports run on
 * a BackgroundWorker whose thread sends each error or overwrite question as ExportProgressData
 * through ReportProgress, then blocks on its reset event until the UI-thread handler writes the
 * answer back. Window bounds, state, expander state and the last folders persist under the current
 * user's registry key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Threading;
using Bellarix.Imaging.Watermarker;
using Bellarix.WaterMarker.ProjectComponents;
using Bellarix.WaterMarker.Localization;
using Bellarix.WaterMarker.Controls;
using WindowsDialog = System.Windows.Forms.DialogResult;
using Microsoft.Win32;
using System.Windows.Forms;
using Size = System.Drawing.Size;
using MessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using DragEventArgs = System.Windows.DragEventArgs;
using IDataObject = System.Windows.IDataObject;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace Bellarix.WaterMarker
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Help provider pointed at the compiled help file in the constructor.
		/// </summary>
		private HelpProvider helpProvider;
		/// <summary>
		/// Editor panel created for the most recent selection, or null once it has closed; toolbar
		/// state, keyboard routing and the item-removal checks all read it.
		/// </summary>
		private EditorPanel lastEditorPanel;
		/// <summary>
		/// Worker of the running export. It is set in StartExportImages and cleared in
		/// exportWorker_RunWorkerCompleted, so it is null while no export runs.
		/// </summary>
		private BackgroundWorker exportWorker;
		/// <summary>
		/// Modeless progress window of the running export, with the same lifetime as exportWorker.
		/// </summary>
		private ExportProgressDialog progressDialog;
		/// <summary>
		/// Modifier state kept by OnPreviewKeyDown and OnPreviewKeyUp, because shortcuts are
		/// matched on the key event of the letter alone.
		/// </summary>
		private bool ctrlPressed;
		private bool shiftPressed;

		/// <summary>
		/// Restores the saved window layout from the registry before the window is shown, then
		/// creates an empty project and wires loading, unloading and localization.
		/// </summary>
		public MainWindow()
		{
			this.InitializeComponent();

			// Shortcut for current data context
			this.DataContextChanged += new DependencyPropertyChangedEventHandler(MainWindow_DataContextChanged);
			this.Title = App.APPLICATIONNAME;

			// Set up help provider
			this.helpProvider = new HelpProvider();
			this.helpProvider.HelpNamespace = "WMGuide.chm";

			// Find previously set window size
			Microsoft.Win32.RegistryKey registry;
			// Opened read-only. OpenSubKey returns null on a first run, when the key does not
			// exist yet, so every stored setting is optional.
			registry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(App.ApplicationRegistryKey, false);
			if (registry != null)
			{
				// Window dimensions
				string s = (string)registry.GetValue("MainWindow", string.Empty);
				if (!string.IsNullOrEmpty(s))
				{
					// OnClosing writes the value as "left,top,width,height" in invariant culture,
					// for example "100,50,1024,768".
					string[] parts = s.Split(new char[] { ',' });
					if (parts.Length == 4)
					{
						// A part that fails to parse becomes 0. For left and top that puts the
						// window at the screen edge; for width or height it makes the check below
						// skip the whole restore.
						int left = 0, top = 0, width = 0, height = 0;
						if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out left))
						{
							left = 0;
						}
						if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out top))
						{
							top = 0;
						}
						if (!int.TryParse(parts[2], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out width))
						{
							width = 0;
						}
						if (!int.TryParse(parts[3], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out height))
						{
							height = 0;
						}

						// Only a positive size is applied, so "100,50,0,768" or a garbled value
						// leaves the XAML defaults in place.
						if (width > 0 && height > 0)
						{
							this.Left = left;
							this.Top = top;
							this.Width = width;
							this.Height = height;
						}
					}
				}

				// Window state
				// The state is applied only when the value is a DWORD, so a value of another kind
				// cannot break the cast.
				if (registry.GetValue("MainWindowState", null) != null && registry.GetValueKind("MainWindowState") == RegistryValueKind.DWord)
				{
					// The DWORD holds the WindowState value stored by OnClosing, which never
					// writes Minimized.
					this.WindowState = (WindowState)(int)registry.GetValue("MainWindowState", 0);
				}

				//Watermark expanded
				if (registry.GetValue("Watermark expanded", null) != null && registry.GetValueKind("Watermark expanded") == RegistryValueKind.DWord)
				{
					// Any non-zero DWORD expands the settings panel.
					this.expander.IsExpanded = (int)registry.GetValue("Watermark expanded", 0) != 0;
				}

				registry.Close();
			}

			// Keeps the editor grid sized to the free area whenever the scroll viewer changes
			// size.
			this.EditorScrollViewer.SizeChanged += this.EditorScrollViewer_SizeChanged;

			// Assigned after DataContextChanged is hooked, so MainWindow_DataContextChanged
			// subscribes to this first project and sets the empty-project overlay, counter, title
			// and toolbar.
			this.CurrentProject = new Project();
			this.Loaded += this.MainWindow_Loaded;
			this.Unloaded += this.MainWindow_Unloaded;

			// Localizes once here; later language changes arrive through
			// App.ApplicationLanguageChanged, which MainWindow_Loaded subscribes to.
			this.LocalizeUI();
		}

		/// <summary>
		/// Sizes the grid from the dock panel minus the expander and a 50-unit margin, with floors
		/// of 550 by 500. Example: a 1000-wide panel and a 300-wide expander give max(550, 650) =
		/// 650; a 700-wide panel gives 550, so the scroll viewer scrolls instead of squeezing the
		/// editor.
		/// </summary>
		private void EditorScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.Dispatcher.Invoke(() =>
			{
				this.EditorContainerGrid.Width = Math.Max(550, this.EditorAreaDockPanel.ActualWidth - this.expander.ActualWidth - 50);
				this.EditorContainerGrid.Height = Math.Max(500, this.EditorAreaDockPanel.ActualHeight - 50);
			});
		}

		#region Window events

		/// <summary>
		/// Removes the handler from the static App event so that event no longer references this
		/// window.
		/// </summary>
		private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
		{
			App.ApplicationLanguageChanged -= this.App_ApplicationLanguageChanged;
		}

		/// <summary>
		/// Initialize window
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// RefreshUI re-measures the window five seconds later on the dispatcher.
			this.RefreshUI();

			App.ApplicationLanguageChanged += this.App_ApplicationLanguageChanged;
			App.LicenseInvalidated += this.App_LicenseInvalidated;
		}

		/// <summary>
		/// The title shows the demo or the full application name from App.IsDemo, so it is rebuilt
		/// when the license state changes.
		/// </summary>
		private void App_LicenseInvalidated(object sender, EventArgs e)
		{
			this.UpdateWindowTitle();
		}

		private void App_ApplicationLanguageChanged(object sender, EventArgs e)
		{
			this.LocalizeUI();
		}

		/// <summary>
		/// Localizes compoents
		/// </summary>
		private void LocalizeUI()
		{
			// Images statistics
			if (this.CurrentProject != null && this.CurrentProject.Items != null)
			{
				// The singular word is used for counts of 0 and 1 and the plural from 2 upward;
				// the same expression is repeated everywhere the counter is refreshed.
				this.NumberOfFilesTextBlock.Text = string.Format(MainWindowResources.ImagesListedText, this.CurrentProject.Items.Count,
					this.CurrentProject.Items.Count > 1 ? MainWindowResources.ImagesText : MainWindowResources.ImageText);
			}
			else
			{
				this.NumberOfFilesTextBlock.Text = string.Empty;
			}

			// Toolbar
			this.NewProjectButton.ToolTip = MainWindowResources.NewProjectBottonToolTip;
			this.OpenProjectButton.ToolTip = MainWindowResources.OpenProjectButtonToolTip;
			this.SaveProjectButton.ToolTip = MainWindowResources.SaveProjectButtonToolTip;
			this.SaveWithImagesProjectButton.ToolTip = MainWindowResources.SaveProjectWithImagesButtonToolTip;
			this.ImportImagesButton.ToolTip = MainWindowResources.ImportImagesButtonToolTip;
			this.ExportCurrentImageButton.ToolTip = MainWindowResources.ExportCurrentImageButtonToolTip;
			this.ExportImagesButton.ToolTip = MainWindowResources.ExportImagesButtonToolTip;
			this.AboutButton.ToolTip = MainWindowResources.AboutButtonToolTip;

			// Empty project
			this.EmptyProjectLabel.Text = MainWindowResources.ThisProjectIsEmpty;

			// Expander
			this.ExpanderLabel.Text = MainWindowResources.ImageAndWatermarkSettings;
		}

		#endregion

		/// <summary>
		/// Saves application settings
		/// </summary>
		/// <param name="e"></param>
		protected override void OnClosing(CancelEventArgs e)
		{
			// Save widow state
			Microsoft.Win32.RegistryKey registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(App.ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
			if (registry != null)
			{
				// A minimized state is not stored, so the next start restores the last normal or
				// maximized state rather than opening minimized.
				if (this.WindowState != WindowState.Minimized)
				{
					// Bounds are written only in the normal state, so closing while maximized
					// keeps the bounds saved by an earlier normal close.
					if (this.WindowState == WindowState.Normal)
					{
						// The "{0:0}" format rounds each double to a whole number, matching the
						// int parsing in the constructor; a Left of 100.4 is written as 100.
						registry.SetValue("MainWindow", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0},{3:0}", this.Left, this.Top, this.Width, this.Height));
					}
					registry.SetValue("MainWindowState", (int)this.WindowState, RegistryValueKind.DWord);
				}
				registry.SetValue("Watermark expanded", this.expander.IsExpanded ? 1 : 0, RegistryValueKind.DWord);
				registry.Close();
			}

			base.OnClosing(e);
		}

		#region Properties and events

		/// <summary>
		/// Watches data context changes and updates UI
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Handlers move from the old project to the new one, so changes in a replaced project
			// no longer reach this window.
			if (e.OldValue is Project)
			{
				Project oldProject = e.OldValue as Project;
				oldProject.PropertyChanged -= this.CurrentProject_PropertyChanged;
				if (oldProject.Items != null)
				{
					oldProject.Items.CollectionChanged -= this.Items_CollectionChanged;
				}
			}

			if (e.NewValue is Project)
			{
				Project newProject = e.NewValue as Project;
				newProject.PropertyChanged += this.CurrentProject_PropertyChanged;
				if (newProject.Items != null)
				{
					newProject.Items.CollectionChanged += this.Items_CollectionChanged;
					// Selects the first item about a second later, once the list box shows the
					// items.
					this.ShowFirstImageIfNeeded();
				}
				// CurrentProject already returns e.NewValue here, because its getter reads
				// DataContext.
				this.EmptyProjectGrid.Visibility = (this.CurrentProject.Items == null || this.CurrentProject.Items.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

				this.NumberOfFilesTextBlock.Text = string.Format(MainWindowResources.ImagesListedText, this.CurrentProject.Items.Count,
					this.CurrentProject.Items.Count > 1 ? MainWindowResources.ImagesText : MainWindowResources.ImageText);
			}
			else
			{
				// When the data context is not a project the empty-project overlay is shown.
				this.EmptyProjectGrid.Visibility = Visibility.Visible;
			}

			// An open editor shows an item of the previous project, so it is closed.
			if (this.lastEditorPanel != null)
			{
				this.lastEditorPanel.Close();
			}

			this.UpdateWindowTitle();
			this.UpdateToolbar();
		}

		/// <summary>
		/// Keeps the editor, overlay, selection, toolbar and counter in step with changes to the
		/// item list.
		/// </summary>
		private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// A Reset notification lists no removed items, so the editor is closed whatever it
			// shows.
			if (e.Action == NotifyCollectionChangedAction.Reset && this.lastEditorPanel != null)
			{
				this.lastEditorPanel.Close();
			}
			// For removals, the editor closes only when its DataContext is one of the removed
			// items.
			if (e.OldItems != null && this.lastEditorPanel != null)
			{
				// Check if editor panel edit list item
				foreach (object item in e.OldItems)
				{
					if (item == this.lastEditorPanel.DataContext)
					{
						this.lastEditorPanel.Close();
						break;
					}
				}
			}

			// Shortcut for items collection
			this.EmptyProjectGrid.Visibility = (this.CurrentProject.Items == null || this.CurrentProject.Items.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

			this.ShowFirstImageIfNeeded();
			this.UpdateToolbar();

			this.NumberOfFilesTextBlock.Text = string.Format(MainWindowResources.ImagesListedText, this.CurrentProject.Items.Count,
				this.CurrentProject.Items.Count > 1 ? MainWindowResources.ImagesText : MainWindowResources.ImageText);
		}

		/// <summary>
		/// After a one-second sleep on a separate thread, BeginInvoke checks on the UI thread and
		/// selects index 0 only when nothing is selected, so an existing selection is kept.
		/// IsBackground keeps the sleeping thread from holding the process open at exit.
		/// </summary>
		private void ShowFirstImageIfNeeded()
		{
			Thread th = new Thread(() =>
			{
				Thread.Sleep(1000);
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					// Select first image to display after import
					if (this.PicturesListBox.Items.Count > 0 && this.PicturesListBox.SelectedItem == null)
					{
						this.PicturesListBox.SelectedIndex = 0;
					}
				}));
			});
			th.IsBackground = true;
			th.Start();
		}

		/// <summary>
		/// Updates toolbar
		/// </summary>
		private void UpdateToolbar()
		{
			// Saving with images and batch export need at least one item; exporting the current
			// image needs an editor whose image has loaded and not failed.
			this.SaveWithImagesProjectButton.IsEnabled = this.CurrentProject.Items.Count > 0;
			this.ExportImagesButton.IsEnabled = this.CurrentProject.Items.Count > 0;

			this.ExportCurrentImageButton.IsEnabled = this.lastEditorPanel != null && !this.lastEditorPanel.IsFailed && this.lastEditorPanel.IsLoaded;
		}

		/// <summary>
		/// A change of "Items" means the project swapped in a new collection: the handler attaches
		/// to it and closes the editor, which showed an item of the earlier collection.
		/// </summary>
		private void CurrentProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "ProjectName")
			{
				this.UpdateWindowTitle();
			}
			else if (e.PropertyName == "Items")
			{
				// Update bindings to new items collection
				this.CurrentProject.Items.CollectionChanged += this.Items_CollectionChanged;
				if (this.lastEditorPanel != null)
				{
					this.lastEditorPanel.Close();
				}
				this.EmptyProjectGrid.Visibility = (this.CurrentProject.Items == null || this.CurrentProject.Items.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

				this.NumberOfFilesTextBlock.Text = string.Format(MainWindowResources.ImagesListedText, this.CurrentProject.Items.Count,
					this.CurrentProject.Items.Count > 1 ? MainWindowResources.ImagesText : MainWindowResources.ImageText);
			}
		}

		/// <summary>
		/// Produces "ProjectName - ApplicationName", or the application name alone with no project;
		/// both use the demo variant while App.IsDemo is set.
		/// </summary>
		private void UpdateWindowTitle()
		{
			if (this.CurrentProject == null)
			{
				this.Title = App.IsDemo ? MainWindowResources.DemoApplicationName : MainWindowResources.ApplicationName;
			}
			else
			{
				this.Title = string.Format("{0} - {1}", this.CurrentProject.ProjectName, App.IsDemo ? MainWindowResources.DemoApplicationName : MainWindowResources.ApplicationName);
			}
		}

		/// <summary>
		/// Current project
		/// </summary>
		public Project CurrentProject
		{
			// Backed by DataContext, so assigning it raises DataContextChanged and runs the
			// rewiring in MainWindow_DataContextChanged.
			get
			{
				return this.DataContext as Project;
			}
			set
			{
				this.DataContext = value;
			}
		}

		#endregion

		#region Editor

		/// <summary>
		/// Each selection of a FileItem builds a new EditorPanel bound to it; a selection that is
		/// not a FileItem, such as none, leaves the editor as it is.
		/// </summary>
		private void PicturesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.PicturesListBox.SelectedItem is FileItem)
			{
				// The field points to the new panel before older panels are closed, and
				// editorPanel_Closed clears it only when the sender is that same panel, so the new
				// one stays referenced.
				this.lastEditorPanel = new EditorPanel();
				this.lastEditorPanel.DataContext = this.PicturesListBox.SelectedItem;

				// Older panels are closed through Close; editorPanel_Closed removes a closed panel
				// from the grid and unhooks it.
				if (this.EditorContainerGrid.Children.Count > 0)
				{
					for (int i = 0; i < this.EditorContainerGrid.Children.Count; i++)
					{
						if (this.EditorContainerGrid.Children[i] is EditorPanel)
						{
							((EditorPanel)this.EditorContainerGrid.Children[i]).Close();
						}
					}
				}

				this.EditorContainerGrid.Children.Add(this.lastEditorPanel);

				// These four subscriptions are undone in editorPanel_Closed.
				this.lastEditorPanel.ImageLoadingFinished += this.editorPanel_ImageLoadingFinished;
				this.lastEditorPanel.Closed += this.editorPanel_Closed;
				this.lastEditorPanel.PreviousImageSelected += this.editorPanel_PreviousImageSelected;
				this.lastEditorPanel.NextImageSelected += this.editorPanel_NextImageSelected;
				this.lastEditorPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
				this.lastEditorPanel.VerticalAlignment = VerticalAlignment.Stretch;

				// Focusing the editor lets OnPreviewKeyDown pass crop and rotation keys to it.
				this.lastEditorPanel.Focus();

				this.PicturesListBox.ScrollIntoView(this.PicturesListBox.SelectedItem);
				this.UpdateToolbar();
			}

			// Queues a re-measure about eight seconds later: three seconds here plus the
			// five-second delay inside RefreshUI.
			Thread th = new Thread(() =>
			{
				Thread.Sleep(3000);
				this.RefreshUI();
			});
			th.Start();
		}

		private void editorPanel_ImageLoadingFinished(object sender, RoutedEventArgs e)
		{
			this.UpdateToolbar();
		}

		/// <summary>
		/// Wraps from the last item to the first: with four items, index 3 becomes 0 and index 1
		/// becomes 2. If the edited item is no longer listed, IndexOf gives -1 and the first item
		/// is selected.
		/// </summary>
		private void editorPanel_NextImageSelected(object sender, RoutedEventArgs e)
		{
			EditorPanel panel = sender as EditorPanel;
			if (panel != null)
			{
				// Get file item for current editor panel
				int currentIndex = this.CurrentProject.Items.IndexOf(panel.EditedFileItem);
				if (currentIndex >= this.CurrentProject.Items.Count - 1)
				{
					currentIndex = 0;
				}
				else
				{
					currentIndex++;
				}

				this.PicturesListBox.SelectedIndex = currentIndex;
			}
		}

		/// <summary>
		/// Wraps from the first item to the last: with four items, index 0 becomes 3 and index 2
		/// becomes 1. Setting SelectedIndex raises PicturesListBox_SelectionChanged, which opens
		/// the editor for the new item.
		/// </summary>
		private void editorPanel_PreviousImageSelected(object sender, RoutedEventArgs e)
		{
			EditorPanel panel = sender as EditorPanel;
			if (panel != null)
			{
				// Get file item for current editor panel
				int currentIndex = this.CurrentProject.Items.IndexOf(panel.EditedFileItem);
				if (currentIndex == 0)
				{
					currentIndex = this.CurrentProject.Items.Count - 1;
				}
				else
				{
					currentIndex--;
				}

				this.PicturesListBox.SelectedIndex = currentIndex;
			}
		}

		/// <summary>
		/// Releases a closed panel: clears the field when it is the current one, detaches its data
		/// context, removes it from the grid and unhooks the four handlers this window attached.
		/// </summary>
		private void editorPanel_Closed(object sender, RoutedEventArgs e)
		{
			if (this.lastEditorPanel == sender)
			{
				this.lastEditorPanel = null;
			}

			EditorPanel panel = sender as EditorPanel;
			if (panel != null)
			{
				panel.DataContext = null; // Removes any dependency from currently edited image
				if (this.EditorContainerGrid.Children.Contains(panel))
				{
					this.EditorContainerGrid.Children.Remove(panel);
				}

				panel.Closed -= this.editorPanel_Closed;
				panel.PreviousImageSelected -= this.editorPanel_PreviousImageSelected;
				panel.NextImageSelected -= this.editorPanel_NextImageSelected;
				panel.ImageLoadingFinished -= this.editorPanel_ImageLoadingFinished;

				// Forces a full collection and waits for finalizers, so objects the released panel
				// held are collected and finalized now instead of at a later collection.
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}

			this.UpdateToolbar();
		}

		#endregion

		#region Export dialog

		/// <summary>
		/// OnExportCompleted
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void exportWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Runs on the UI thread once DoWork has returned, whether the export finished, was
			// cancelled or was aborted.
			bool openExportFolder = false;

			// Close dialog
			if (this.progressDialog != null)
			{
				// The checkbox value is read before the dialog is closed.
				openExportFolder = this.progressDialog.OpenExportFolder;
				this.progressDialog.Close();
				this.progressDialog.Canceled -= this.progressDialog_Canceled;
				this.progressDialog = null;
			}

			// Remove event handlers
			if (this.exportWorker == sender)
			{
				this.exportWorker.ProgressChanged -= this.exportWorker_ProgressChanged;
				this.exportWorker.DoWork -= this.exportWorker_DoWork;
				this.exportWorker.RunWorkerCompleted -= this.exportWorker_RunWorkerCompleted;
				this.exportWorker.Dispose();
				this.exportWorker = null;
			}

			// Re-enables the window that StartExportImages disabled for the export.
			this.IsEnabled = true;
			this.RefreshUI();

			this.Focus();

			// Open export folder
			if (!e.Cancelled)
			{
				if (openExportFolder && !string.IsNullOrEmpty(this.CurrentProject.ExportDirectory))
				{
					// UseShellExecute hands the folder path to the shell to open.
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(this.CurrentProject.ExportDirectory) { UseShellExecute = true });
				}
			}
		}

		/// <summary>
		/// OnExportProgress
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void exportWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Runs on the UI thread, because BackgroundWorker raises ProgressChanged through the
			// synchronization context it was started from; dialogs can therefore be shown here
			// while the worker thread waits on data.ResetEvent.
			BackgroundWorker worker = sender as BackgroundWorker;

			if (e.UserState is ExportProgressData)
			{
				ExportProgressData data = e.UserState as ExportProgressData;
				// Reports without a FileItem, as sent for watermark, folder and image-creation
				// errors, clear the status text.
				if (this.progressDialog != null)
				{
					this.progressDialog.ProgressPercent = e.ProgressPercentage;
					if (data.FileItem != null)
					{
						this.progressDialog.StatusText = data.FileItem.FileInfo.Name;
					}
					else
					{
						this.progressDialog.StatusText = string.Empty;
					}
				}

				// Handle export exception
				if (data.Exception != null)
				{
					// Shows the error, owned by this window, with the buttons the worker
					// requested. Any answer other than Abort, Retry or Ignore, such as OK from a
					// box without those buttons, is stored as Retry.
					WindowsDialog result = System.Windows.Forms.MessageBox.Show(new WindowWrapper(this), data.ExceptionMessage, "Error in export", data.DialogButtons, MessageBoxIcon.Error);
					if (result == WindowsDialog.Abort || result == WindowsDialog.Retry || result == WindowsDialog.Ignore)
					{
						data.DialogResult = result;
					}
					else
					{
						data.DialogResult = WindowsDialog.Retry;
					}

					// Cancel export no matter what
					if (data.DialogResult == WindowsDialog.Abort)
					{
						// Abort also requests cancellation, so the worker loops stop at their next
						// CancellationPending check.
						worker.CancelAsync();
					}
				}

				// Handle overwrite prompt
				else if (data.ShowOverwriteDialog)
				{
					// The chosen OverwriteResult goes back through the shared data object; Cancel
					// also cancels the worker.
					OverwriteFileForm overwriteDialog = new OverwriteFileForm();
					overwriteDialog.FileName = data.TargetPath;
					data.OverwriteDialogResult = overwriteDialog.ShowDialog(new WindowWrapper(this));
					if (data.OverwriteDialogResult == OverwriteFileForm.OverwriteResult.Cancel)
					{
						worker.CancelAsync();
					}
				}

				// Runs once the file has been written. When the target was the original file (a
				// batch export with no export folder writes there, and the paths are compared
				// ignoring case), the rotation is already part of the saved pixels. Keeping
				// RotateCount would rotate the image a second time on the next export.
				if (data.ExportCompleted && data.FileItem != null)
				{
					// Clear rotation and crop when overwriting is used
					if (data.FileItem.FileInfo != null && string.Equals(data.TargetPath, data.FileItem.FileInfo.FullName, StringComparison.CurrentCultureIgnoreCase))
					{
						data.FileItem.RotateCount = 0;
					}
				}

				// Inform worker thread about finished dialog
				if (data.ResetEvent != null)
				{
					// Set must follow every answer written above, because the worker reads
					// DialogResult or OverwriteDialogResult as soon as its WaitOne returns.
					// Reports without a ResetEvent, such as plain progress, expect no answer.
					data.ResetEvent.Set();
				}
			}
		}

		/// <summary>
		/// Does demanded export
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void exportWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread. e.Argument is { project } for a batch or { fileItem,
			// targetPath } for the current image. Each question to the user goes through
			// ReportProgress with a ManualResetEvent this thread waits on. actionResult steers the
			// loops: Retry means go on, Ignore skips one file, Abort stops the export.
			BackgroundWorker worker = sender as BackgroundWorker;
			object[] args = (object[])e.Argument;
			bool singleItemMode = false;
			Project project = null;
			FileItem item = null;

			if (args[0] is Project)
			{
				project = args[0] as Project;
			}
			else
			{
				item = args[0] as FileItem;
				project = item.ParentProject;
				singleItemMode = true;
			}

			// With no export folder a batch writes back over the source files, so no overwrite
			// prompt appears; a single export writes to the path picked in the save dialog.
			bool overwriteYesToAll = string.IsNullOrEmpty(project.ExportDirectory) || singleItemMode; //always overwrite when exporting single images, export with no export folder means regular save action
			// None until the first prompt; later it holds the last answer, so a NoToAll lets later
			// files skip the prompt.
			OverwriteFileForm.OverwriteResult overwriteResult = OverwriteFileForm.OverwriteResult.None;

			MemoryStream watermarkMemoryStream = null;
			WindowsDialog actionResult = WindowsDialog.Retry;

			// Initializing watermark
			try
			{
				// The watermark file is read fully into memory so it is not held open during the
				// export; each image later decodes its own copy of these bytes.
				if (project.Watermark != null)
				{
					// Copy watermark to memory stream so outer file is no locked
					System.IO.FileStream tempStream = project.Watermark.FileInfo.OpenRead();
					System.IO.MemoryStream watermarkStream = new MemoryStream();
					byte[] data = new byte[32768];
					int count = 0;
					while ((count = tempStream.Read(data, 0, data.Length)) > 0)
					{
						watermarkStream.Write(data, 0, count);
					}
					// Close temp stream
					watermarkStream.Flush();
					watermarkStream.Position = 0;
					tempStream.Close();

					watermarkMemoryStream = watermarkStream;
				}
			}
			catch (Exception ex)
			{
				System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);
				string message = ExceptionResources.WatermarkLoadException;
				if (ex is FileNotFoundException)
				{
					message = string.Format(ExceptionResources.WatermarkMissingException, project.Watermark.FileInfo.FullName);
				}
				// Reported without a FileItem, then this thread waits for the dialog; whatever the
				// answer, actionResult becomes Abort and no image is exported.
				worker.ReportProgress(0, new ExportProgressData { Exception = ex, FileItem = null, ResetEvent = resetEvent, ExceptionMessage = message});
				resetEvent.WaitOne();

				actionResult = WindowsDialog.Abort;
			}

			// Do not continue if cancelled or failed for watermark
			if (!worker.CancellationPending && actionResult == WindowsDialog.Retry)
			{
				// Prepare supolemntal values
				try
				{
					// Create directories
					if (!string.IsNullOrEmpty(project.ExportDirectory))
					{
						// Creates the export folder together with any missing parents; with no
						// export folder nothing is created.
						DirectoryInfo exportDirectory = new DirectoryInfo(project.ExportDirectory);
						if (!exportDirectory.Exists)
						{
							exportDirectory.Create();
						}
					}
				}
				catch (Exception ex)
				{
					System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);
					string message = ExceptionResources.ExportDirectoryCreationFailed;
					// An IOException gets a more specific message; any failure here ends the
					// export as Abort.
					if (ex is IOException)
					{
						message = ExceptionResources.ExportDirectoryWriteException;
					}
					worker.ReportProgress(0, new ExportProgressData { Exception = ex, FileItem = null, ResetEvent = resetEvent, ExceptionMessage = message });
					resetEvent.WaitOne();

					actionResult = WindowsDialog.Abort;
				}
			}

			// Do not continue if cancelled or failed for export directory
			if (!worker.CancellationPending && project.Items.Count > 0 && actionResult == WindowsDialog.Retry)
			{
				FileItem[] copyItems = null;
				if (singleItemMode)
				{
					copyItems = new FileItem[] { item };
				}
				else
				{
					copyItems = new FileItem[project.Items.Count];
					// The snapshot lets the loop run even if the item collection changes on the UI
					// thread during the export; progress still reads IndexOf and Count from the
					// live list.
					project.Items.CopyTo(copyItems, 0); //don't wont to lock until export but copy list first
				}

				foreach (FileItem fileItem in copyItems)
				{
					bool exportCompleted = false;
					string targetFileName = null;
					// Progress before a file is the share of files before it. Example: the third
					// of four items (index 2) reports round(2 / 4 * 100) = 50, and the report
					// after it is written gives round(3 / 4 * 100) = 75.
					int progressStatus = (int)Math.Round((double)project.Items.IndexOf(fileItem) / (double)project.Items.Count * 100);

					worker.ReportProgress(progressStatus, new ExportProgressData { FileItem = fileItem });

					Bitmap result = null;
					// The source file is opened once per item and handed to the image creator
					// below; it is closed after the bitmap is made, or after the loops end.
					Stream sourceStream = fileItem.FileInfo.OpenRead();
					System.Drawing.Imaging.ImageFormat imageFormat = System.Drawing.Imaging.ImageFormat.MemoryBmp;

					// Repeats until a bitmap exists, the item has failed, the export was
					// cancelled, or an answer other than Retry came back; Retry from an error
					// dialog runs the load or creation again.
					while (!fileItem.IsFailed && result == null && !worker.CancellationPending && actionResult == WindowsDialog.Retry)
					{
						// Loading image
						while (!fileItem.IsLoaded && !worker.CancellationPending && actionResult == WindowsDialog.Retry)
						{
							try
							{
								System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);
								// The handler releases this thread once the item raises Loaded, so
								// loading has finished before the size and settings are read
								// below.
								fileItem.Loaded += (object itemSender, EventArgs eventArgs) =>
								{
									resetEvent.Set();
								};
								fileItem.BeginLoad();

								resetEvent.WaitOne();
							}
							catch (Exception ex)
							{
								// A missing file and other load failures get different messages;
								// both offer Abort, Retry and Ignore and take the answer as
								// actionResult.
								if (ex is FileNotFoundException)
								{
									ExportProgressData dataFileNotFound = new ExportProgressData
									{
										FileItem = fileItem,
										Exception = ex,
										ExceptionMessage = string.Format(ExceptionResources.ImageFileNotFound, fileItem.FileInfo.Name),
										DialogButtons = MessageBoxButtons.AbortRetryIgnore,
										ResetEvent = new System.Threading.ManualResetEvent(false)
									};
									worker.ReportProgress(progressStatus, dataFileNotFound);
									dataFileNotFound.ResetEvent.WaitOne();
									actionResult = dataFileNotFound.DialogResult;
								}
								else
								{
									ExportProgressData dataFileLoadFailed = new ExportProgressData
									{
										FileItem = fileItem,
										Exception = ex,
										ExceptionMessage = string.Format(ExceptionResources.ImageLoadException, fileItem.FileInfo.Name),
										DialogButtons = MessageBoxButtons.AbortRetryIgnore,
										ResetEvent = new System.Threading.ManualResetEvent(false)
									};
									worker.ReportProgress(progressStatus, dataFileLoadFailed);
									dataFileLoadFailed.ResetEvent.WaitOne();
									actionResult = dataFileLoadFailed.DialogResult;
								}
							}
						}

						// Creating image
						try
						{
							if (fileItem.IsLoaded && !fileItem.IsFailed && !worker.CancellationPending && actionResult == WindowsDialog.Retry)
							{
								Size renderedSize = fileItem.GetRenderedImageSize();
								//add rotation
								if (Math.Abs(fileItem.RotateCount % 4) == 1 || Math.Abs(fileItem.RotateCount % 4) == 3)
								{
									// An odd quarter-turn count swaps width and height; Math.Abs
									// covers negative counts, since -1 % 4 is -1 in C#. Example:
									// 1200 x 800 with RotateCount 1 or -3 becomes 800 x 1200, and
									// with 2 it stays 1200 x 800.
									renderedSize = new Size(renderedSize.Height, renderedSize.Width);
								}

								// Create file with or without watermark
								if (project.Watermark != null && watermarkMemoryStream != null)
								{
									// Create watermark
									WatermarkCreator wCreator = new WatermarkCreator(sourceStream);
									wCreator.ResizeMode = Bellarix.Imaging.Watermarker.ResizeMode.Zoom;
									// A new MemoryStream per image, so no two bitmaps share a
									// stream.
									wCreator.Watermark = (Bitmap)Bitmap.FromStream(new MemoryStream(watermarkMemoryStream.ToArray()));
									wCreator.WatermarkMaskColor = project.Watermark.MaskColor;
									wCreator.WatermarkMaskTolerance = project.Watermark.Tolerance;
									wCreator.WatermarkOpacity = fileItem.GetOpacity();
									wCreator.WatermarkResizeMode = Bellarix.Imaging.Watermarker.ResizeMode.Zoom;
									wCreator.WatermarkSize = project.Watermark.Size;
									wCreator.WatermarkMargin = project.Watermark.Distance;
									wCreator.WatermarkAlignment = fileItem.GetAlignment();

									result = wCreator.GetResultedBitmap(renderedSize, fileItem.RotateCount);
									if (singleItemMode)
									{
										// In single mode the format follows the extension of the
										// chosen path, ignoring case: "Shot.JPEG" gives Jpeg, and
										// an extension outside this list keeps the source image's
										// own format. A batch uses the project's format, or the
										// source format when none is set.
										switch (Path.GetExtension(args[1] as string).ToLower())
										{
											case ".bmp":
												imageFormat = System.Drawing.Imaging.ImageFormat.Bmp;
												break;

											case ".tif":
											case ".tiff":
												imageFormat = System.Drawing.Imaging.ImageFormat.Tiff;
												break;

											case ".jpg":
											case ".jpeg":
												imageFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
												break;

											case ".png":
												imageFormat = System.Drawing.Imaging.ImageFormat.Png;
												break;

											case ".gif":
												imageFormat = System.Drawing.Imaging.ImageFormat.Gif;
												break;

											default:
												imageFormat = wCreator.SourceBitmap.RawFormat;
												break;
										}
									}
									else if (project.ExportImageFormat is System.Drawing.Imaging.ImageFormat)
									{
										imageFormat = (System.Drawing.Imaging.ImageFormat)project.ExportImageFormat;
									}
									else
									{
										imageFormat = wCreator.SourceBitmap.RawFormat;
									}
								}
								else
								{
									//create image
									ImageResizer resizer = new ImageResizer(sourceStream);
									// The format is chosen by the same rules as in the watermark
									// branch.
									result = resizer.ResizeTo(renderedSize, fileItem.RotateCount);
									if (singleItemMode)
									{
										switch (Path.GetExtension(args[1] as string).ToLower())
										{
											case ".bmp":
												imageFormat = System.Drawing.Imaging.ImageFormat.Bmp;
												break;

											case ".tif":
											case ".tiff":
												imageFormat = System.Drawing.Imaging.ImageFormat.Tiff;
												break;

											case ".jpg":
											case ".jpeg":
												imageFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
												break;

											case ".png":
												imageFormat = System.Drawing.Imaging.ImageFormat.Png;
												break;

											case ".gif":
												imageFormat = System.Drawing.Imaging.ImageFormat.Gif;
												break;

											default:
												imageFormat = resizer.SourceBitmap.RawFormat;
												break;
										}
									}
									else if (project.ExportImageFormat is System.Drawing.Imaging.ImageFormat)
									{
										imageFormat = (System.Drawing.Imaging.ImageFormat)project.ExportImageFormat;
									}
									else
									{
										imageFormat = resizer.SourceBitmap.RawFormat;
									}
								}

								// The source stream is released once the bitmap exists, and a full
								// collection runs before the file is written.
								sourceStream.Close();
								sourceStream.Dispose();
								GC.Collect();
								GC.WaitForPendingFinalizers();
							}
						}
						catch (Exception ex)
						{
							// Reported without a FileItem and with progress 0; Retry re-enters the
							// creation loop and Ignore skips the file.
							string message = ExceptionResources.ImageCreatingException;
							ExportProgressData data = new ExportProgressData
							{
								Exception = ex,
								FileItem = null,
								ResetEvent = new System.Threading.ManualResetEvent(false),
								ExceptionMessage = message,
								DialogButtons = MessageBoxButtons.AbortRetryIgnore
							};
							worker.ReportProgress(0, data);
							data.ResetEvent.WaitOne();
							actionResult = data.DialogResult;
						}
					}
					// Closed here too when no bitmap was made, so a failed or skipped file is not
					// left locked.
					sourceStream.Dispose();

					// Writing file
					if (result != null && !worker.CancellationPending && actionResult == WindowsDialog.Retry)
					{
						// Covers this file only: an answer of Yes sets just this flag, while
						// YesToAll also sets overwriteYesToAll for the rest of the batch.
						bool localOverwriteYesToAll = overwriteYesToAll;

						if (singleItemMode)
						{
							targetFileName = args[1] as string;
						}
						else if (!string.IsNullOrEmpty(project.ExportDirectory))
						{
							// Keeps the source name and swaps its extension to match the export
							// format. Example: "beach.png" exported as Jpeg becomes "beach.jpg" in
							// the export folder; with no export format it stays "beach.png".
							string fileName = fileItem.FileInfo.Name;

							//insert converted file extension
							if (project.ExportImageFormat != null)
							{
								fileName = Path.GetFileNameWithoutExtension(fileName);
								System.Drawing.Imaging.ImageFormat format = (System.Drawing.Imaging.ImageFormat)project.ExportImageFormat;
								if (format.Guid == System.Drawing.Imaging.ImageFormat.Bmp.Guid)
								{
									fileName += ".bmp";
								}
								else if (format.Guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
								{
									fileName += ".jpg";
								}
								else if (format.Guid == System.Drawing.Imaging.ImageFormat.Png.Guid)
								{
									fileName += ".png";
								}
								else if (format.Guid == System.Drawing.Imaging.ImageFormat.Tiff.Guid)
								{
									fileName += ".tif";
								}
								else if (format.Guid == System.Drawing.Imaging.ImageFormat.Gif.Guid)
								{
									fileName += ".gif";
								}
								else
								{
									// A format outside the known list keeps the source file's
									// extension.
									fileName += Path.GetExtension(fileItem.FileInfo.Name);
								}
							}

							// Create export path
							targetFileName = Path.Combine(project.ExportDirectory, fileName);
						}
						else
						{
							// Override original file
							targetFileName = fileItem.FileInfo.FullName;
						}

						// Write target file
						do
						{
							try
							{
								FileInfo targetFileInfo = new FileInfo(targetFileName);
								// When overwriting is not agreed and the target exists, an earlier
								// NoToAll picks a numbered name without asking; otherwise the user
								// is prompted.
								if (targetFileInfo.Exists && !localOverwriteYesToAll)
								{
									if (overwriteResult == OverwriteFileForm.OverwriteResult.NoToAll)
									{
										targetFileName = this.CreateNewFileName(targetFileName); //change target path since can't override
									}
									else
									{
										// Prompt for overwrite
										System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);
										ExportProgressData data = new ExportProgressData
										{
											FileItem = fileItem,
											ResetEvent = resetEvent,
											ShowOverwriteDialog = true,
											TargetPath = targetFileName
										};
										// Blocks until exportWorker_ProgressChanged has shown the
										// overwrite dialog and stored the answer in data.
										worker.ReportProgress(progressStatus, data);

										resetEvent.WaitOne(); // Waits for dialog to be completed
										overwriteResult = data.OverwriteDialogResult;

										if (overwriteResult == OverwriteFileForm.OverwriteResult.Yes)
										{
											localOverwriteYesToAll = true; // Only valid for current file
										}
										else if (overwriteResult == OverwriteFileForm.OverwriteResult.YesToAll)
										{
											localOverwriteYesToAll = true;
											overwriteYesToAll = true; // Want to overwrite all files
										}
										else if (overwriteResult == OverwriteFileForm.OverwriteResult.No || overwriteResult == OverwriteFileForm.OverwriteResult.NoToAll)
										{
											targetFileName = this.CreateNewFileName(targetFileName); //change target path since can't override
										}
									}
								}

								// Save target file
								if (!worker.CancellationPending)
								{
									MemoryStream memoryStream = new MemoryStream();
									result.Save(memoryStream, imageFormat);
									memoryStream.Position = 0;
									// The image is encoded into memory first, so an encoder
									// failure throws before any target file is opened. CreateNew
									// makes the write fail if a file has appeared at the path
									// since the exists check, instead of silently replacing it.
									// Create truncates an existing file and is used only once
									// overwriting is agreed.
									// The using closes the file, also when a write throws, so a
									// retry can create it again.
									using (FileStream tempStream = new FileStream(targetFileName, localOverwriteYesToAll ? FileMode.Create : FileMode.CreateNew))
									{
										byte[] data = new byte[32768];
										int count = 0;
										while ((count = memoryStream.Read(data, 0, data.Length)) > 0)
										{
											tempStream.Write(data, 0, count);
										}
										tempStream.Flush();
									}

									result.Dispose();

									exportCompleted = true;
								}
							}
							catch (Exception ex)
							{
								System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);
								// The exception's type name goes into the message; an
								// UnauthorizedAccessException, as raised for a read-only target,
								// gets its own text.
								string message = string.Format(ExceptionResources.ImageSaveException, ex.GetType().Name);
								if (ex is UnauthorizedAccessException)
								{
									message = ExceptionResources.TargetFileReadOnlyException;
								}

								ExportProgressData dataErrorInExport = new ExportProgressData()
								{
									FileItem = fileItem,
									DialogButtons = MessageBoxButtons.AbortRetryIgnore,
									ResetEvent = resetEvent,
									Exception = ex,
									ExceptionMessage = message
								};
								worker.ReportProgress(progressStatus, dataErrorInExport);
								resetEvent.WaitOne();
								// Retry runs the do loop again with the same path and bitmap;
								// Ignore or Abort leaves it.
								actionResult = dataErrorInExport.DialogResult;
							}

						} while (!worker.CancellationPending && (!exportCompleted && actionResult == WindowsDialog.Retry));
					}

					// For one image restore
					if (actionResult == WindowsDialog.Ignore)
					{
						// Ignore skips only this file; turning it back into Retry lets the loop
						// continue with the next one.
						actionResult = WindowsDialog.Retry;
					}

					// Do partial progress report
					if (worker.CancellationPending || actionResult != WindowsDialog.Retry)
					{
						// Cancellation or Abort ends the file loop with no final report for this
						// file.
						break; // Break the file list loop
					}
					else
					{
						progressStatus = (int)Math.Round(((double)project.Items.IndexOf(fileItem) + 1) / project.Items.Count * 100);
						// This report carries ExportCompleted and the target path, which the UI
						// thread uses to reset RotateCount when the source file was replaced. It
						// carries no reset event, so the worker moves on without waiting.
						worker.ReportProgress(progressStatus, new ExportProgressData { FileItem = fileItem, ExportCompleted = exportCompleted, TargetPath = targetFileName });
					}
				}
			}

			// RunWorkerCompleted sees this as e.Cancelled; an Ignore answer was already turned
			// back into Retry, so it does not count as cancelled.
			e.Cancel = worker.CancellationPending || actionResult == WindowsDialog.Abort;
		}

		/// <summary>
		/// Finds a free name by inserting _2, _3 and so on before the extension. Example: with
		/// "C:\out\a.jpg" and "C:\out\a_2.jpg" present it returns "C:\out\a_3.jpg"; a path that
		/// does not exist comes back unchanged. Numbering starts at 2 because nextNumber is raised
		/// before its first use.
		/// </summary>
		private string CreateNewFileName(string targetPath)
		{
			string dir = Path.GetDirectoryName(targetPath);
			string fileName = Path.GetFileNameWithoutExtension(targetPath);
			string extension = Path.GetExtension(targetPath);

			string filePath = targetPath;
			int nextNumber = 1;

			FileInfo fi = new FileInfo(filePath);
			while (fi.Exists)
			{
				nextNumber++;
				// The directory and the numbered name are joined with a backslash.
				filePath = string.Format(@"{0}\{1}_{2}{3}", dir, fileName, nextNumber, extension);
				fi = new FileInfo(filePath);
			}

			return filePath;
		}
		#endregion

		#region Images import/export

		/// <summary>
		/// Import images
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ImportImagesButton_Click(object sender, RoutedEventArgs e)
		{
			this.ImportImages();
		}

		/// <summary>
		/// Opens a multi-select file dialog at the last import folder, stores the folder of the
		/// choice, and adds each picked file that is not already in the project.
		/// </summary>
		private void ImportImages()
		{
			// Read registry values
			Microsoft.Win32.RegistryKey registry = null;

			// Configure dialog
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Title = MainWindowResources.OpenFileDialogTitle;
			dialog.Filter = MainWindowResources.OpenFileDialogFilters;
			dialog.Multiselect = true;

			// Read registry for save images dialog directory
			registry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(App.ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadSubTree);
			if (registry != null)
			{
				string s = registry.GetValue("Import folder", string.Empty) as string;
				if (!string.IsNullOrEmpty(s))
				{
					dialog.InitialDirectory = s;
				}
				registry.Close();
			}

			// Show dialog
			bool? result = dialog.ShowDialog();

			// Read dialog values
			if (result == true)
			{
				// Save import directory
				registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(App.ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (registry != null)
				{
					// FileName is the first of the selected files, so its folder is stored.
					registry.SetValue("Import folder", System.IO.Path.GetDirectoryName(dialog.FileName));
					registry.Close();
				}

				foreach (string fileName in dialog.FileNames)
				{
					// Check for existing file
					bool fileExists = false;
					FileInfo fi = new FileInfo(fileName);
					{
						// Paths compare ignoring case, so "C:\A.JPG" and "c:\a.jpg" count as one
						// file and the second is skipped.
						for (int i = 0; i < this.CurrentProject.Items.Count && !fileExists; i++)
						{
							fileExists = this.CurrentProject.Items[i].FileInfo != null && this.CurrentProject.Items[i].FileInfo.FullName.Equals(fi.FullName, StringComparison.CurrentCultureIgnoreCase);
						}
					}

					// The demo check runs before each file, duplicates included, so an import
					// never takes the list past five. Example: with three items and four picked
					// files, two are added and the message appears on the third.
					if (App.IsDemo && this.CurrentProject.Items.Count >= 5)
					{
						App.ShowDemoMessage(new WindowWrapper(this));
						break;
					}

					// Add file
					if (!fileExists)
					{
						FileItem item = new FileItem(fileName);
						this.CurrentProject.Items.Add(item);

						// Allow item to load before next load is called
						App.DoEvents();
					}
				}
			}

			// Queues the delayed re-measure of the window.
			RefreshUI(); // Fixes problem with old values
		}

		/// <summary>
		/// Export batch images
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ExportImagesButton_Click(object sender, RoutedEventArgs e)
		{
			this.ExportImages();
		}

		/// <summary>
		/// Prefills the export dialog from the project, then stores the chosen folder and format on
		/// the project before the batch starts.
		/// </summary>
		private void ExportImages()
		{
			ExportDialog dialog = new ExportDialog();
			dialog.Owner = this;

			if (!string.IsNullOrEmpty(this.CurrentProject.ExportDirectory))
			{
				// Find first existing folder if previously selected has been dleeted
				DirectoryInfo dirInfo = new DirectoryInfo(this.CurrentProject.ExportDirectory);
				// Walking up to the nearest existing folder only decides the branch: the saved
				// path itself is shown when any ancestor exists, and the project file's folder
				// when none does.
				while (dirInfo != null && !dirInfo.Exists)
				{
					dirInfo = dirInfo.Parent;

				}

				// If some parent folder has been found
				if (dirInfo != null && dirInfo.Exists)
				{
					dirInfo = new DirectoryInfo(this.CurrentProject.ExportDirectory);
					dialog.ExportWithOverwrite = false;
					dialog.FolderName = dirInfo.FullName;
					dialog.ExportImageFormat = this.CurrentProject.ExportImageFormat;
				}
				else if (this.CurrentProject.ProjectFile != null)
				{
					// Or set to project file directory
					dirInfo = this.CurrentProject.ProjectFile.Directory;
					dialog.ExportWithOverwrite = false;
					dialog.FolderName = dirInfo.FullName;
					dialog.ExportImageFormat = this.CurrentProject.ExportImageFormat;
				}
			}

			bool? result = dialog.ShowDialog();
			if (result == true)
			{
				string folderName = null;
				if (!dialog.ExportWithOverwrite)
				{
					folderName = dialog.FolderName;
					this.CurrentProject.ExportDirectory = folderName;
					this.CurrentProject.ExportImageFormat = dialog.ExportImageFormat;
				}
				else
				{
					// In overwrite mode folder and format are cleared, and DoWork then writes each
					// image back to its source file.
					this.CurrentProject.ExportDirectory = null;
					this.CurrentProject.ExportImageFormat = null;
				}

				// Use project's folder
				this.CurrentProject.ExportDirectory = folderName;

				// Export project
				this.StartExportImages(new object[] { this.CurrentProject });
			}
		}

		/// <summary>
		/// Builds a worker, shows the progress dialog and disables the window for the export; the
		/// handlers attached here are removed in exportWorker_RunWorkerCompleted. The dialog opens
		/// with Show rather than ShowDialog, so this method returns and the UI thread stays free to
		/// handle progress reports.
		/// </summary>
		private void StartExportImages(object[] workerData)
		{
			this.exportWorker = new BackgroundWorker();
			this.exportWorker.WorkerReportsProgress = true;
			this.exportWorker.WorkerSupportsCancellation = true;
			this.exportWorker.DoWork += this.exportWorker_DoWork;
			this.exportWorker.ProgressChanged += this.exportWorker_ProgressChanged;
			this.exportWorker.RunWorkerCompleted += this.exportWorker_RunWorkerCompleted;

			// Show dialog
			this.progressDialog = new ExportProgressDialog();
			this.progressDialog.Owner = this;
			this.progressDialog.Canceled += this.progressDialog_Canceled;
			this.progressDialog.Show();

			this.IsEnabled = false;
			// The open-folder option is offered only when images go to an export folder.
			this.progressDialog.ShowOpenFolderCheckbox = !string.IsNullOrEmpty(this.CurrentProject.ExportDirectory);

			// Start export
			this.exportWorker.RunWorkerAsync(workerData);
		}

		/// <summary>
		/// CancelAsync only sets CancellationPending; DoWork stops at its next check, and a file
		/// write already under way finishes.
		/// </summary>
		private void progressDialog_Canceled(object sender, RoutedEventArgs e)
		{
			if (this.exportWorker != null)
			{
				this.exportWorker.CancelAsync();
			}
		}
		#endregion

		#region Project open/save

		/// <summary>
		/// Create new project
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NewProjectButton_Click(object sender, RoutedEventArgs e)
		{
			// Assigning a new project runs the DataContextChanged rewiring, which also closes the
			// editor.
			this.CurrentProject = new Project();
		}

		/// <summary>
		/// Loads demanded project
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OpenProjectButton_Click(object sender, RoutedEventArgs e)
		{
			this.OpenProject();
		}

		/// <summary>
		/// Asks for a project file, starting in the last projects folder or else the folder of the
		/// running module, and stores the folder after a file is chosen.
		/// </summary>
		private void OpenProject()
		{
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Title = MainWindowResources.OpenProjectDialogTitle;
			dialog.Filter = string.Format(MainWindowResources.OpenProjectFilter, "*" + Project.DEFAULTEXTENSION);

			Microsoft.Win32.RegistryKey registry;
			string initialDirectory = null;
			registry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(App.ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadSubTree);
			if (registry != null)
			{
				initialDirectory = registry.GetValue("Projects folder", string.Empty) as string;
				registry.Close();
			}

			if (!string.IsNullOrEmpty(initialDirectory))
			{
				dialog.InitialDirectory = initialDirectory;
			}
			else
			{
				dialog.InitialDirectory = Path.GetDirectoryName(this.GetType().Module.FullyQualifiedName);
			}

			bool? result = dialog.ShowDialog();
			if (result == true)
			{
				string fileName = dialog.FileName;
				this.OpenProject(fileName);

				registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(App.ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (registry != null)
				{
					registry.SetValue("Projects folder", Path.GetDirectoryName(dialog.FileName));
					registry.Close();
				}
			}
		}

		/// <summary>
		/// Loads a project written by SaveCurrentProject; any failure shows one error message and
		/// keeps the current project.
		/// </summary>
		public void OpenProject(string fileName)
		{
			FileStream stream = null;
			try
			{
				stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				XmlTextReader reader = new System.Xml.XmlTextReader(stream);
				// A null XmlResolver keeps the reader from fetching external resources named in
				// the file.
				reader.XmlResolver = null;
				// Moves past the WatermarkerProject wrapper that SaveCurrentProject writes onto
				// the Project element; a file without one is ignored without a message.
				if (reader.ReadToDescendant("Project"))
				{
					this.Cursor = Cursors.Wait;
					App.DoEvents();
					try
					{
						XmlSerializer formatter = new XmlSerializer(typeof(Project));
						Project project = (Project)formatter.Deserialize(reader);
						// Crop images in demo mode
						if (App.IsDemo && project.Items != null && project.Items.Count > 5)
						{
							// Demo mode keeps the first five items. Example: a project of 8 items
							// loses its last 3, then the demo message is shown.
							while (project.Items.Count > 5)
							{
								project.Items.RemoveAt(project.Items.Count - 1);
							}

							App.ShowDemoMessage(new WindowWrapper(this));
						}
						this.CurrentProject = project;
						// ProjectFile records the path the project was read from, which
						// SaveCurrentProject offers as the default file name.
						this.CurrentProject.ProjectFile = new System.IO.FileInfo(fileName);
					}
					finally
					{
						this.Cursor = null;
					}
				}
			}
			catch (Exception)
			{
				MessageBox.Show(ExceptionResources.ProjectOpenException, ExceptionResources.ProjectOpenException_Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
					stream.Dispose();
				}
			}

			// Runs after both a successful and a failed load.
			this.RefreshUI();
		}

		/// <summary>
		/// Invalidates main window after specified delay
		/// </summary>
		private void RefreshUI()
		{
			// Sleeps five seconds on a new thread, then re-measures the window on the UI thread
			// through BeginInvoke.
			Thread th = new Thread(() =>
			{
				Thread.Sleep(5000);
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					this.InvalidateMeasure();
				}));
			});
			th.Start();
		}

		private void SaveProjectButton_Click(object sender, RoutedEventArgs e)
		{
			this.SaveCurrentProject(false);
		}

		/// <summary>
		/// includeFiles is stored on the project as SaveFiles before serializing; the two save
		/// commands differ only in it and in the dialog title.
		/// </summary>
		private void SaveCurrentProject(bool includeFiles)
		{
			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
			if (includeFiles)
			{
				dialog.Title = MainWindowResources.SaveProjectWithImagesDialogTitle;
			}
			else
			{
				dialog.Title = MainWindowResources.SaveProjectAsTemplateDialogTitle;
			}
			dialog.Filter = string.Format(MainWindowResources.SaveProjectFilter, "*" + Project.DEFAULTEXTENSION);
			dialog.FileName = this.CurrentProject.ProjectFile.FullName;

			Microsoft.Win32.RegistryKey registry;
			string initialDirectory = null;
			registry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(App.ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadSubTree);
			if (registry != null)
			{
				initialDirectory = registry.GetValue("Projects folder", string.Empty) as string;
				if (!string.IsNullOrEmpty(initialDirectory))
				{
					dialog.InitialDirectory = initialDirectory;
				}
				registry.Close();
			}

			bool? result = dialog.ShowDialog();
			if (result == true)
			{
				Stream stream = null;
				try
				{
					this.Cursor = Cursors.Wait;
					App.DoEvents();
					try
					{
						registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(App.ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
						if (registry != null)
						{
							registry.SetValue("Projects folder", Path.GetDirectoryName(dialog.FileName));
							registry.Close();
						}

						stream = dialog.OpenFile();

						// The XML is built in memory first: a WatermarkerProject element with a
						// Version attribute encloses the serialized Project, which
						// OpenProject(string) finds again with ReadToDescendant.
						StringWriter stringWriter = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
						XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);

						this.CurrentProject.ProjectFile = new System.IO.FileInfo(dialog.FileName);
						this.CurrentProject.SaveFiles = includeFiles;

						xmlWriter.WriteStartElement("WatermarkerProject");
						xmlWriter.WriteAttributeString("Version", "1.0");
						XmlSerializer serializer = new XmlSerializer(typeof(Project));
						serializer.Serialize(xmlWriter, this.CurrentProject);
						xmlWriter.WriteEndElement();
						xmlWriter.Flush();

						// The built text is written to the chosen file as UTF-16.
						StreamWriter sw = new StreamWriter(stream, System.Text.Encoding.GetEncoding("utf-16")); //ENC: for international symbols, but until set to UTF-16 exception is thrown
						sw.Write(stringWriter.ToString());
						sw.Flush();

						stream.Close();
					}
					finally
					{
						this.Cursor = null;
					}
				}
				catch (Exception ex)
				{
					// An UnauthorizedAccessException gets its own message; in every case the save
					// dialog is then queued to open again, so the user can pick another path or
					// cancel.
					if (ex is UnauthorizedAccessException)
					{
						MessageBox.Show(ExceptionResources.ProjectSaveException, ExceptionResources.ProjectSaveException_Title, MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else
					{
						MessageBox.Show(ExceptionResources.ProjectSaveUnhandlerException, ExceptionResources.ProjectSaveException_Title, MessageBoxButton.OK, MessageBoxImage.Error);
					}

					// BeginInvoke runs the retry after this call has returned and the finally
					// block has closed the stream, instead of nesting inside it.
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						this.SaveCurrentProject(includeFiles);

					}), DispatcherPriority.Normal);
				}
				finally
				{
					if (stream != null)
					{
						stream.Close();
						stream.Dispose();
					}
				}
			}
		}

		private void SaveWithImagesProjectButton_Click(object sender, RoutedEventArgs e)
		{
			this.SaveCurrentProject(true);
		}
		#endregion

		/// <summary>
		/// Shows about dialog
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void AboutButton_Click(object sender, RoutedEventArgs e)
		{
			// Shows the splash screen in about mode as a modal dialog centred on this window.
			SplashScreen screen = new SplashScreen();
			screen.AboutMode = true;
			screen.Owner = this;
			screen.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
			screen.Closed += this.splashScreen_Closed;
			screen.ShowDialog();
		}

		/// <summary>
		/// Unhooks itself, then asks App to check for a newer version once the about box has
		/// closed.
		/// </summary>
		private void splashScreen_Closed(Object sender, EventArgs e)
		{
			// Stop listening
			SplashScreen screen = sender as SplashScreen;
			if (screen != null)
			{
				screen.Closed -= this.splashScreen_Closed;
			}

			// Check for new version
			App.CheckLatestVersion();
		}

		#region Drag and drop
		/// <summary>
		/// Accepts the drag only when it carries a file-drop list; other data keeps the default
		/// effects.
		/// </summary>
		protected override void OnDragEnter(DragEventArgs e)
		{
			base.OnDragEnter(e);

			IDataObject data = e.Data;
			if (data.GetDataPresent(DataFormats.FileDrop))
			{
				// Check for file drop operation
				string[] items = data.GetData(DataFormats.FileDrop) as string[];
				if (items != null)
				{
					e.Effects = DragDropEffects.All;
				}
			}
		}

		/// <summary>
		/// A single dropped file with the project extension opens as a project; otherwise each
		/// existing path is added as an image. Folders are skipped, as FileInfo.Exists is false for
		/// a directory.
		/// </summary>
		protected override void OnDrop(DragEventArgs e)
		{
			base.OnDrop(e);

			IDataObject data = e.Data;
			if (data.GetDataPresent(DataFormats.FileDrop))
			{
				try
				{
					// Check for file drop operation
					string[] items = data.GetData(DataFormats.FileDrop) as string[];
					if (items != null)
					{
						// Try determine file type for filename
						for (int i = 0; i < items.Length; i++)
						{
							FileInfo fi = new FileInfo(items[i]);
							if (fi.Exists)
							{
								// Project
								if (Project.DEFAULTEXTENSION.Equals(fi.Extension, StringComparison.OrdinalIgnoreCase) && items.Length == 1)
								{
									this.OpenProject(fi.FullName);
								}
								// Bitmaps
								else if (this.CurrentProject != null && this.CurrentProject.Items != null)
								{
									// Copy data for update (removes references)
									FileItem[] copyItems = new FileItem[this.CurrentProject.Items.Count];
									if (copyItems.Length > 0)
									{
										this.CurrentProject.Items.CopyTo(copyItems, 0);
									}

									// Check for existing file
									bool fileExists = false;
									for (int j = 0; j < copyItems.Length && !fileExists; j++)
									{
										fileExists = copyItems[j].FileInfo != null && copyItems[j].FileInfo.FullName.Equals(fi.FullName, StringComparison.CurrentCultureIgnoreCase);
									}

									if (!fileExists)
									{
										// Demo mode stops at five items, and the break ends the
										// rest of the drop.
										if (App.IsDemo && copyItems.Length >= 5)
										{
											App.ShowDemoMessage(new WindowWrapper(this));
											break;
										}

										FileItem f = new FileItem(fi.FullName);
										// Attached before the item is added, as it may load
										// during DoEvents. Items that fail to load are removed
										// again in draggedItem_Loaded.
										f.Loaded += this.draggedItem_Loaded;
										this.CurrentProject.Items.Add(f);

										// Allow item to load before next load is called
										App.DoEvents();
									}
								}
							}
						}
					}
				}
				catch (Exception)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Handles file item loaded event.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void draggedItem_Loaded(object sender, EventArgs e)
		{
			// Removes a dropped item whose load failed, on the UI thread through
			// Dispatcher.Invoke; unhooking first makes this run once per item.
			FileItem item = sender as FileItem;
			if (item != null)
			{
				this.Dispatcher.Invoke(new Action(() =>
				{
					item.Loaded -= this.draggedItem_Loaded;

					if (item.IsFailed && this.CurrentProject != null && this.CurrentProject.Items != null && this.CurrentProject.Items.Contains(item))
					{
						this.CurrentProject.Items.Remove(item);
					}
				}));
			}
		}
		#endregion

		#region Keyboard shorcuts
		protected override void OnPreviewKeyUp(KeyEventArgs e)
		{
			// Clears the modifier flags when Ctrl or Shift is released.
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
			{
				this.ctrlPressed = false;
			}
			if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
			{
				this.shiftPressed = false;
			}

			base.OnPreviewKeyUp(e);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.F1)
			{
				App.ShowHelp();
				e.Handled = true;
			}

			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
			{
				this.ctrlPressed = true;
			}
			if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
			{
				this.shiftPressed = true;
			}

			if (this.ctrlPressed)
			{
				if (e.Key == Key.N)
				{
					this.CurrentProject = new Project();
					e.Handled = true;
				}
				else if (e.Key == Key.O)
				{
					this.OpenProject();
					e.Handled = true;
				}
				else if (e.Key == Key.S)
				{
					this.SaveCurrentProject(!this.shiftPressed);
					e.Handled = true;
				}
				else if (e.Key == Key.I)
				{
					this.ImportImages();
					e.Handled = true;
				}
				else if (e.Key == Key.E)
				{
					if (this.shiftPressed)
					{
						this.ExportCurrentImage();
					}
					else
					{
						this.ExportImages();
					}
					e.Handled = true;
				}
			}

			// Do not send keys if in controls
			if ((this.lastEditorPanel != null && (this.lastEditorPanel.IsKeyboardFocusWithin || this.lastEditorPanel.IsFocused)) ||
				!this.GetIsFocusWithin(new Type[] { typeof(TextBox), typeof(Slider), typeof(ComboBox), typeof(Controls.ColorPickerDropDown), typeof(Controls.ColorPickerControl) }))
			{
				// Support picture selection via keyboard
				if (!this.PicturesListBox.IsFocused && !this.PicturesListBox.IsKeyboardFocusWithin && this.PicturesListBox.Items.Count > 0)
				{
					//Select images keys
					if (e.Key == Key.Left || e.Key == Key.Up)
					{
						// Arrow keys move the selection with wrap-around: Left or Up on the first
						// image selects the last, Right or Down on the last selects the first.
						// They act only when the editor has focus or focus is outside text,
						// slider, combo and color controls, and the list box itself is not
						// focused.
						if (this.PicturesListBox.SelectedIndex == 0)
						{
							this.PicturesListBox.SelectedIndex = this.PicturesListBox.Items.Count - 1;
						}
						else
						{
							this.PicturesListBox.SelectedIndex -= 1;
						}
					}
					else if (e.Key == Key.Right || e.Key == Key.Down)
					{
						if (this.PicturesListBox.SelectedIndex >= this.PicturesListBox.Items.Count - 1)
						{
							this.PicturesListBox.SelectedIndex = 0;
						}
						else
						{
							this.PicturesListBox.SelectedIndex += 1;
						}
					}

					// Set for every key while this branch runs; when an editor exists the line
					// below replaces it with the editor's answer.
					e.Handled = true;
				}

				// Support crop and rotation via keyboard
				if (this.lastEditorPanel != null)
				{
					// The editor handles crop and rotation keys and returns whether it used the
					// key.
					e.Handled = this.lastEditorPanel.SendKeyDown(e);
				}
			}
		}

		/// <summary>
		/// Returns true if element that is not child of some specified type is currently focused.
		/// </summary>
		/// <param name="searchedTypes">Array of types that are searched for</param>
		/// <returns>True if focused element inherits some element in serach types array, otherwise false</returns>
		private bool GetIsFocusWithin(Type[] searchedTypes)
		{
			bool result = false;
			// Starts at the element with logical focus in this window's focus scope and walks
			// visual parents up to the window; the result is true as soon as one element is or
			// derives from a listed type, so focus deep inside a ColorPickerControl matches when
			// the walk reaches that control.
			DependencyObject focusedElement = FocusManager.GetFocusedElement(this) as DependencyObject;
			while (focusedElement != null && focusedElement != this && !result)
			{
				// Find if focused element type is in the list of if it is subclass of type in the list
				for (int i = 0; i < searchedTypes.Length && !result; i++)
				{
					result = focusedElement.GetType() == searchedTypes[i] || focusedElement.GetType().IsSubclassOf(searchedTypes[i]);
				}

				//if not found go to the parent element
				if (!result)
				{
					focusedElement = VisualTreeHelper.GetParent(focusedElement);
				}
			}

			return result;
		}
		#endregion

		private void ExportCurrentImageButton_Click(object sender, RoutedEventArgs e)
		{
			this.ExportCurrentImage();
		}

		/// <summary>
		/// Exports the edited image alone to a path from a save dialog that starts in the export
		/// folder or, without one, in the image's own folder; DoWork then takes the format from the
		/// extension of the chosen name.
		/// </summary>
		private void ExportCurrentImage()
		{
			if (this.lastEditorPanel != null)
			{
				string initialDirectory = this.CurrentProject.ExportDirectory;
				if (string.IsNullOrEmpty(initialDirectory))
				{
					initialDirectory = Path.GetDirectoryName(this.lastEditorPanel.EditedFileItem.FileInfo.FullName);
				}

				Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
				dialog.Filter = MainWindowResources.ExportCurrentImageDialogFilter;
				dialog.Title = MainWindowResources.ExportCurrentImageDialogTitle;
				dialog.AddExtension = true;
				dialog.InitialDirectory = initialDirectory;

				string defaultFileName = this.lastEditorPanel.EditedFileItem.FileInfo.Name;
				if (this.CurrentProject.ExportImageFormat is System.Drawing.Imaging.ImageFormat)
				{
					System.Drawing.Imaging.ImageFormat format = (System.Drawing.Imaging.ImageFormat)this.CurrentProject.ExportImageFormat;
					if (format.Guid == System.Drawing.Imaging.ImageFormat.Bmp.Guid)
					{
						defaultFileName = Path.GetFileNameWithoutExtension(defaultFileName) + ".bmp";
					}
					else if (format.Guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
					{
						defaultFileName = Path.GetFileNameWithoutExtension(defaultFileName) + ".jpg";
					}
					else if (format.Guid == System.Drawing.Imaging.ImageFormat.Png.Guid)
					{
						defaultFileName = Path.GetFileNameWithoutExtension(defaultFileName) + ".png";
					}
					else if (format.Guid == System.Drawing.Imaging.ImageFormat.Tiff.Guid)
					{
						defaultFileName = Path.GetFileNameWithoutExtension(defaultFileName) + ".tif";
					}
					if (format.Guid == System.Drawing.Imaging.ImageFormat.Gif.Guid)
					{
						defaultFileName = Path.GetFileNameWithoutExtension(defaultFileName) + ".gif";
					}
				}

				// The dialog gets the bare name; AddExtension appends the selected filter's
				// extension when the user types none.
				dialog.FileName = Path.GetFileNameWithoutExtension(defaultFileName);

				bool? result = dialog.ShowDialog();
				if (result == true)
				{
					// Passes { item, path }, the single-image form that DoWork expects.
					this.StartExportImages(new object[] { this.lastEditorPanel.EditedFileItem, dialog.FileName });
				}
			}
		}
	}
}
