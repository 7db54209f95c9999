using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ZalmeRia.Utilities
{

#region Logger

    /// <summary>
    /// Thread-safe singleton logger with granular write control.
    /// Writes to a dated log file in a folder under AppData\Roaming named after the log file label.
    ///
    /// Usage:
    ///   Logger.Instance.Log("message");                        // write immediately
    ///   Logger.Instance.Log("message", LogLevel.ERROR);        // write at specific level
    ///
    /// </summary>
    public sealed class Logger : IDisposable
    {
        private static readonly string _logFileLabel = "OppHistory4Act";
        private static readonly int _logRetentionDays = 30;

        // Singleton - Lazy<T> is inherently thread-safe
        private static readonly Lazy<Logger> _instance =
            new( () => new Logger() );

        public static Logger Instance => _instance.Value;

        private readonly string _logDirectory;

        // Volatile ensures other threads see updated values without locking on read
        private static readonly object _lock = new object();
        private volatile string _logFilePath;
        private volatile bool _disabledForSession;
        private volatile bool _disposed;

        // Held open for the lifetime of the session to avoid open/close on every write
        private FileStream _logStream;
        private StreamWriter _logWriter;

#region Constructor

        /// <summary>
        /// Private constructor - initializes the log file path and cleans stale logs.
        /// </summary>
        private Logger( )
        {
            // The "Progress Software" folder sits under the label folder, so old-log cleanup only
            // looks at that nested folder.
            _logDirectory = Path.Combine(
                Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ),
                _logFileLabel,
                "Progress Software"
            );
            Initialize();
        }

#endregion

#region Initialize

        /// <summary>
        /// Resolves the log file path and writes the session header.
        /// If the date has changed since construction (long-running process), creates a new log file.
        /// </summary>
        public void Initialize( )
        {
            lock ( _lock )
            {
                if ( _disposed ) return;

                try
                {
                    if ( !Directory.Exists( _logDirectory ) )
                        Directory.CreateDirectory( _logDirectory );

                    string newPath = Path.Combine( _logDirectory, GetLogFileName() );

                    // The path only changes when the date part of the name changes, so calling
                    // this again on the same day reuses the open stream and only writes a new
                    // header. A file that failed to open has no writer and is tried again.
                    if ( _logFilePath != newPath || _logWriter == null )
                    {
                        CloseStream();

                        _logFilePath = newPath;

                        OpenStream();
                    }

                    // This call takes _lock again while it is already held. That is allowed
                    // because Monitor locks are re-entrant.
                    Log( "Logging Started" );

                    if ( !_disabledForSession )
                        WriteSessionHeader();
                }
                catch ( Exception )
                {
                    // This is non-fatal; the plugin continues
                }
            }
        }

#endregion

#region OpenStream

        /// <summary>
        /// Opens the log file stream for the current <see cref="_logFilePath"/> and assigns
        /// <see cref="_logWriter"/>. Removes stale logs when a new file is created.
        /// Must only be called while holding <see cref="_lock"/>.
        /// </summary>
        private void OpenStream( )
        {
            // Checked before the stream is created, because FileMode.Append creates the file and
            // the check would then always be true.
            bool existed = File.Exists( _logFilePath );
            // FileShare.Read lets other processes read the log while it is held open, but any
            // second writer to the same file is refused.
            _logStream = new FileStream( _logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read );
            _logWriter = new StreamWriter( _logStream, Encoding.UTF8 );
            // Cleanup runs only when a new day's file is created, not on every start within the
            // same day.
            if ( !existed )
                CleanOldLogs();
        }

#endregion

#region CloseStream

        /// <summary>
        /// Closes and disposes the current <see cref="_logWriter"/> and <see cref="_logStream"/>,
        /// then clears both.
        /// Must only be called while holding <see cref="_lock"/>.
        /// </summary>
        private void CloseStream()
        {
            _logWriter?.Close();
            _logWriter?.Dispose();

            _logStream?.Close();
            _logStream?.Dispose();

            _logWriter = null;
            _logStream = null;
        }

#endregion

#region RegenLogFile

        /// <summary>
        /// Forces a date check and creates a new log file if the date has changed.
        /// Useful for long-running processes where the date may roll over mid-session.
        /// </summary>
        public void RegenLogFile( )
        {
            Initialize();
        }

#endregion

#region WriteSessionHeader

        /// <summary>
        /// Writes the session header with general and registry diagnostic information.
        /// </summary>
        private void WriteSessionHeader( )
        {
            Log( "========================================" );
            WriteGeneralDiagInfo();
            WriteRegistryDiagInfo();
            Log( "========================================" );
        }

#endregion

#region WriteRegistryDiagInfo

        /// <summary>
        /// Writes install information found in the 32-bit and 64-bit registry hives.
        /// </summary>
        private void WriteRegistryDiagInfo( )
        {
            // Check both 32-bit and 64-bit registry hives for Corticon install info
            string[] registryPaths = IntPtr.Size == 8
                ? new[] {
                    @"SOFTWARE\Wow6432Node\Corticon.com\Corticon Studio",
                    @"SOFTWARE\Corticon.com\Corticon Studio"
                }
                : new[] {
                    @"SOFTWARE\Corticon.com\Corticon Studio",
                    @"SOFTWARE\Wow6432Node\Corticon.com\Corticon Studio"
                };

            // Disposing the LocalMachine root key has no effect on later access through
            // Registry.LocalMachine.
            using var lm = Microsoft.Win32.Registry.LocalMachine;
            foreach ( string subKeyPath in registryPaths )
            {
                Log( $"registry subKeyPath checked = LocalMachine\\{subKeyPath}" );
                using var regKey = lm.OpenSubKey( subKeyPath );
                if ( regKey != null )
                {
                    Log( $"   InstallPath = {regKey.GetValue( "InstallPath", "" )}" );
                    Log( $"   DataPath = {regKey.GetValue( "DataPath", "" )}" );
                    Log( $"   Version = {regKey.GetValue( "Version", "" )}" );
                    Log( $"   DLL_List = {regKey.GetValue( "DLL_List", "" )}" );
                    Log( $"   DLL_Key = {regKey.GetValue( "DLL_Key", "" )}" );
                }
            }
        }

#endregion

#region WriteGeneralDiagInfo

        /// <summary>
        /// Writes general diagnostic information to the log file (environment, identity, runtime).
        /// </summary>
        private void WriteGeneralDiagInfo()
        {
            Log( $"ZalmeRia.Assembly = {System.Reflection.Assembly.GetEntryAssembly()?.GetName()?.Name}" );
            Log( $"WindowsIdentity.GetCurrent = {System.Diagnostics.Process.GetCurrentProcess()?.ProcessName}" );
            Log( $"HOSTNAME = {System.Environment.MachineName}" );
            Log( $"USERDOMAIN = {System.Environment.UserDomainName} USERNAME = {System.Environment.UserName}" );
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            Log( $"IdentityClaim = {identity.Name}" );
            Log( $"IsAdm = {IsAdministrator()}" );
            Log( $"64 Bit OS = {IntPtr.Size == 8}" );
        }

#endregion

#region WriteProccessDiagInfo

        /// <summary>
        /// Writes process-specific diagnostic information to the log file.
        /// </summary>
        public void WriteProccessDiagInfo( string version, string key )
        {
            Log( $"Version = {version}" );
            Log( $"Key = {key}" );
        }

#endregion

#region IsAdministrator

        /// <summary>
        /// Checks if the current process is running with administrator privileges (Windows only)
        /// </summary>
        /// <returns>True if running elevated, false otherwise</returns>
        public static bool IsAdministrator( )
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal( identity );
            return principal.IsInRole( System.Security.Principal.WindowsBuiltInRole.Administrator );
        }

#endregion

#region CleanOldLogs

        /// <summary>
        /// Deletes log files older than 30 days from the log directory.
        /// Called when a new log file is created.
        /// </summary>
        private void CleanOldLogs()
        {
            try
            {
                // The pattern only matches files that begin with the label, so other files in the
                // folder are left alone.
                var allLogs = Directory.GetFiles( _logDirectory, $"{_logFileLabel}*" );
                // With 30 days of retention, a check at noon on the 31st deletes files created
                // before noon on the 1st.
                DateTime cutoff = DateTime.Now.AddDays( -_logRetentionDays );

                foreach ( string logFile in allLogs )
                {
                    try
                    {
                        // Age is taken from the creation time on the file system, not from the
                        // date in the file name. Files that are locked or already gone are skipped
                        // and tried again at the next new-day cleanup.
                        if ( File.GetCreationTime( logFile ) < cutoff )
                            File.Delete( logFile );
                    }
                    catch { /* ignore individual file cleanup errors */ }
                }
            }
            catch { /* ignore directory listing errors */ }
        }

#endregion

#region GetLogFileName

        /// <summary>
        /// Builds the log file name from the label and the current date
        /// (e.g., "OppHistory4Act_12-2-2024_Logfile.txt")
        /// </summary>
        private static string GetLogFileName()
        {
            DateTime now = DateTime.Now;
            // Month and day have no zero padding and the order is month-day-year, so the names do
            // not sort by date, e.g. 12-2-2024 sorts after 1-15-2025.
            return $"{_logFileLabel}_{now.Month}-{now.Day}-{now.Year}_Logfile.txt";
        }

#endregion

#region WriteToLogFileInternal

        /// <summary>
        /// Internal log file writing using a cached long-lived FileStream.
        /// The stream is opened once per session and held open for the lifetime of the process,
        /// eliminating per-write open/close overhead.
        /// </summary>
        private void WriteToLogFileInternal( string text, LogLevel level )
        {
            // Volatile field - avoid lock overhead once the logger is disposed
            if ( _disposed )
                return;

            // Every write goes through this lock, which Initialize and Dispose also take, so a
            // date rollover or shutdown can never close the writer in the middle of a write.
            lock ( _lock )
            {
                // Checked again under the lock because Dispose may have finished after the
                // unlocked check. The writer is still null when opening the file failed, and then
                // every write is dropped silently.
                if ( _disposed || _logWriter == null )
                    return;

                try
                {
                    // Carriage returns and newlines are escaped so that each entry stays on one
                    // physical line, e.g. "a\nb" is written as the five characters a\nb.
                    string escapedText = text.Replace( "\r", @"\r" ).Replace( "\n", @"\n" );
                    DateTime now       = DateTime.Now;
                    string logEntry    = $"{now.ToShortDateString()} {now.ToLongTimeString()} : [{level}] : {escapedText}";

                    _logWriter.WriteLine( logEntry );
                    // Flushing after every entry keeps the file complete if the process ends
                    // without Dispose, at the cost of one disk write per entry.
                    _logWriter.Flush();
                }
                catch ( Exception )
                {
                    // Fail silently - don't disable the entire session for a single write failure
                    // (e.g., log file deleted externally, disk full temporarily, etc.)
                }
            }
        }

#endregion

#region Log

        /// <summary>
        /// Writes a log entry at INFO level.
        /// </summary>
        public void Log( string text )
        {
            WriteToLogFileInternal( text, LogLevel.INFO );
        }

        /// <summary>
        /// Writes a log entry at the specified level.
        /// </summary>
        public void Log( string text, LogLevel level )
        {
            WriteToLogFileInternal( text, level );
        }

#endregion

#region IDisposable

        /// <summary>
        /// Disposes all logger resources. Should be called when the plugin is unloaded.
        /// </summary>
        public void Dispose()
        {
            // This unlocked check avoids taking the lock once disposed. The check is repeated
            // under the lock because two threads can both get past this one.
            if ( _disposed )
                return;

            lock ( _lock )
            {
                if ( _disposed )
                    return;

                try
                {
                    // The message holds "\r\n", which the writer escapes, so this entry is
                    // written as one line. The lock is re-entrant, so this nested call does not
                    // deadlock.
                    WriteToLogFileInternal( "=====================================\r\nLogging Stopped", LogLevel.INFO );
                }
                catch { }

                CloseStream();
                // Set only after the stream is closed and the last entry is written. Once set,
                // every later Log and Initialize call returns without doing anything.
                _disposed = true;
            }
        }

        /// <summary>
        /// The Lazy singleton holds a static reference to the instance, so this finalizer only runs
        /// when the process or domain shuts down. The stream it closes may already have been
        /// finalized by then, and closing it then throws; that is ignored, so the process still
        /// exits cleanly.
        /// </summary>
        ~Logger()
        {
            // Finalizer as safety net - try to clean up if Dispose wasn't called
            try { Dispose(); } catch { }
        }

        #endregion
    }
#endregion
}
