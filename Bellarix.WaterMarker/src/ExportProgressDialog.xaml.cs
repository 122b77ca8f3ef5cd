/*
 * A WPF progress dialog for an export that exposes progress percent, status text, a cancel flag
 * and an "open export folder" preference as dependency properties. The constructor fills in
 * localized captions and hooks Loaded. On load, the preference is read from the current user's
 * application registry key, and each change to OpenExportFolder writes it back as a DWord.
 * Clicking Cancel sets IsCanceled, whose change callback raises the bubbling Canceled routed
 * event.
 */
using System.Windows;
using Bellarix.WaterMarker.Controls;
using Microsoft.Win32;
using Bellarix.WaterMarker.Localization;

namespace Bellarix.WaterMarker
{
    /// <summary>
    /// Interaction logic for ExportProgressDialog.xaml
    /// </summary>
    public partial class ExportProgressDialog : DialogWindow
    {
        public ExportProgressDialog()
        {
            InitializeComponent();
            // The registry read waits until Loaded, so the checkbox binding sees the stored
            // preference once the dialog is on screen.
            Loaded += ExportProgressDialog_Loaded;

            OpenExportFolderCheckBox.Content = ExportProgressResources.OpenFolder;
            Title = ExportProgressResources.Caption;
            CancelButton.Content = ExportProgressResources.CancelButton;
        }

        void ExportProgressDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Opened read-only; if the key does not exist yet, key is null and OpenExportFolder
            // keeps its default of false.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(App.ApplicationRegistryKey, false);
            if (key != null)
            {
                // Both checks are needed: GetValueKind throws when the value is missing, and the
                // int cast below would throw for a non-DWord value such as a string.
                if (key.GetValue("Open export folder", null) != null &&
                    key.GetValueKind("Open export folder") == RegistryValueKind.DWord)
                {
                    // Any nonzero DWord counts as true, so 1 or 5 gives true and 0 gives false. If
                    // this differs from the current value, OnOpenExportFolderChanged runs and
                    // writes 1 or 0 straight back.
                    OpenExportFolder = ((int)key.GetValue("Open export folder", 0) != 0);
                }

                key.Close();
            }
        }

        public int ProgressPercent
        {
            get { return (int)GetValue(ProgressPercentProperty); }
            set { SetValue(ProgressPercentProperty, value); }
        }

        /// <summary>
        /// There is no coercion or validation callback, so any int is stored; keeping it in a 0–100
        /// range is up to the caller.
        /// </summary>
        public static readonly DependencyProperty ProgressPercentProperty =
            DependencyProperty.Register("ProgressPercent", typeof(int), typeof(ExportProgressDialog),
                                        new UIPropertyMetadata(0));


        public string StatusText
        {
            get { return (string)GetValue(StatusTextProperty); }
            set { SetValue(StatusTextProperty, value); }
        }

        public static readonly DependencyProperty StatusTextProperty =
            DependencyProperty.Register("StatusText", typeof(string), typeof(ExportProgressDialog),
                                        new UIPropertyMetadata(string.Empty));


        public bool IsCanceled
        {
            get { return (bool)GetValue(IsCanceledProperty); }
            set { SetValue(IsCanceledProperty, value); }
        }

        public static readonly DependencyProperty IsCanceledProperty =
            DependencyProperty.Register("IsCanceled", typeof(bool), typeof(ExportProgressDialog),
                                        new UIPropertyMetadata(false, OnIsCanceledChanged));

        /// <summary>
        /// Dependency property callbacks are static, so this forwards the new value to the instance
        /// that changed.
        /// </summary>
        private static void OnIsCanceledChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ExportProgressDialog progressDialog = target as ExportProgressDialog;
            if (progressDialog != null)
            {
                progressDialog.OnIsCanceledChanged((bool)e.NewValue);
            }
        }

        private void OnIsCanceledChanged(bool canceled)
        {
            // Only a change to true raises Canceled. Because dependency properties notify only on
            // real value changes, setting true again raises nothing, and the event fires once per
            // false-to-true transition.
            if (canceled)
            {
                RaiseEvent(new RoutedEventArgs(CanceledEvent));
            }
        }

        /// <summary>
        /// Handlers are stored by the routed-event system rather than in a delegate field.
        /// </summary>
        public event RoutedEventHandler Canceled
        {
            add { AddHandler(CanceledEvent, value); }
            remove { RemoveHandler(CanceledEvent, value); }
        }

        public static readonly RoutedEvent CanceledEvent =
            EventManager.RegisterRoutedEvent("Canceled", RoutingStrategy.Bubble,
                                             typeof(RoutedEventHandler), typeof(ExportProgressDialog));

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click leaves the value at true, so Canceled is not raised again.
            IsCanceled = true;
        }


        public bool ShowOpenFolderCheckbox
        {
            get { return (bool)GetValue(ShowOpenFolderCheckboxProperty); }
            set { SetValue(ShowOpenFolderCheckboxProperty, value); }
        }

        public static readonly DependencyProperty ShowOpenFolderCheckboxProperty =
            DependencyProperty.Register("ShowOpenFolderCheckbox", typeof(bool), typeof(ExportProgressDialog),
                                        new UIPropertyMetadata(false, OnShowFolderOpenCheckBoxChanged));

        private static void OnShowFolderOpenCheckBoxChanged(DependencyObject target,
                                                            DependencyPropertyChangedEventArgs e)
        {
        }

        private void OpenExportFolderCheckBox_Click(object sender, RoutedEventArgs e)
        {
        }


        public bool OpenExportFolder
        {
            get { return (bool)GetValue(OpenExportFolderProperty); }
            set { SetValue(OpenExportFolderProperty, value); }
        }

        public static readonly DependencyProperty OpenExportFolderProperty =
            DependencyProperty.Register("OpenExportFolder", typeof(bool), typeof(ExportProgressDialog),
                                        new UIPropertyMetadata(false, OnOpenExportFolderChanged));

        private static void OnOpenExportFolderChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ExportProgressDialog dialog = target as ExportProgressDialog;
            if (dialog != null)
            {
                // CreateSubKey opens the key or creates it with write access, so saving works even
                // when loading found no key.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(App.ApplicationRegistryKey,
                                                                    RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key != null)
                {
                    // True is saved as 1 and false as 0, which matches the nonzero test used when
                    // loading.
                    key.SetValue("Open export folder", ((bool) e.NewValue ? 1 : 0), RegistryValueKind.DWord);
                    key.Close();
                }
            }
        }
    }
}
