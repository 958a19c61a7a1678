namespace Dorneno.ErrorHandling
{
    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    using Dorneno.ErrorHandling.Properties;

    /// <summary>
    /// Custom trace listners that creates log files in the directory specified and creates a new file every day.
    /// </summary>
    public class DornenoTextWriterTraceListener : TextWriterTraceListener
    {
        /// <summary>
        /// Trace log file name
        /// </summary>
        private string fileName = string.Empty;

        /// <summary>
        /// Name of the process
        /// </summary>
        private string processName = string.Empty;

        /// <summary>
        /// Log file directory path.
        /// </summary>
        private string logPath = string.Empty;

        /// <summary>
        /// To maintain current date.
        /// To roll over the logfile based on day of initial log entry..
        /// To Upadte file when ever day is changed whatever foe the initial log entry.
        /// </summary>
        private DateTime currentDate;

        /// <summary>
        /// Message Manager
        /// </summary>
        private MessageManager messageManager =
            new MessageManager("Application", "Dorneno Trace Listener", true);


        /// <summary>
        /// Different log levels for trace messages
        /// </summary>
        private string logLevel = LogLevels.INFO;

        /// <summary>
        /// Log  file size
        /// </summary>
        private int logSize = 1;

        /// <summary>
        /// TraceListener default constructor.
        /// </summary>
        public DornenoTextWriterTraceListener()
        {
            // Builds the file name from the default process name and the common application data
            // folder, since no process name or path has been set yet.
            init();
        }

        /// <summary>
        /// TraceListener constructor.
        /// Uses ProcessName to create log file name.
        /// </summary>
        public DornenoTextWriterTraceListener(string processName)
        {
            this.processName = processName;
            init();
        }

        /// <summary>
        /// TraceListener constructor.
        /// Uses ProcessName and Path to create log file name.
        /// </summary>
        public DornenoTextWriterTraceListener(string processName, string path)
        {
            this.processName = processName;
            this.logPath = path;
            init();
        }

        /// <summary>
        /// TraceListener constructor
        /// </summary>
        public DornenoTextWriterTraceListener(string processName, string path, string level)
        {
            // Null arguments become empty strings (or the Info level) so that the later string
            // comparisons and Path.Combine calls never see null.
            processName = processName == null ? string.Empty : processName;
            path = path == null ? string.Empty : path;
            level = level == null ? LogLevels.INFO : level;
            InitializeSettings(processName, path, level);
            init();
        }

        public DornenoTextWriterTraceListener(NameValueCollection traceSettings)
        {
            // Keys missing from the settings fall back to defaults. TraceLevel is a number from 1
            // to 4, and any other number gives an empty level, which CheckLevel then rejects for
            // every category that is not empty.
            processName = traceSettings["TraceProcessName"] == null ? "DornenoProcess" : traceSettings["TraceProcessName"];
            logPath = traceSettings["TraceLogPath"] == null ? string.Empty : traceSettings["TraceLogPath"];
            logLevel = traceSettings["TraceLevel"] == null ? LogLevels.INFO : GetLogLevelString(Convert.ToInt32(traceSettings["TraceLevel"]));
            // TraceLogSize is counted in megabytes. A value of 1 or less turns splitting off,
            // because logText only checks the size when logSize is above 1.
            logSize = traceSettings["TraceLogSize"] == null ? 1 : Convert.ToInt32(traceSettings["TraceLogSize"]);
            init();
        }

        /// <summary>
        /// Maps the numeric TraceLevel setting onto the LogLevels strings. For example, 3 gives
        /// "Error", and 0 or 5 gives an empty string.
        /// </summary>
        private string GetLogLevelString(int level)
        {
            switch (level)
            {
                case 1:
                    {
                        return LogLevels.INFO;
                    }
                case 2:
                    {
                        return LogLevels.WARNING;
                    }
                case 3:
                    {
                        return LogLevels.ERROR;
                    }
                case 4:
                    {
                        return LogLevels.CRITICAL;
                    }
                default:
                    return string.Empty;

            }
        }


        /// <summary>
        /// Initialize Process name, process path and level
        /// </summary>
        /// <param name="processName">Process Name of the log</param>
        /// <param name="path">base path of the log file</param>
        /// <param name="level">Log Level</param>
        private void InitializeSettings(string processName, string path, string level)
        {
            this.processName = processName;
            this.logPath = path;
            this.logLevel = level;
        }

        /// <summary>
        /// Outputs the specified object
        /// </summary>
        /// <param name="o">An object</param>
        public override void Write(object o)
        {
            Write(o, string.Empty);
        }

        /// <summary>
        /// Outputs the specified object and message category
        /// </summary>
        /// <param name="o">An object</param>
        /// <param name="category">Log level</param>
        public override void Write(object o, string category)
        {
            string message = string.Empty;

            // Exceptions are expanded into message, source, stack trace and inner exceptions. Any
            // other object is logged through ToString, so a null object throws here.
            if (o is Exception)
            {
                Exception ex = (Exception)o;
                message = formatException(ex);
            }
            else
            {
                message = o.ToString();
            }

            Write(message, category);
        }

        /// <summary>
        /// Outputs the specified message
        /// </summary>
        /// <param name="message">Log message</param>
        public override void Write(string message)
        {
            Write(message, String.Empty);
        }

        /// <summary>
        /// This function has feature to log message to the log write in specified path
        /// Priority given log level,default level
        /// </summary>
        public override void Write(string message, string category)
        {
            this.logText(message, category);
        }

        /// <summary>
        /// Outputs the specified object followed by a line terminator
        /// </summary>
        /// <param name="o">An object</param>
        public override void WriteLine(object o)
        {
            // The WriteLine overloads forward to Write without adding a terminator, because
            // formatText already ends every entry with a line break.
            this.Write(o);
        }

        /// <summary>
        /// Outputs the specified object and message category followed by a line terminator
        /// </summary>
        /// <param name="o">An object</param>
        /// <param name="category">Log level</param>
        public override void WriteLine(object o, string category)
        {
            this.Write(o, category);
        }

        /// <summary>
        /// Outputs the specified message followed by a line terminator
        /// </summary>
        /// <param name="message">Log message</param>
        public override void WriteLine(string message)
        {
            this.Write(message);
        }

        /// <summary>
        /// Outputs the specified message followed by a line terminator
        /// </summary>
        /// <param name="message">Log message</param>
        /// <param name="category">Log level</param>
        public override void WriteLine(string message, string category)
        {
            this.Write(message, category);
        }



        /// <summary>
        /// Outputs the specified message followed by a line terminator
        /// </summary>
        /// <param name="o">A message or an Exception</param>
        /// <param name="level">The level of detail that should be logged</param>
        public void WriteLine(object o, int level)
        {
            // Only exceptions are logged here. Any other object, or a level outside 1 to 4, writes
            // nothing. Higher levels add more detail: 1 gives the file, 2 adds the method, 3 adds
            // the line number, and 4 adds the full exception text.
            if (o is Exception)
            {
                Exception ex = (Exception)o;
                StackTrace stack = new StackTrace(ex, true);
                switch (level)
                {
                    case 1:
                        {
                            Write("Error occured :" + Environment.NewLine + "Error Message :" + ex.Message + GetLevel1Error(stack));
                            break;
                        }
                    case 2:
                        {
                            Write("Error occured :" + Environment.NewLine + "Error Message :" + ex.Message + GetLevel2Error(stack));
                            break;
                        }
                    case 3:
                        {
                            Write("Error occured :" + Environment.NewLine + "Error Message :" + ex.Message + GetLevel3Error(stack));
                            break;
                        }
                    case 4:
                        {
                            Write("Error occured :" + Environment.NewLine + "Error Message :" + ex.Message + GetLevel4Error(ex));
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Output File name, Method Name,line number, Exception message and Exception Stack trace
        /// </summary>
        private string GetLevel4Error(Exception exception)
        {
            string error = GetLevel3Error(new StackTrace(exception, true));
            string text = formatException(exception);
            return Environment.NewLine + text + error;
        }

        /// <summary>
        /// Output File name, Method Name and line number
        /// </summary>
        private string GetLevel3Error(StackTrace stackTrace)
        {
            string error = GetLevel2Error(stackTrace);

            // Uses only the top frame of the exception's stack trace. The line number is 0 when no
            // symbols are available.
            string lineNo = stackTrace.GetFrame(0).GetFileLineNumber().ToString();
            return Environment.NewLine + "Line No :" + lineNo + error;
        }


        /// <summary>
        /// Output File name and Method Name
        /// </summary>
        private string GetLevel2Error(StackTrace stackTrace)
        {
            string error = GetLevel1Error(stackTrace);

            string function = stackTrace.GetFrame(0).GetMethod().ToString();

            return Environment.NewLine + "Function :" + function + error;
        }

        /// <summary>
        /// Output File name
        /// </summary>
        private string GetLevel1Error(StackTrace stackTrace)
        {
            string file = stackTrace.GetFrame(0).GetFileName();
            // Strips the directory so that only the source file name is logged. A null file name,
            // which happens without symbols, is logged as empty.
            if (file != null && file.Contains("\\"))
            {
                FileInfo fileInfo = new FileInfo(file);
                return Environment.NewLine + "File :" + fileInfo.Name;
            }
            else
                return Environment.NewLine + "File :" + file;
        }

        /// <summary>
        ///  Creates File System watcher events that occur when the last time a file or directory was written
        /// </summary>
        private void AddDirectoryEvent()
        {
            // Watching starts only when both static DynamicLoader fields have been set before this
            // listener is constructed. Otherwise configuration changes are never picked up.
            string path = DynamicLoader.ConfigFilePath;
            string ext = DynamicLoader.Extension;

            if (path.Length != 0 && ext.Length != 0)
            {
                FileSystemWatcher watch = new FileSystemWatcher(path, ext);
                watch.Path = path;
                watch.NotifyFilter = NotifyFilters.LastWrite;
                watch.Changed += watch_Changed;
                watch.EnableRaisingEvents = true;
            }

        }
        private void watch_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {

                // Runs on a watcher thread. RefreshSection makes AppSettings reread the file
                // instead of returning cached values. As in the NameValueCollection constructor,
                // TraceLevel is mapped from a number, but TraceLogSize is not reread.
                ConfigurationManager.RefreshSection("appSettings");
                NameValueCollection appSettings = ConfigurationManager.AppSettings;
                processName = appSettings["TraceProcessName"] == null ? "DornenoProcess" : appSettings["TraceProcessName"];
                logPath = appSettings["TraceLogPath"] == null ? string.Empty : appSettings["TraceLogPath"];
                logLevel = appSettings["TraceLevel"] == null ? LogLevels.INFO : GetLogLevelString(Convert.ToInt32(appSettings["TraceLevel"]));
                fileName = createFileName();
            }
            catch { }
        }

        /// <summary>
        /// Init trace file during start up
        /// </summary>
        private void init()
        {
            // When nothing has been logged yet or the day has changed, it builds the file name and
            // records the date before writing the start event.
            if (fileName.Length == 0 || currentDate != DateTime.Today)
            {
                fileName = createFileName();

                currentDate = DateTime.Today;
                try
                {
                    this.messageManager.WriteInformationEvent(
                        string.Format(Resources.StartTraceMessage, this.processName, this.logPath));
                    AddDirectoryEvent();
                }
                catch (SystemException ex)
                {
                    try
                    {
                        Writer = new StreamWriter(fileName, true);
                        base.Write(formatText(ex.Message + "Empty event viewer."));
                        Flush();
                    }
                    finally
                    { Writer.Close(); }
                }
            }
        }

        private void CheckLogSizeAndSplit()
        {
            if (File.Exists(fileName))
            {
                FileInfo fileInfo = new FileInfo(fileName);
                // The size limit is logSize megabytes. For example, with logSize 5 a file is split
                // once it grows past 5,242,880 bytes.
                if (fileInfo.Length > (1048576 * logSize))
                {
                    // The old file is renamed with the time of day as a prefix, for example
                    // "03_15_42_Dorneno-App-20240101.log". The 12-hour format means two splits
                    // twelve hours apart get the same name, and File.Copy then throws because the
                    // target exists.
                    string newFileName = GetSubFileName(fileInfo) + "_" + fileInfo.Name;
                    File.Copy(fileInfo.FullName, Path.Combine(fileInfo.DirectoryName, newFileName));
                    File.Delete(fileInfo.FullName);
                    fileName = createFileName();

                    currentDate = DateTime.Today;
                }
            }
        }

        private string GetSubFileName(FileInfo fileInfo)
        {
            return DateTime.Now.ToString("hh:mm:ss").Replace(":", "_");
        }

        /// <summary>
        /// This function has feature to log message to the log write in specified path
        /// Priority given log level,default level
        /// </summary>
        private void logText(string message, string category)
        {
            if (CheckLevel(category))
            {
                // The size check is done before the date check, so a split always works on the
                // file named for the date the file name was last built on.
                if (logSize > 1)
                {
                    CheckLogSizeAndSplit();
                }
                CheckAndUpdateFileName();

                message = addTimeAndCategory(message, category);

                try
                {
                    // Opens the file in append mode for every entry and closes it in finally, so
                    // no handle is held between writes and the daily file can change at any time.
                    // Write failures go to the event log instead of reaching the caller.
                    Writer = new StreamWriter(fileName, true);
                    base.Write(formatText(message));
                    Flush();
                }
                catch (Exception ex)
                {
                    messageManager.WriteExceptionEvent(ex);
                }
                finally { if (Writer != null) Writer.Close(); }
            }
        }

        private void CheckAndUpdateFileName()
        {
            string date = DateTime.Today.ToString("yyyyMMdd");
            // Switches to a new daily file as soon as today's yyyyMMdd date is not part of the
            // current path.
            if (!fileName.Contains(date))
            {
                fileName = createFileName();
            }
        }
        private bool CheckLevel(string category)
        {
            // An empty category is always logged. Otherwise the configured level sets which
            // categories pass. Info lets only Info through, Warning adds Warning, Error adds
            // Error, and Critical lets all four through. Comparisons are case-sensitive.
            if (category.Length == 0)
            {
                return true;
            }
            switch (logLevel)
            {
                case LogLevels.INFO:
                    return (string.Compare(category, LogLevels.INFO) == 0) ? true : false;
                case LogLevels.WARNING:
                    return (string.Compare(category, LogLevels.INFO) == 0) ||
                        (string.Compare(category, LogLevels.WARNING) == 0) ?
                        true : false;
                case LogLevels.ERROR:
                    return (string.Compare(category, LogLevels.ERROR) == 0) ||
                        (string.Compare(category, LogLevels.INFO) == 0) ||
                        (string.Compare(category, LogLevels.WARNING) == 0) ?
                        true : false;
                case LogLevels.CRITICAL:
                    return (string.Compare(category, LogLevels.ERROR) == 0) ||
                        (string.Compare(category, LogLevels.INFO) == 0) ||
                        (string.Compare(category, LogLevels.WARNING) == 0) ||
                        (string.Compare(category, LogLevels.CRITICAL) == 0) ?
                        true : false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// New lines in the text are indented
        /// </summary>
        /// <param name="text">string to format</param>
        /// <returns>Formatted string for logs</returns>
        private string formatText(string text)
        {
            // Indents continuation lines so that multi-line messages stay under their timestamp,
            // and ends the entry with CRLF.
            return text.Replace("\r\n", "\r\n\t\t") + "\r\n";
        }

        /// <summary>
        /// Additional information from Stack Trace
        /// </summary>
        /// <returns>Formatted string from Stack Trace</returns>
        private string addSourceDetail()
        {
            // Skipping 5 frames drops the listener's own call chain, so the trace starts nearer
            // the caller that logged.
            return new StackTrace(5).ToString();

        }

        /// <summary>
        /// Formatting in standard way to make a detailed information about the exception occurred
        /// </summary>
        /// <param name="exception"> exception</param>
        /// <returns>A formatted string with Source and Inner Exception details</returns>
        private string formatException(Exception exception)
        {
            StringBuilder text = new StringBuilder();
            text.Append(Resources.DefaultMessageLabel);
            text.Append(" ");
            text.AppendLine(exception.Message);
            text.AppendLine();
            text.Append(Resources.DefaultSourceLabel);
            text.Append(" ");
            text.Append(exception.Source);
            text.Append(", ");
            text.Append(addSourceDetail());
            text.AppendLine();
            text.AppendLine(Resources.DefaultMoreInfoLabel);
            text.AppendLine(exception.StackTrace);
            // Inner exceptions are formatted recursively, one after another, to any depth.
            if (exception.InnerException != null)
            {
                text.Append(Resources.DefaultInnerMessageLabel);
                text.Append(formatException(exception.InnerException));
            }
            return text.ToString();
        }

        /// <summary>
        /// Prefixes the text with the current time and the category
        /// </summary>
        private string addTimeAndCategory(string text, string category)
        {
            StringBuilder message = new StringBuilder(DateTime.Now.ToString("HH:mm:ss.fff"));
            message.Append("\t");
            message.Append(category);
            message.Append("\t");
            message.Append(text);
            return message.ToString();
        }


        /// <summary>
        /// Create File name for logging
        /// </summary>
        /// <returns>File name based on Process name with current date</returns>
        private string createFileName()
        {
            //Validate log name first.
            validateLogName(processName, logPath);
            StringBuilder retvalue = new StringBuilder("Dorneno-");
            retvalue.Append(processName);
            retvalue.Append("-");
            // This date format must match the one in CheckAndUpdateFileName, or every write would
            // build a new file name.
            retvalue.Append(DateTime.Today.ToString("yyyyMMdd")); //Hard coded. Application resource not available.
            retvalue.Append(".log");
            return Path.Combine(logPath, retvalue.ToString());
        }

        /// <summary>
        /// Checking the validity of  processName, path and creates a new directory in the given path if it doesnot exists
        /// </summary>
        /// <param name="processName"> processName unqiue name that identifies the process</param>
        /// <param name="path"> Path of the log files</param>
        private void validateLogName(string processName, string path)
        {
            // Falls back to "DornenoProcess" when the name is empty. Writing to the field also
            // changes the name used by later calls.
            if (string.Empty == processName)
            {
                processName = "DornenoProcess";
            }
            this.processName = processName;

            //Check if the Path is empty or the path is not valid, we assign the..
            //..CommonApplicationData folder
            if (path == string.Empty)
            {
                path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorneno");
            }
            // A path whose parent directory does not exist falls back to the default folder. A
            // path with no parent, such as a drive root, makes GetParent return null and throws
            // here.
            if (!Directory.GetParent(path).Exists)
            {
                //If the path that is passed is not valid, then even use the same default.
                path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorneno");
            }

            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    // If the directory cannot be created, the error is only reported to the event
                    // log, and the path is still used, so later writes to the file fail.
                    this.messageManager.WriteErrorEvent(
                        string.Format(Resources.CreateDirectoryError, path, ex.Message));
                }
            }

            logPath = path;
        }

        /// <summary>
        /// Log Size
        /// </summary>
        public int LogSize
        {
            get { return logSize; }
            set { logSize = value; }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
        }

    }
}
