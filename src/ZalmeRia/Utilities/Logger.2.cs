using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace ZalmeRia.Utilities
{
    // Logger
    // ======================================================
    // Thread-safe logging for all executables
    // Each executable gets its own log file

    public sealed class Logger : IDisposable
    {
        // ========== SECURITY: File retention constants ==========
        private static readonly string LOG_PREFIX = "ZalmeRia";
        /// <summary>
        /// This value is the number of days back from now used as the deletion cutoff in
        /// CleanupOldLogFiles.
        /// </summary>
        private static readonly int MaxDays_Retention = 30;
        // ========== END SECURITY ==========

        // Static - Singleton instance
        private static readonly object _syncLock = new object();
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe initialization, so the private constructor runs
        /// only once even under concurrent first access.
        /// </summary>
        private static readonly Lazy<Logger> _instance =
            new Lazy<Logger>(() => new Logger());

        // Path - File paths
        private readonly string _logFolder;
        private volatile string _logFilePath;

        // State flags
        private volatile bool _isShuttingDown;
        private volatile bool _isDisposed;
        private FileStream _logFileStream;
        private StreamWriter _logWriter;

        // Public - Singleton Instance
        public static Logger Instance
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return _instance.Value;
            }
        }

        // Private constructor
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private Logger()
        {
            _logFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZalmeRia",
                "Logs");

            // The folder must be set before Initialize, because Initialize builds the file path
            // from it.
            Initialize();  // Call once in constructor
        }

        // Public Initialize method - can be called to regenerate the log file
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            // Monitor locks are reentrant. The Log calls made below on this same thread take
            // _syncLock again without deadlocking.
            lock (_syncLock)
            {
                if (_isDisposed) return;

                try
                {
                    // Ensure log directory exists
                    if (!Directory.Exists(_logFolder))
                    {
                        // CreateDirectory also creates any missing parent folders under the
                        // roaming application data folder.
                        Directory.CreateDirectory(_logFolder);
                    }

                    // Generate and store the log file path
                    string newLogPath = Path.Combine(_logFolder, GenerateLogFileName());

                    // Only change if different (prevents unnecessary file recreation), or if the
                    // file failed to open before and has no writer
                    if (_logFilePath != newLogPath || _logWriter == null)
                    {
                        CloseLogFile();
                        _logFilePath = newLogPath;
                        CreateLogFile();
                    }

                    // This line is written whether a new file was opened or the existing one was
                    // kept.
                    WriteToLogFile("Logger initialized", LogLevel.INFO);

                    if (!_isShuttingDown)
                    {
                        WriteDiagnosticInfo();
                    }
                }
                catch (Exception)
                {
                    // Gracefully handle initialization errors
                }
            }
        }

        // Create log file
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void CreateLogFile()
        {
            bool logFileExists = File.Exists(_logFilePath);
            // Append creates the file if it is missing and positions writes at its end.
            // FileShare.Read lets other processes read the log while it is open.
            _logFileStream = new FileStream(
                        _logFilePath, FileMode.Append,
                        FileAccess.Write, FileShare.Read);
            _logWriter = new StreamWriter(_logFileStream, Encoding.UTF8);

            // Old files are pruned only when today's file did not exist before this open. Cleanup
            // therefore runs at most once per new daily file, not on every Initialize call.
            if (!logFileExists) CleanupOldLogFiles();
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void CloseLogFile()
        {
            if (_logWriter != null)
            {
                _logWriter.Close();
            }
            if (_logWriter != null)
            {
                _logWriter.Dispose();
            }

            if (_logFileStream != null)
            {
                _logFileStream.Close();
            }
            if (_logFileStream != null)
            {
                _logFileStream.Dispose();
            }

            _logWriter = null;
            _logFileStream = null;
        }

        // Explicit method to start rotating into a new file
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void RegenLogFile()
        {
            // Simply call Initialize() which will rotate into the new file
            Initialize();
        }

        // Write diagnostic info to help admins
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void WriteDiagnosticInfo()
        {
            Log("========================================");
            WriteProcessInfo();
            WriteRegistryInfo();
            Log("========================================");
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void WriteRegistryInfo()
        {
            using (RegistryKey localMachine = Registry.LocalMachine)
            {
                // Check multiple registry locations
                string[] registryPaths = IntPtr.Size == 4
                    ? new[] { @"SOFTWARE\Wow6432Node\ActiveXperts\Software", @"SOFTWARE\ActiveXperts\Software" }
                    : new[] { @"SOFTWARE\ActiveXperts\Software", @"SOFTWARE\Wow6432Node\ActiveXperts\Software" };

                foreach (string regPath in registryPaths)
                {
                    Log("Registry Key: " + regPath);
                    // OpenSubKey returns null when the key does not exist. That path then logs
                    // only its name.
                    using (RegistryKey key = localMachine.OpenSubKey(regPath))
                    {
                        if (key != null)
                        {
                            // GetValue returns "" when the value name is absent, so a missing
                            // value logs an empty field instead of failing.
                            Log("ActiveXperts Path: " + key.GetValue("InstallLocation", "")?.ToString());
                            Log("Value 2: " + key.GetValue("Value2", "")?.ToString());
                            Log("Value 3: " + key.GetValue("Value3", "")?.ToString());
                            Log("Value 4: " + key.GetValue("Value4", "")?.ToString());
                            Log("Value 5: " + key.GetValue("Value5", "")?.ToString());
                        }
                    }
                }
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void WriteProcessInfo()
        {
            Log("Executable: " + Assembly.GetEntryAssembly()?.GetName()?.Name);
            Log("Process Name: " + Process.GetCurrentProcess()?.ProcessName);
            Log("Machine Name: " + Environment.MachineName);
            Log("User Name: " + Environment.UserDomainName + "\\" + Environment.UserName);
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                Log("Current Identity: " + identity.Name);
            }
            Log("Is Administrator: " + IsAdministrator().ToString());
            Log("Process Bitness: " + (IntPtr.Size == 4 ? "32-bit" : "64-bit"));
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void WriteProccessDiagInfo(string version, string key)
        {
            Log("Version: " + version);
            Log("Key: " + key);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        // Build the log file name
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private static string GenerateLogFileName()
        {
            DateTime now = DateTime.Now;
            // Month and day are zero-padded to two digits and followed by the year, with no
            // extension. Because the month comes first, names do not sort in date order across
            // years.
            return String.Format("{0}_{1:D2}_{2:D2}_{3}",
                LOG_PREFIX, now.Month, now.Day, now.Year);
        }

        // security - cleanup
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void CleanupOldLogFiles()
        {
            try
            {
                // The pattern requires the prefix followed by an underscore, so only files named
                // by GenerateLogFileName are candidates.
                string[] logFiles = Directory.GetFiles(_logFolder, LOG_PREFIX + "_*");
                DateTime cutoffDate = DateTime.Now.AddDays(-MaxDays_Retention);

                foreach (string filePath in logFiles)
                {
                    try
                    {
                        // Age is judged by file creation time, not by the date in the name.
                        // Anything created more than MaxDays_Retention (30) days before now is
                        // deleted.
                        DateTime fileCreation = File.GetCreationTime(filePath);

                        if (fileCreation < cutoffDate)
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch { /* Individual file access/delete errors suppressed */ }
                }
            }
            catch { /* Error accessing directory suppressed */ }
        }

        // Write a timestamped line to the current log file
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        private void WriteToLogFile(string messageText, LogLevel severity)
        {
            // Fast exit: if disposed, don't accept new messages
            if (_isDisposed)
                return;

            bool lockHeld = false;
            try
            {
                // lockHeld becomes true only once the lock is actually taken, so the finally block
                // exits only a lock that was acquired.
                Monitor.Enter(_syncLock, ref lockHeld);

                // Double-check disposed state after acquiring lock
                if (_isDisposed || _logWriter == null) return;

                try
                {
                    // Windows line breaks are written as the four characters \r\n so each entry
                    // stays on one line for line-based readers. A lone "\n" is not replaced.
                    string cleanText = messageText.Replace("\r\n", @"\r\n");
                    DateTime now = DateTime.Now;
                    // {2,-7} left-aligns the level in a 7-character column, so message text starts
                    // at the same column for every level.
                    string logEntry = String.Format("[{0} {1}] [{2,-7}] {3}",
                        now.ToShortDateString(),
                        now.ToLongTimeString(),
                        severity,
                        cleanText
                    );
                    _logWriter.WriteLine(logEntry);
                    // Every entry is flushed immediately, so lines written before a crash stay in
                    // the file.
                    _logWriter.Flush();
                }
                catch (Exception)
                {
                    // Suppress exceptions during operation
                }
            }
            finally
            {
                if (lockHeld) Monitor.Exit(_syncLock);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Log(string text)
        {
            WriteToLogFile(text, LogLevel.INFO);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Log(string text, LogLevel level)
        {
            WriteToLogFile(text, level);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // This unlocked check is a fast path. The flag is checked again under the lock because
            // another thread may dispose in between.
            if (_isDisposed) return;

            // WriteToLogFile reenters this lock. _isDisposed is set only after the final line, so
            // "END of log" is still written before the stream closes.
            lock (_syncLock)
            {
                if (_isDisposed) return;

                try
                {
                    WriteToLogFile("END of log", LogLevel.INFO);  // Log the end of the session
                }
                catch { /* Suppress final Log call errors */ }

                CloseLogFile();
                _isDisposed = true;
            }
        }
    }
}
