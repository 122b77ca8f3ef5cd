/*
 * Starts the watermarking application and holds its process-wide settings: licensing state, UI
 * language, update-check preference and help location. License state is created lazily by IsDemo
 * and discarded by InvalidateLicense, so the first later read builds a fresh handler. Startup
 * reads the saved UI language before any window exists, shows the splash screen and main window,
 * and opens a file given on the command line. One second later a worker thread either switches the
 * splash to about mode (demo) or closes it. Closing it triggers a background query to the update
 * service. Language and update settings are stored as values under the application's key in the
 * current user's registry hive.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using Bellarix.WaterMarker.Localization;
using Bellarix.Licensing;
using System.ComponentModel;
using System.ServiceModel;

namespace Bellarix.WaterMarker {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        #region registered GUID

        /// <summary>
        /// The registered product GUID.
        /// </summary>
        private const string registeredGUID = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// The application registry key.
        /// </summary>
        public const string ApplicationRegistryKey = @"SOFTWARE\Bellarix\Watermarker";

        /// <summary>
        /// APPLICATIONNAME
        /// </summary>
        public const string APPLICATIONNAME = "Bellarix Watermarker";

        /// <summary>
        /// Maximum number of items in demo mode
        /// </summary>
        public const int MaxItemCountInDemo = 5;

        /// <summary>
        /// Gets if this is a demo version
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is demo; otherwise, <c>false</c>.
        /// </value>
        public static bool IsDemo {
            get {
                // The handler is built on first use, so every member that reads IsDemo first can
                // then use LicenseHandler without a null check.
                if (LicenseHandler == null)
                {
                    LicenseHandler = new LicenseHandler(new Guid(App.registeredGUID));
                }

                // No current license means demo mode, which limits features elsewhere and forces
                // the update check on.
                return (LicenseHandler.CurrentLicense == null);
            }
        }

        /// <summary>
        /// The applicaiton license handler.
        /// </summary>
        public static LicenseHandler LicenseHandler = null;

        /// <summary>
        /// Invalidates the license.
        /// </summary>
        public static void InvalidateLicense() {
            // Dropping the handler makes the next IsDemo read build a new one and re-read the
            // license; listeners are told so they can refresh demo-dependent UI.
            LicenseHandler = null;
            if (LicenseInvalidated != null)
                LicenseInvalidated(null, EventArgs.Empty);
        }

        public static event EventHandler LicenseInvalidated;

        /// <summary>
        /// Gets to whom the product is registered.
        /// </summary>
        public static string RegisteredTo {
            get {
                // IsDemo also guarantees LicenseHandler is set, so the dereference below cannot
                // hit a null handler.
                if (IsDemo)
                    return null;
                return LicenseHandler.CurrentLicense.RegisteredTo;
            }
        }

        /// <summary>
        /// Gets the product nubmer i.e. PWM-100 A01
        /// </summary>
        /// <value>The product number.</value>
        public static string ProductNumber {
            get {
                if (IsDemo)
                    return null;
                // For example, a license product number of "A01" yields "PWM-100 A01".
                return "PWM-100 " + LicenseHandler.CurrentLicense.ProcuctNumber;
            }
        }

        #endregion registered GUID

        #region private methods

        private void Application_Startup(object sender,
            StartupEventArgs e) {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // The language is applied here, before any window is created, so that resources are
            // loaded in the saved culture; an absent key or value leaves the system culture.
            string uiCulture = string.Empty;
            RegistryKey key = Registry.CurrentUser.OpenSubKey(ApplicationRegistryKey, false);
            if (key != null) {
                uiCulture = key.GetValue("UI Language", string.Empty) as string;
                key.Close();
            }
            if (!string.IsNullOrEmpty(uiCulture))
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(uiCulture);

            // create the splash screen
            SplashScreen splash = new SplashScreen();

            // show it first
            splash.Show();

            // force the splash screen to update
            this.Dispatcher.Invoke(new Action(delegate {
                // do nothing
            }), DispatcherPriority.Background);

            // The splash is topmost only until it has an owner; once owned by the main window it
            // stays above that window without covering other applications.
            splash.Topmost = true;
            // then create your form
            MainWindow main = new MainWindow();

            // finally show it
            main.Show();

            // make sure the splash screen stays above the main window
            splash.Owner = main;
            splash.Focus();
            splash.Topmost = false;

            // check for updates once the splash window is closed
            splash.Closed += new EventHandler(splashScreen_Closed);

            // process arguments
            string openArg = null;
            // The loop stops at the first argument that names an existing file; switches starting
            // with "/" or "-" are skipped. With arguments "/x" and "a.wmp", where a.wmp exists,
            // its full path is opened.
            for (int i = 0; i < e.Args.Length && string.IsNullOrEmpty(openArg); i++) {
                if ((e.Args[i].Length > 0) && !e.Args[i].StartsWith("/") && !e.Args[i].StartsWith("-")) {
                    FileInfo fi = new FileInfo(e.Args[i]);
                    if (fi.Exists)
                        openArg = fi.FullName;
                }
            }
            if (!string.IsNullOrEmpty(openArg))
                main.OpenProject(openArg);

            // start splash delay thread
            Thread splashThread = new Thread(new ThreadStart(delegate {
                // wait 1 second
                Thread.Sleep(1000);
                // The worker thread cannot touch windows, so the decision is marshalled back to
                // the UI dispatcher. In demo mode the splash stays open, and the update check
                // waits until it is closed some other way.
                this.Dispatcher.Invoke(new Action(delegate {
                    // this will fire the splashScreen_Closed event
                    if (IsDemo) {
                        // in shareware mode keep the about window visible                        
                        splash.AboutMode = true;
                    }
                    else {
                        main.Focus();
                        // Closing fires splashScreen_Closed, which starts the update check.
                        splash.Close();
                    }
                }));
            }));
            splashThread.Start();
        }

        /// <summary>
        /// Handles the Closed event of the splashScreen control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void splashScreen_Closed(object sender, EventArgs e) {
            // The handler unsubscribes itself so the update check runs only once per splash
            // instance.
            SplashScreen ss = sender as SplashScreen;
            if (ss != null)
                ss.Closed -= new EventHandler(splashScreen_Closed);
            CheckLatestVersion();
        }

        // process events
        public static void DoEvents() {
            // The empty delegate at Background priority returns only after queued higher-priority
            // work, such as rendering and input, has run on the current thread's dispatcher.
            Dispatcher.CurrentDispatcher.Invoke(new Action(delegate {
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Gets the help URL.
        /// </summary>
        /// <value>The help URL.</value>
        public static string HelpUrl {
            get {
                string assemblyPath = System.IO.Path.GetDirectoryName(typeof(App).Module.FullyQualifiedName);
                // Only the exact culture name "hu-HU" gets the localized guide; every other
                // culture, including "hu", uses the default file beside the assembly.
                if (CultureInfo.CurrentUICulture.Name == "hu-HU")
                    return assemblyPath + @"\hu-HU\WMGuide.chm";
                else
                    return assemblyPath + @"\WMGuide.chm";
            }
        }

        /// <summary>
        /// Shows the demo message.
        /// </summary>
        /// <param name="owner">The owner.</param>
        public static void ShowDemoMessage(System.Windows.Forms.IWin32Window owner) {
            System.Windows.Forms.MessageBox.Show(owner, CommonResources.SharewareMessage, "Bellarix Watermarker Shareware", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static string UICultureName {
            get {
                // This returns an empty string when the key or value is missing, and null when the
                // stored value is not a string.
                string uiCulture = string.Empty;
                RegistryKey key = Registry.CurrentUser.OpenSubKey(ApplicationRegistryKey, false);
                if (key != null) {
                    uiCulture = key.GetValue("UI Language", string.Empty) as string;
                    key.Close();
                }
                return uiCulture;
            }
            set {
                // The comparison ignores case, so writing "en-us" over "en-US" does nothing and
                // raises no event.
                if (!string.Equals(UICultureName, value, StringComparison.InvariantCultureIgnoreCase)) {
                    RegistryKey key = Registry.CurrentUser.CreateSubKey(ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (key != null) {
                        // An empty value removes the stored language, so the next start falls back
                        // to the system culture.
                        if (string.IsNullOrEmpty(value) && key.GetValue("UI Language", null) != null)
                            key.DeleteValue("UI Language");
                        else if (!string.IsNullOrEmpty(value))
                            key.SetValue("UI Language", value, RegistryValueKind.String);
                        key.Close();
                    }

                    // The culture change and event are deferred to the dispatcher of the calling
                    // thread. They apply to the thread that runs it, and the registry is re-read
                    // there.
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(delegate {
                        if (!string.IsNullOrEmpty(UICultureName))
                            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(UICultureName);
                        else
                            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InstalledUICulture;
                        // The sender is the dispatcher, not an App instance, because this property
                        // is static.
                        if (ApplicationLanguageChanged != null)
                            ApplicationLanguageChanged(Dispatcher.CurrentDispatcher, EventArgs.Empty);
                    }));
                }
            }
        }

        public static Version CurrentVersion {
            get {
                Regex r = new Regex("Version=(\\d+\\.\\d+\\.\\d+\\.\\d+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Match m = r.Match(typeof(App).Module.Assembly.FullName);
                string assemblyVersion = "1.0.0.0";
                if (m.Success)
                    assemblyVersion = m.Groups[1].Value;

                return new Version(assemblyVersion);
            }
        }

        public static event EventHandler ApplicationLanguageChanged;

        public static void CheckLatestVersion() {
            if (!IsCheckForUpdatesEnabled)
                return;
            // The operation is created on the calling thread so that Post below runs the message
            // box on that thread's synchronization context, not on the worker.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
            Thread t = new Thread(new ThreadStart(delegate {
                try {
                    // Over HTTPS, so the reply that names the download page comes from the update
                    // server itself.
                    string url = @"https://updates.example/SoftwareUpdateService.asmx";
                    // Transport security mode makes the binding require HTTPS for the endpoint.
                    UpdateServiceReference.SoftwareUpdateServiceSoapClient client = new UpdateServiceReference.SoftwareUpdateServiceSoapClient(
                                new BasicHttpBinding(BasicHttpSecurityMode.Transport),
                                new EndpointAddress(url));
                    UpdateServiceReference.LatestSoftwareVersionInfo info = client.GetLatestSoftwareVersion(
                            new Guid(App.registeredGUID),
                            Environment.OSVersion.VersionString,
                            CurrentVersion.ToString(),
                            UICultureName, null);
                    if (info != null) {
                        Version latest = new Version(info.LatestVersion);
                        if (CurrentVersion.CompareTo(latest) < 0) {
                            // The URL travels as userState, chosen below: the service's URL
                            // trimmed if it is http or https, otherwise the fixed download page.
                            asyncOp.Post(delegate(object userState) {
                                // new version found
                                try {
                                    if (System.Windows.Forms.MessageBox.Show(
                                    MiscResources.NewVersionAvailableMessage,
                                    MiscResources.NewVersionAvailableTitle,
                                    System.Windows.Forms.MessageBoxButtons.YesNo,
                                    System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes) {
                                        // Shell execute opens the URL with the user's default
                                        // handler for its scheme.
                                        System.Diagnostics.Process p = new System.Diagnostics.Process();
                                        p.StartInfo.FileName = userState as string;
                                        p.StartInfo.UseShellExecute = true;
                                        p.Start();
                                    }
                                }
                                catch {
                                }
                            },
                            IsWebUrl(info.UpdateUrl) ? info.UpdateUrl.Trim() : @"https://updates.example/Watermarker/");
                        }
                    }
                }
                catch {
                }
            }));
            // A background thread does not keep the process alive if the user exits while the
            // request is pending.
            t.IsBackground = true;
            t.Start();
        }

        private static bool IsWebUrl(string url) {
            Uri uri;
            return !string.IsNullOrEmpty(url)
                && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static bool IsCheckForUpdatesEnabled {
            get {
                bool ret = true;

                RegistryKey key = Registry.CurrentUser.OpenSubKey(ApplicationRegistryKey, false);
                // Only a DWORD value is honoured; a missing value or one of another kind keeps the
                // default of enabled.
                if ((key != null) && (key.GetValue("Update check", null) != null) && (key.GetValueKind("Update check") == RegistryValueKind.DWord)) {
                    ret = ((int)key.GetValue("Update check", 1) != 0);
                }
                if (key != null)
                    key.Close();
                // Demo mode always reports enabled, whatever is stored.
                return ret || IsDemo;
            }
            set {
                // In demo mode the setting is not saved, matching the getter, which ignores it
                // anyway.
                if (!IsDemo) {
                    RegistryKey key = Registry.CurrentUser.CreateSubKey(ApplicationRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (key != null) {
                        key.SetValue("Update check", (value ? 1 : 0), RegistryValueKind.DWord);
                        key.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Shows the help.
        /// </summary>
        public static void ShowHelp() {
            // The compiled help file opens through its file association; a missing file makes
            // Start throw to the caller.
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = HelpUrl;
            p.StartInfo.UseShellExecute = true;
            p.Start();
        }
        #endregion
    }
}
