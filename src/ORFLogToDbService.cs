using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Diagnostics;

namespace ORFLogToDBService
{
    /// <summary>
    /// An example Windows service that transfers ORF log data to a sample database as it is added.
    /// </summary>
    class ORFLogToDbService : ServiceBase
    {
        /// <summary>
        /// The name of the service
        /// </summary>
        public const string LogStoreServiceName = "ORFLDSVC";
        /// <summary>
        /// Constant representing how many milliseconds there are in a second
        /// </summary>
        /// <remarks>
        /// This is used for readability so that when operations with the service's refresh interval are 
        /// performed, it's more obvious that it has been scaled up from seconds to milliseconds.
        /// </remarks>
        private const int MillisecondsPerSeconds = 1000;

        /// <summary>
        /// Watches the folder with the ORF Log files for changes to the files.
        /// </summary>
        private FileSystemWatcher _ORFLogFolderWatcher;
        /// <summary>
        /// Used to trigger the execution thread to stop when the service is stopped.
        /// </summary>
        private AutoResetEvent _serviceStopEvent = new AutoResetEvent(false);
        /// <summary>
        /// List of all log files that have changed since the last time they were transferred. This is checked 
        /// periodically by the execution thread and any changed log files that are also valid are transferred.
        /// </summary>
        private List<string> _changedLogFiles = new List<string>();

        /// <summary>
        /// Sets service properties.
        /// </summary>
        public ORFLogToDbService()
        {
            // This must equal the name the installer registers.
            this.ServiceName = LogStoreServiceName;
            this.CanStop = true;
            this.CanPauseAndContinue = false;
            this.AutoLog = true;
        }

        /// <summary>
        /// Sets the properties for the folder watcher, reads the project's settings, and starts the thread that 
        /// executes the service. Called when the service is started.
        /// </summary>
        /// <param name="args">Any service startup arguments.</param>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Events carry only the file name relative to this folder, which is what the
                // provider exposes as table names.
                _ORFLogFolderWatcher = new FileSystemWatcher(Properties.Settings.Default.ORFLogFolder);
                // Only last-write changes are watched, so a new file is queued once it is written
                // to.
                _ORFLogFolderWatcher.NotifyFilter = NotifyFilters.LastWrite;
                _ORFLogFolderWatcher.EnableRaisingEvents = true;
                _ORFLogFolderWatcher.Changed += new FileSystemEventHandler(LogFileChanged);

                // Settings are reloaded before the worker starts, so the interval and connection
                // string come from the current config file.
                Properties.Settings.Default.Reload();

                // The worker runs on its own thread so OnStart returns promptly to the service
                // control manager.
                var executeThread = new Thread(new ThreadStart(ExecuteService));
                executeThread.Start();

                base.OnStart(args);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Startup error:" + ex.Message, EventLogEntryType.Error);
                // Rethrowing makes the start fail and be reported as failed after the error is
                // logged.
                throw;
            }
        }

        /// <summary>
        /// Sets the stop event so that the execution thread can exit. Called when the service is stopped.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();

            // Wakes the worker out of its wait so its loop ends.
            _serviceStopEvent.Set();
            this._ORFLogFolderWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Called periodically to transfer the contents of the changed files to the database. This is to 
        /// prevent lots of small writes when a large number of files are changed in a short time.
        /// </summary>
        /// <remarks>
        /// The stop event is used to cancel the periodic execution cleanly, since there is no need to access 
        /// any files during the time the service is not actively working.
        /// </remarks>
        private void ExecuteService()
        {
            try
            {
                do
                {
                    try
                    {
                        // The lock is held for the whole transfer, so change events raised
                        // meanwhile block until it finishes and are then queued for the next pass.
                        lock(_changedLogFiles)
                        {
                            if (_changedLogFiles.Count > 0)
                            {
                                // The valid file list is fetched once per pass and only when
                                // something changed.
                                var validORFLogFiles = 
                                    new List<string>(ORFLogToDbTransfer.GetValidORFLogFiles());
                                foreach (string currentORFLogFile in _changedLogFiles)
                                {
                                    // Changed files the provider does not expose as tables are
                                    // dropped without transfer.
                                    if (validORFLogFiles.IndexOf(currentORFLogFile) > -1)
                                    {
                                        ORFLogToDbTransfer.TransferLogFile(currentORFLogFile);
                                    }
                                }

                                // The list is cleared only if every transfer succeeded; after a
                                // connection error the same files are retried on the next pass.
                                _changedLogFiles.Clear();
                            }
                        }
                    }
                    catch (ORFLogToDbConnectionError ex)
                    {
                        // Connection errors are logged and the loop continues, so an unavailable
                        // database or provider does not stop the service.
                        EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                    }
                }
                // A RefreshInterval of 1 waits 1000 ms; WaitOne returns true when stop is
                // signalled, which ends the loop.
                while (!_serviceStopEvent.WaitOne(Properties.Settings.Default.RefreshInterval * MillisecondsPerSeconds,
                    true));
            }
            catch (Exception ex)
            {
                // Any other error ends the worker, so the service stops itself rather than keep
                // running without doing work.
                EventLog.WriteEntry("Error during execution:" + ex.ToString(), EventLogEntryType.Error);
                this.Stop();
            }
        }
         
        /// <summary>
        /// Checks to see if the file that has changed is not already in the changed file list, and if it is 
        /// not it is added.
        /// </summary>
        /// <param name="args">Contains information about the files that have changed.</param>
        private void LogFileChanged(Object sender, FileSystemEventArgs args)
        {
            lock(_changedLogFiles)
            {
                // Duplicate names are ignored, because one file can raise many write events
                // between passes.
                if (_changedLogFiles.IndexOf(args.Name) == -1)
                {
                    _changedLogFiles.Add(args.Name);
                }
            }
        }

        /// <summary>
        /// Runs the service.
        /// </summary>
        /// <param name="Args">Not used except for the Run method call.</param>
        public static void Main(string[] Args)
        {
            ServiceBase.Run(new ORFLogToDbService());
        }
    }
}
