using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Bellarix.WaterMarker.Localization;

namespace Bellarix.WaterMarker
{
    /// <summary>
    /// The start-up splash and, in AboutMode, the About window with the licence activation and the
    /// language and update settings.
    /// </summary>
    public partial class SplashScreen : Window
    {
        private bool aboutMode;
        private bool fillingLanguages;

        public SplashScreen()
        {
            InitializeComponent();

            // The language subscription is held only while the window is up, so the static event
            // does not keep a closed window alive.
            Loaded += (sender, e) => App.ApplicationLanguageChanged += App_ApplicationLanguageChanged;
            Closed += (sender, e) => App.ApplicationLanguageChanged -= App_ApplicationLanguageChanged;

            LocalizeUI();
            UpdateState();
        }

        /// <summary>
        /// Gets or sets whether the window is the About window that the user closes; otherwise it
        /// is the plain splash with nothing to click.
        /// </summary>
        public bool AboutMode
        {
            get { return aboutMode; }
            set
            {
                aboutMode = value;
                UpdateState();
            }
        }

        private void App_ApplicationLanguageChanged(object sender, EventArgs e)
        {
            LocalizeUI();
        }

        private void LocalizeUI()
        {
            ProductNameTextBlock.Text = App.APPLICATIONNAME;
            VersionTextBlock.Text = SplashScreenResources.Version + " " + App.CurrentVersion;
            CopyrightTextBlock.Text = SplashScreenResources.Copyright;
            LicensedToTextBlock.Text = SplashScreenResources.LicensedTo;
            DemoTextBlock.Text = SplashScreenResources.DemoText;
            NameLabel.Text = SplashScreenResources.LicensedTo;
            ActivateButton.Content = SplashScreenResources.ActivateButton;
            SettingsToggleButton.Content = SplashScreenResources.ShowSettingsToolTip;
            SettingsToggleButton.ToolTip = SplashScreenResources.ShowSettingsToolTip;
            HelpButton.Content = SplashScreenResources.ShowHelp;
            SelectLanguageTextBlock.Text = SplashScreenResources.SelectLanguage;
            CheckForNewerVersionCheckBox.Content = SplashScreenResources.CheckForNewerVersion;
            FillLanguages();
        }

        /// <summary>
        /// Lists the system default, English (the neutral resources) and every culture whose
        /// satellite resources lie beside the program.
        /// </summary>
        private void FillLanguages()
        {
            var languages = new List<KeyValuePair<string, string>>();
            languages.Add(new KeyValuePair<string, string>(string.Empty, SplashScreenResources.SystemDefault));
            languages.Add(new KeyValuePair<string, string>("en", CultureInfo.GetCultureInfo("en").NativeName));

            string programFolder = Path.GetDirectoryName(typeof(App).Module.FullyQualifiedName);
            foreach (string folder in Directory.GetDirectories(programFolder))
            {
                if (File.Exists(Path.Combine(folder, "WaterMarker.resources.dll")))
                {
                    try
                    {
                        CultureInfo culture = CultureInfo.GetCultureInfo(Path.GetFileName(folder));
                        languages.Add(new KeyValuePair<string, string>(culture.Name, culture.NativeName));
                    }
                    catch (CultureNotFoundException)
                    {
                    }
                }
            }

            fillingLanguages = true;
            LanguageComboBox.ItemsSource = languages;
            LanguageComboBox.SelectedValue = App.UICultureName ?? string.Empty;
            fillingLanguages = false;
        }

        private void UpdateState()
        {
            bool demo = App.IsDemo;

            WindowStyle = aboutMode ? WindowStyle.ToolWindow : WindowStyle.None;
            AboutPanel.Visibility = aboutMode ? Visibility.Visible : Visibility.Collapsed;
            LicensedPanel.Visibility = demo ? Visibility.Collapsed : Visibility.Visible;
            DemoPanel.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
            ActivationGrid.Visibility = demo && aboutMode ? Visibility.Visible : Visibility.Collapsed;

            // Each licence read asks the licence manager again, so the demo skips them.
            RegisteredToTextBlock.Text = demo ? null : App.RegisteredTo;
            ProductNumberTextBlock.Text = demo ? null : App.ProductNumber;
            CheckForNewerVersionCheckBox.IsChecked = App.IsCheckForUpdatesEnabled;
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // IsDemo makes sure the handler exists before it is asked.
            if (App.IsDemo && App.LicenseHandler.Activate(NameTextBox.Text, KeyTextBox.Text))
            {
                App.InvalidateLicense();
                UpdateState();
            }
            else
            {
                MessageBox.Show(this, SplashScreenResources.KeyNotAccepted, App.APPLICATIONNAME, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            App.ShowHelp();
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!fillingLanguages && LanguageComboBox.SelectedValue is string)
            {
                App.UICultureName = (string)LanguageComboBox.SelectedValue;
            }
        }

        private void CheckForNewerVersionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            App.IsCheckForUpdatesEnabled = CheckForNewerVersionCheckBox.IsChecked == true;
            // In demo the setting is not stored and the check stays on.
            CheckForNewerVersionCheckBox.IsChecked = App.IsCheckForUpdatesEnabled;
        }
    }
}
