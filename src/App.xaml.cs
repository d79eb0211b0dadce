/*
 * Starts the WPF app as a single instance, installs handlers that show any unhandled exception
 * with its stack trace, and shows the main window. Once the window has loaded, the saved settings
 * are read. If a running process's main module path contains the configured DrarovikStyleExePath,
 * that process is asked to close while a wait dialog is shown, and the main window gets its
 * MainWindowVm only after that dialog closes. Otherwise the view model is attached at once.
 * Properties.Settings are saved on exit, and CreateFolder supplies the per-user data folder that
 * SaveData uses.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;
using System.Threading;
using BelmeTia.ViewModels;
using BelmeTia.Views;

namespace BelmeTia
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Written by the waiting thread in showWaitDialog with the module path of the process
        /// being closed.
        /// </summary>
        private string _processFileName;
        /// <summary>
        /// A single lock object for the whole process, handed out through SyncObject.
        /// </summary>
        private static Object _syncObject = new Object();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The count includes this process, so a count above 1 means another instance with the
            // same name is running; the app then shuts down before any handler or window is set
            // up.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                MessageBox.Show("すでに他のJane Syncアプリケーションが起動中です。");
                this.Shutdown();
                return;
            }

            // UI-thread exceptions can be marked handled and shown; exceptions on other threads
            // reach the AppDomain handler, which shows them and ends the process with exit code
            // -1.
            this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            this.MainWindow = new MainWindow();
            this.MainWindow.Loaded += mainWindow_Loaded;
            this.MainWindow.Show();

        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking it handled stops WPF's default crash, and the OK-only box then leads to an
            // orderly Shutdown once it is dismissed.
            e.Handled = true;
            if (ShowMessageException(e.Exception, "エラー") == MessageBoxResult.OK)
            {
                this.Shutdown();
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ShowMessageException((Exception)e.ExceptionObject, "エラー");
            Environment.Exit(-1);
        }

        /// <summary>
        /// The body holds the exception type name, message and stack trace, and the message
        /// parameter becomes the box caption.
        /// </summary>
        private MessageBoxResult ShowMessageException(Exception e, string message)
        {
            string msg = e.GetType().Name + ":\n" +
                         e.Message + "\n\nスタックトレース:\n" +
                         e.StackTrace + "\n\n(Ctrl + Cでコピー)";

            return MessageBox.Show(msg, message, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Flushes Properties.Settings; the JSON file handled by SaveData is written separately
            // through SaveSaveData.
            BelmeTia.Properties.Settings.Default.Save();
            base.OnExit(e);
        }

        /// <summary>
        /// The new thread immediately queues the work back onto the UI dispatcher, so it runs after
        /// this Loaded handler returns, yet still on the UI thread where dialogs and DataContext
        /// may be touched.
        /// </summary>
        private void mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                this.Dispatcher.Invoke((Action)(() =>
                {
                    var setting = SaveData.OpenSaveData();
                    Process targetProcess = null;
                    // An empty path or a missing file skips the process search, so the view model
                    // is created straight away.
                    if (!string.IsNullOrEmpty(setting.DrarovikStyleExePath) && File.Exists(setting.DrarovikStyleExePath))
                    {
                        Process[] ps = Process.GetProcesses();
                        foreach (Process p in ps)
                        {
                            try
                            {
                                // Reading MainModule throws for processes this one cannot inspect;
                                // the empty catch skips them. Contains only requires the module
                                // path to include the configured path.
                                if (p.MainModule.FileName.Contains(setting.DrarovikStyleExePath))
                                {
                                    targetProcess = p;
                                    break;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    if (targetProcess != null)
                    {
                        showWaitDialog(targetProcess);
                    }
                    else
                    {
                        this.MainWindow.DataContext = new MainWindowVm();
                    }
                }));
            });
            thread.Start();
        }

        private void showWaitDialog(Process targetProcess)
        {
            string processFileName = targetProcess.MainModule.FileName;
            StartWaitDialog dialog = new StartWaitDialog();
            var owner = Application.Current.MainWindow;
            dialog.Owner = owner;
            // Centers the dialog over the main window using the dialog's own Width and Height.
            dialog.Left = owner.Left + owner.Width / 2 - dialog.Width / 2;
            dialog.Top = owner.Top + owner.Height / 2 - dialog.Height / 2;
            // The view model is attached only here, after the waiting thread has seen the target
            // process exit and closed the dialog.
            dialog.Closed += (s, ae) => {
                this.MainWindow.DataContext = new MainWindowVm();
            };
            // Waits off the UI thread so the dialog stays responsive; WaitForExit blocks without
            // limit if the reader refuses to close, so the thread is a background one that ends
            // with the app.
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                _processFileName = targetProcess.MainModule.FileName;
                // CloseMainWindow only posts a close request; WaitForExit then blocks this thread
                // until the process has really ended.
                targetProcess.CloseMainWindow();
                targetProcess.WaitForExit();
                // The dialog belongs to the UI thread, so Close has to be marshalled through the
                // dispatcher.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    dialog.Close();
                }));
            });
            thread.IsBackground = true;
            // Show is non-modal, so the UI thread keeps running while the background thread waits.
            dialog.Show();
            thread.Start();
        }

        /// <summary>
        /// Returns the full path of the app's folder under the user's roaming application data.
        /// CreateSubdirectory keeps an existing folder, so repeated calls return the same path.
        /// </summary>
        internal static string CreateFolder()
        {
            var appData = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            return appData.CreateSubdirectory("Drarovik Style Sync").FullName;
        }

        public static Object SyncObject
        {
            get { return _syncObject; }
        }
    }
}
