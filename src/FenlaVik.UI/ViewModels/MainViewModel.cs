/*
 * Backs a WPF window that gathers input and output paths, a license key and a migration choice,
 * then runs the migration on a worker thread and streams its messages into an observable log.
 * RunMigrationAsync builds a license provider, Excel and Access format providers sharing one
 * password store, and a MigrationOrchestrator. It routes the orchestrator's events through the
 * dispatcher and awaits Run. Setters feeding CanRun also raise its change, so bindings to it
 * refresh. IsProcessing blocks a second run until the finally block clears it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using FenlaVik.Core.Engine;
using FenlaVik.Core.Licensing;
using FenlaVik.Core.Models;
using FenlaVik.Core.Providers;
using FenlaVik.Core.Reporting;

namespace FenlaVik.UI.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<string> LogMessages { get; } = new();
        public SupportContact Contact { get; set; } = new();
        /// <summary>
        /// One store instance lives as long as this view model and is handed to both providers on
        /// every run.
        /// </summary>
        public FilePasswordStore Passwords { get; } = new();

        /// <summary>
        /// Relays the orchestrator's completed and remaining counts, always raised on the
        /// dispatcher thread.
        /// </summary>
        public event Action<int, int> OnReviewPrompt;

        private string _inputPath;
        public string InputPath
        {
            get => _inputPath;
            set { _inputPath = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanRun)); }
        }

        private string _outputPath;
        public string OutputPath
        {
            get => _outputPath;
            set { _outputPath = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanRun)); }
        }

        private string _statusText = "Ready — select a folder or zip to begin";
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            set { _isProcessing = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanRun)); }
        }

        private double _progressValue;
        public double ProgressValue
        {
            get => _progressValue;
            set { _progressValue = value; OnPropertyChanged(); }
        }

        private bool _migrateToSqlServer;
        public bool MigrateToSqlServer
        {
            get => _migrateToSqlServer;
            set { _migrateToSqlServer = value; OnPropertyChanged(); }
        }

        private string _licenseKey;
        public string LicenseKey
        {
            get => _licenseKey;
            set { _licenseKey = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanRun)); }
        }

        /// <summary>
        /// Whitespace-only strings count as filled, since only null and empty are rejected.
        /// </summary>
        public bool CanRun => !IsProcessing && !string.IsNullOrEmpty(InputPath)
                              && !string.IsNullOrEmpty(OutputPath)
                              && !string.IsNullOrEmpty(LicenseKey);

        public async Task RunMigrationAsync()
        {
            // Guards against calls that bypass the bound CanRun, such as a second click while a
            // run is in progress.
            if (!CanRun) return;
            IsProcessing = true;
            LogMessages.Clear();
            ProgressValue = 0;

            try
            {
                var licenseProvider = new ServerLicenseProvider("https://license-server.example", LicenseKey);

                // Unchecked maps to FixForAccess, so that is the mode used unless the user opts
                // in.
                var mode = MigrateToSqlServer ? MigrationMode.MigrateToSqlServer : MigrationMode.FixForAccess;

                var excel = new ExcelProvider { Passwords = Passwords };
                var access = new AccessProvider { Mode = mode, Passwords = Passwords };

                var orchestrator = new MigrationOrchestrator(
                    new IFileFormatProvider[] { excel, access },
                    Contact, licenseProvider);

                orchestrator.OnProgress += msg =>
                {
                    // The orchestrator raises events from the Task.Run thread, and a bound
                    // ObservableCollection must change on the UI thread. Invoke is synchronous, so
                    // each message is added before the worker continues, which keeps the log in
                    // order.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LogMessages.Add(msg);
                        StatusText = msg;
                    });
                };

                orchestrator.OnDetail += msg =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LogMessages.Add(msg);
                    });
                };

                orchestrator.OnReviewPrompt += (completed, remaining) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        OnReviewPrompt?.Invoke(completed, remaining);
                    });
                };

                // Any exception thrown inside Run surfaces at this await and reaches the catch
                // below, so the completion message is skipped.
                await Task.Run(() => orchestrator.Run(InputPath, OutputPath));

                StatusText = "Migration complete! Check the output folder for results.";
                LogMessages.Add("--- DONE ---");
            }
            catch (Exception ex)
            {
                StatusText = $"Error: {ex.Message}";
                LogMessages.Add($"ERROR: {ex.Message}");
            }
            finally
            {
                IsProcessing = false;
                // Runs after both success and error, so the bar ends full either way. Nothing in
                // this method sets it between 0 and 100.
                ProgressValue = 100;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Setters that name CanRun pass it
        /// explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
