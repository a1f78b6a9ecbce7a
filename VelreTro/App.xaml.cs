using Alnolix.Common.Authorization.AuthLib.Data;
using Alnolix.Common.Logger;
using VelreTro.Debugging;
using VelreTro.Local;
using VelreTro.UI.Dialogs;
using VelreTro.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace VelreTro
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        // One launcher runs per user: the first one owns the mutex and listens on the pipe of the
        // same name, a later one sends its arguments there and ends.
        private static readonly string InstanceName = "VelreTro-" + Environment.UserName;

        private Mutex _instanceMutex;
        private readonly List<string> _filesToOpen = new List<string>();
        private string _usualLogFile;

        public static App Instance => (App)Current;

        public string Name { get; } = Assembly.GetExecutingAssembly().GetName().Name;

        public Version Version { get; } = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// The launcher's own command line.
        /// </summary>
        public CommandLineOptions CommandLineOptions { get; private set; }

        /// <summary>
        /// Set when installing a pending update failed; the main window shows it as the update
        /// status.
        /// </summary>
        public bool AutoUpdateFailed { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // Start-up: the command line, the single instance check, the folders, the settings, the
        // folders that follow the settings, the log file, the files to open, then the main window,
        // which does the rest in its Loaded handler.
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                CommandLineOptions = ReadCommandLine(e.Args, out var files);

                _instanceMutex = new Mutex(true, InstanceName, out var isFirstInstance);
                if (!isFirstInstance)
                {
                    SendToFirstInstance(files);
                    Shutdown();
                    return;
                }

                LocalFolders.Initialize();
                LauncherSettings.Initialize();
                LocalFolders.InitializeWithSettings();

                if (LauncherSettings.Current.StoreLogsOnDisk)
                    Log.Instance.LogFile = Path.Combine(LocalFolders.Logs, Log.Instance.GetDefaultLogFileName(Name));
                Log.Instance.Write($"{Name} {Version}");

                QueueFilesToOpen(files, null);
                ListenToOtherInstances();

                MainWindow = new MainWindow();
                // Until now a dialog (a settings error) could have been the first window; only
                // the launcher's own window ends the application when it closes.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow.Show();
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Launcher start-up");
                Shutdown(1);
            }
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AppUtils.LogAndShowError(e.Exception, "Unhandled exception", MainWindow);
            e.Handled = true;
        }

        /// <summary>
        /// The options, and in files the plain arguments: files, or an invcloud: link when the
        /// launcher is the registered handler. Options take the --Name="value" form, as the
        /// launcher writes them for the applications it starts.
        /// </summary>
        private static CommandLineOptions ReadCommandLine(string[] args, out string[] files)
        {
            files = args.Where(a => !a.StartsWith("-")).ToArray();
            return CommandLineOptions.Parse(args);
        }

        // Files to open

        public bool HasFilesToOpen
        {
            get
            {
                lock (_filesToOpen)
                    return _filesToOpen.Count > 0;
            }
        }

        /// <summary>
        /// Hands over the queued files and empties the queue.
        /// </summary>
        public string[] GetFilesToOpen()
        {
            string[] files;
            lock (_filesToOpen)
            {
                files = _filesToOpen.ToArray();
                _filesToOpen.Clear();
            }
            Notify(nameof(HasFilesToOpen));
            return files;
        }

        /// <summary>
        /// Relative paths are resolved against workingDirectory when one is given (another
        /// launcher's); paths with a drive or a scheme are kept as they are.
        /// </summary>
        public void QueueFilesToOpen(string[] files, string? workingDirectory)
        {
            if (files == null || files.Length == 0)
                return;

            lock (_filesToOpen)
                _filesToOpen.AddRange(files.Select(f => workingDirectory == null || f.Contains(':') ? f : Path.Combine(workingDirectory, f)));
            Notify(nameof(HasFilesToOpen));
        }

        /// <summary>
        /// Runs on the UI thread, so the files are queued there; one failed exchange is logged
        /// and the next launcher is awaited.
        /// </summary>
        private async void ListenToOtherInstances()
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe);
                    var workingDirectory = await reader.ReadLineAsync();
                    var files = new List<string>();
                    for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
                        files.Add(line);

                    Log.Instance.Write($"another launcher started, files: {files.Count}");
                    QueueFilesToOpen(files.ToArray(), workingDirectory);
                    VelreTro.MainWindow.RestoreFromTrayCmd.Execute("another_launcher", MainWindow);
                }
                catch (Exception ex)
                {
                    AppUtils.LogAndShowError(ex, "Receiving arguments from another launcher", null, true);
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }

        private static void SendToFirstInstance(string[] files)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
                pipe.Connect(10000);
                using var writer = new StreamWriter(pipe);
                writer.WriteLine(Environment.CurrentDirectory);
                foreach (var file in files)
                    writer.WriteLine(file);
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, "Passing arguments to the running launcher");
            }
        }

        // Diagnostic session

        public DiagnosticSession DiagnosticSession { get; private set; }

        public bool HasDiagnosticSession => DiagnosticSession != null;

        /// <summary>
        /// The launcher's log moves into a new output folder, then updateRunningApps restarts the
        /// running applications with log files there.
        /// </summary>
        public async Task StartDiagnosticSession(Action updateRunningApps)
        {
            var session = new DiagnosticSession(Path.Combine(LocalFolders.Logs, $"Diagnostics_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}"));
            Log.Instance.Write("diagnostic session folder: " + session.OutputFolder);

            // Setting the log file writes the whole log so far into it.
            _usualLogFile = Log.Instance.LogFile;
            await Task.Run(() =>
            {
                Directory.CreateDirectory(session.OutputFolder);
                Log.Instance.LogFile = session.GenerateAppLogFilePath(Name);
            });

            DiagnosticSession = session;
            Notify(nameof(DiagnosticSession));
            Notify(nameof(HasDiagnosticSession));

            updateRunningApps();
        }

        /// <summary>
        /// Can run off the UI thread: the dialog is shown through the dispatcher. The selected
        /// files and the user comment are packed into one zip in the output folder; the log goes
        /// back to its usual place and the session ends even when this fails.
        /// </summary>
        public void FinishDiagnosticSession()
        {
            var session = DiagnosticSession;
            if (session == null || session.IsFinishing)
                return;

            session.IsFinishing = true;
            session.StatusText = "Finishing...";
            try
            {
                Log.Instance.Write("finishing diagnostic session");
                FileInfo[] selectedFiles = null;
                string userComment = null;
                Dispatcher.Invoke(() =>
                {
                    var dialog = new FinishingDiagnosticsDialog(Directory.GetFiles(session.OutputFolder));
                    if (dialog.ShowDialog() == true)
                    {
                        selectedFiles = dialog.SelectedFiles;
                        userComment = dialog.UserComment;
                    }
                });

                if (selectedFiles != null)
                {
                    var zipPath = Path.Combine(session.OutputFolder, Path.GetFileName(session.OutputFolder) + ".zip");
                    Log.Instance.Write($"diagnostic package: {zipPath}, files: {selectedFiles.Length}");
                    using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                    foreach (var file in selectedFiles)
                        zip.CreateEntryFromFile(file.FullName, file.Name);
                    if (!string.IsNullOrWhiteSpace(userComment))
                    {
                        using var writer = new StreamWriter(zip.CreateEntry("UserComment.txt").Open());
                        writer.Write(userComment);
                    }
                }
            }
            finally
            {
                Log.Instance.LogFile = _usualLogFile;
                DiagnosticSession = null;
                Notify(nameof(DiagnosticSession));
                Notify(nameof(HasDiagnosticSession));
            }
        }
    }
}
