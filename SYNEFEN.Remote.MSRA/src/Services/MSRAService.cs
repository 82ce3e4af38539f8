using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Diagnostics;
using log4net;

using SYNEFEN.Remote.Lib.Windows;
using SYNEFEN.Remote.Lib.DataClasses;

namespace SYNEFEN.Remote.MSRA.Services
{
    /// <summary>
    /// Talks to the helper process through files: status and commands are written into the Messages
    /// folder, and the helper's status is read back through a watcher.
    /// </summary>
    [SupportedOSPlatform("windows")]
    class MSRAService : IRemoteDesktopService
    {
        private static readonly ILog log = LogManager.GetLogger("XraService");

        /// <summary>
        /// Resolved once from the working directory at type load, so a later change of the working
        /// directory is not picked up.
        /// </summary>
        private static readonly string PROD_EXE_DIR = Path.Combine(Directory.GetCurrentDirectory(), "msraServer");

        #region FieldsAndProps

        // Dev-only fallback location, only read when running under a debugger (DEBUG_MODE).
        private const string DEBUG_EXE_DIR = "C:\\Users\\developer\\source\\DevRemote\\SYNEFEN.Remote.MSRA.Server\\bin\\Debug";
        // Folder name of the helper, under %LocalAppData%\SYNEFEN\Remote for quick support sessions
        private const string EXE_DIR_NAME = "msraServer";

        private const string MESSAGE_DIR_NAME = "Messages";
        private const string COMMAND_FILE_NAME = "client.command";
        private const string STATUS_FILE_NAME = "current.status";

        private readonly string ExeDir = "";
        private readonly bool DEBUG_MODE = Debugger.IsAttached;

        private string _ipAddress = "";
        private int _port;
        private FileSystemWatcher _watcher;

        // Without a SecurityIdentifier we do not know if the computer is a german or english install.
        // For german install group name is "Benutzer", for english install group name is "Users"
        // If we use this SID instead it always corresponds to the "Benutzer|Users" group
        private static readonly SecurityIdentifier userGroup = new("S-1-5-32-545");

        private string MessageFolder => Path.Combine(ExeDir, MESSAGE_DIR_NAME);

        public event EventHandler<RemoteDesktopStatus>? StatusChanged;
        public event EventHandler? NewConnection;

        private RemoteDesktopStatus _connectionStatus;

        public RemoteDesktopStatus Status
        {
            get { return _connectionStatus; }
            // Every assignment raises StatusChanged, even when the value is unchanged.
            private set
            {
                _connectionStatus = value;
                StatusChanged?.Invoke(this, value);
            }
        }

        public string IpAddress
        {
            get
            {
                // An empty address or a zero port means not loaded yet, so the file is read again
                // on each access until a real value is parsed.
                if (_ipAddress == "") { GetIPandPortFromFile(); }
                return _ipAddress;
            }
        }

        public int Port
        {
            get
            {
                if (_port == 0) { GetIPandPortFromFile(); }
                return _port;
            }
        }
        #endregion

        private void GetIPandPortFromFile()
        {
            string s = File.ReadAllText(Path.Combine(ExeDir, "MSRADebug.txt"));
            var (addr, port) = MsraUtils.ParseConnectionString(s);
            _ipAddress = addr;
            _port = port;
        }


        #region ClassMethods

        public MSRAService(bool quickSupport)
        {
            log.DebugFormat("Constructor called DEBUG_MODE={0}", DEBUG_MODE);

            if (DEBUG_MODE)
            {
                // Dev build is inside a Visual Studio project, while release build is not
                ExeDir = DEBUG_EXE_DIR;
            }
            else if (quickSupport)
            {
                // Quick support session: the helper lives in the user's local application data
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                ExeDir = Path.Combine(appData, "SYNEFEN", "Remote", EXE_DIR_NAME);
            }
            else
            {
                // Otherwise the helper runs from the msraServer folder in the working directory
                ExeDir = PROD_EXE_DIR;
            }
            log.DebugFormat("ExeDir={0}", ExeDir);

            log.Debug("Setting up fileWatcher for status file");
            _watcher = new FileSystemWatcher();
            _watcher.Filter = STATUS_FILE_NAME;
            // The Messages folder must already exist here, because FileSystemWatcher rejects a
            // missing path.
            _watcher.Path = MessageFolder;
            // Only the change event is handled
            _watcher.Changed += OnFileSystemChanged;

            log.Debug("Constructor finished");
        }

        private void OnFileSystemChanged(object sender, FileSystemEventArgs e)
        {
            // While the status file is still being written it may not be readable;
            // such errors are caught and logged.
            try
            {
                log.Debug("Status file change detected, trying to read new status");
                using (var reader = new StreamReader(new FileStream(e.FullPath, FileMode.Open, FileAccess.Read)))
                {
                    string? s = reader.ReadLine();
                    if (s != null
                        && Enum.TryParse(s, out RemoteDesktopStatus value))
                    {
                        log.InfoFormat("Status updated to {0}", value);
                        Status = value;

                        // Waiting marks a new incoming connection, so NewConnection fires on every
                        // switch into waiting.
                        if (value == RemoteDesktopStatus.waiting)
                        {
                            log.Debug("New connection detected firing NewConnection event");
                            NewConnection?.Invoke(this, new EventArgs());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error while trying to read status file {0}", e.FullPath, ex);
            }
        }

        public void OpenUpload()
        {
            WriteCommandFile("upload");
        }

        public void Close()
        {
            // The stop command is written before the watcher is turned off; status changes after
            // that are no longer seen.
            WriteCommandFile("stop");
            _watcher.EnableRaisingEvents = false;
        }

        public void MakeInteractive()
        {
            WriteStatusFile("interactive");
        }

        public void MakeReadonly()
        {
            WriteStatusFile("viewing");
        }

        public void Open()
        {
            _watcher.EnableRaisingEvents = true;
        }

        public void TerminateConnection()
        {
            Close();
        }

        public bool IsPaused { get; private set; }

        // Pause = stop sharing the screen but leave the session alive; Resume restores the previous level.
        public void Pause()
        {
            log.Info("Pausing screen sharing (terminating the RA attendees, session stays alive)");
            // Any state except interactive comes back as viewing, e.g. pausing from waiting
            // resumes at view-only.
            _statusBeforePause = Status == RemoteDesktopStatus.interactive
                ? RemoteDesktopStatus.interactive
                : RemoteDesktopStatus.viewing;
            WriteStatusFile("terminate");
            IsPaused = true;
            // Set locally, because the watcher would otherwise report whatever the helper writes
            // after "terminate".
            Status = RemoteDesktopStatus.noConnection;
        }

        public void Resume()
        {
            log.Info($"Resuming screen sharing at level {_statusBeforePause}");
            // Status is not set here; it updates once the helper's change reaches the watcher.
            IsPaused = false;
            WriteStatusFile(_statusBeforePause == RemoteDesktopStatus.interactive ? "interactive" : "viewing");
        }

        // The level to come back to after a pause
        private RemoteDesktopStatus _statusBeforePause = RemoteDesktopStatus.viewing;

        private void WriteFile(string path, string content)
        {
            // Errors are caught here so they are always logged.
            try
            {
                log.DebugFormat("Trying to write {0} to file {1}", content, path);
                // OpenOrCreate does not truncate, so a shorter value leaves the tail of the old
                // one; the readers only take the first line.
                using (StreamWriter writer = new(File.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)))
                {
                    writer.WriteLine(content);
                }
                log.Debug("Successfully wrote File");
            }
            catch (Exception ex)
            {
                log.Error("Error while writing file", ex);
            }
        }

        private void WriteStatusFile(string status)
        {
            log.DebugFormat("WriteStatusFile called with status '{0}'", status);
            WriteFile(Path.Combine(MessageFolder, STATUS_FILE_NAME), status);
        }

        private void WriteCommandFile(string command)
        {
            log.DebugFormat("WriteCommandFile called with command '{0}'", command);
            WriteFile(Path.Combine(MessageFolder, COMMAND_FILE_NAME), command);
        }
        #endregion
    }
}
