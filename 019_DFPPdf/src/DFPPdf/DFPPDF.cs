/*
 * Console program that takes positional folder arguments, sets up file tracing, then runs a
 * file-to-PDF printer until it stops. The constructor installs the trace listener before any other
 * arguments are read, so later failures reach the log file. ExecuteConversion validates the
 * arguments into fields first. Only then does it touch DornenoPrinter, which builds the printer
 * from those fields on first access. Printer events come back through one handler that writes each
 * message to both the trace and the console, and deletes files reported as empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using DFPPDF;
using Dorneno.DornenoDoc;

namespace DFPPdf
{
    internal class DFPPdf
    {
        private static void Main(string[] args)
        {
            DoConversion conversion = new DoConversion(args);
            conversion.ExecuteConversion();
        }
    }

    internal class DoConversion
    {
        public DoConversion(string[] args)
        {
            this.m_args = args;
            // Runs before the arguments are validated, so messages about bad arguments already go
            // to the log file.
            AddTraceListener();
        }

        /// <summary>
        /// Retrieve command line parameters, check these and execute conversion
        /// </summary>
        public void ExecuteConversion()
        {
            try
            {
                // Must come before any use of DornenoPrinter, because that property's first access
                // copies the folder fields into the new printer; on false no printer is created.
                if (!GetCommandLineParameters())
                {
                    Trace.WriteLine("Conversion not started, commandline parameters incorrect");
                    return;
                }

                Trace.WriteLine("Creat printing job...");
                DornenoPrinter.CreatPrintingJob();

                Trace.WriteLine("Start printing job...");
                DornenoPrinter.StartPrinting();

                // Polls every 2.5 seconds; the method, and with it Main, returns only once the
                // printer reports it is no longer running.
                while (DornenoPrinter.IsRunning())
                {
                    System.Threading.Thread.Sleep(2500);
                }
            }
            catch (Exception e)
            {
                // Errors caught here go only to the console, not to the trace log.
                Console.WriteLine(e.Message);
            }
        }

        #region Commandline parameters and tracelistener

        private void AddTraceListener()
        {
            try
            {
                // parameter[5] ; logfile path
                if (m_args != null && m_args.Length >= 6)
                {
                    // Argument 5 is the log folder; with fewer than six arguments the empty
                    // default stays and the fallback below applies.
                    this.m_sLogfilePath = m_args[5];
                }

                if (this.m_sLogfilePath == null || this.m_sLogfilePath.Length == 0)
                {
                    // Falls back to a LogFiles folder beside the executable, e.g. a program in
                    // C:\App\bin logs to C:\App\bin\LogFiles.
                    this.m_sLogfilePath = AssemblePath(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "LogFiles");
                }

                if (this.m_sLogfilePath != null && this.m_sLogfilePath.Length > 0)
                {
                    // Lines traced before this Add reach only the listeners that were already
                    // registered.
                    this.m_dtl = new DornenoTraceListener("DFPPDF", this.m_sLogfilePath);
                    Trace.Listeners.Add(this.m_dtl);
                    Trace.WriteLine("Tracing started...");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Joins a folder and a name with one separator, removing at most one trailing and one
        /// leading slash: "C:\Logs\ " and "/x" become "C:\Logs\x" after TrimEnd drops the space.
        /// </summary>
        private string AssemblePath(string sPath, string sFile)
        {
            sPath = sPath.TrimEnd();
            if (sPath.EndsWith("\\") || sPath.EndsWith("/") || sPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sPath = sPath.Substring(0, sPath.Length - 1);

            if (sFile.StartsWith("\\") || sFile.StartsWith("/") || sFile.StartsWith (Path.DirectorySeparatorChar.ToString()))
                sFile = sFile.Substring(1);

            return sPath + Path.DirectorySeparatorChar.ToString() + sFile;
        }

        private bool GetCommandLineParameters()
        {
            try
            {
                // Position decides meaning; indexes 5 and above are ignored here, and missing
                // arguments leave their fields empty.
                for (int i = 0; i < m_args.Length; i++)
                {
                    switch (i)
                    {
                        // Parameter 0 : source folder
                        case 0:
                            this.m_sSourceFolder = m_args[i];
                            break;

                        // Parameter 1 : target folder
                        case 1:
                            this.m_sTargetFolder = m_args[i];
                            break;

                        // Parameter 2 : TEMP folder
                        case 2:
                            this.m_sTempFolder = m_args[i];
                            break;

                        // Parameter 3 : extension separator
                        case 3:
                            this.m_sExtensionSeparator = m_args[i];
                            break;

                        // Parameter 4 ; notify path
                        case 4:
                            this.m_sNotifyPath = m_args[i];
                            break;
                    }
                }

                // Source and target are required; temp folder and separator get defaults instead.
                if (this.m_sSourceFolder == null || this.m_sSourceFolder.Length == 0)
                {
                    Trace.WriteLine("Source folder is empty...");
                    return false;
                }

                if (this.m_sTargetFolder == null || this.m_sTargetFolder.Length == 0)
                {
                    Trace.WriteLine("Target folder is empty...");
                    return false;
                }

                if (this.m_sTempFolder == null || this.m_sTempFolder.Length == 0)
                {
                    // An empty temp argument falls back to the system temp folder.
                    this.m_sTempFolder = Path.GetTempPath();
                }

                if (this.m_sExtensionSeparator == null || this.m_sExtensionSeparator.Length == 0)
                {
                    // Without argument 3 the printer is told the separator is ".".
                    this.m_sExtensionSeparator = ".";
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return false;
        }

        #endregion commandline parameters and tracelistener

        #region PDF print event and print event handling

        private DornenoFilePrinter DornenoPrinter
        {
            get
            {
                // Lazy creation: the field values at first access are used, so changes made to
                // them afterwards never reach the printer.
                if (m_DornenoPrinter == null)
                {
                    this.m_DornenoPrinter = new DornenoFilePrinter(this.m_sSourceFolder, this.m_sTargetFolder, this.m_sTempFolder);

                    try
                    {
                        // If the default printer type cannot be read, the error is traced and the
                        // printer is still used with its own setting.
                        this.m_DornenoPrinter.Printer = DornenoFilePrinter.GetDefaultPrinterType();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e);
                    }

                    this.m_DornenoPrinter.OriginalExtensionSeparator = this.m_sExtensionSeparator;
                    // Subscribed only in the creation branch, so the handler is attached once.
                    this.m_DornenoPrinter.OnPrinterEvent += new DFPPDFHandler(OnOffice12SaveAsPDF_OnPrintEvent);
                }

                return m_DornenoPrinter;
            }
        }

        private void OnOffice12SaveAsPDF_OnPrintEvent(PDFEventType eType, PrintEventArgs eArgs)
        {
            string sMsg = String.Empty;

            switch (eType)
            {
                case PDFEventType.ConversionCompleted:
                    sMsg = "File [" + eArgs.Filename + "] is converted into PDF.";
                    break;

                case PDFEventType.ConversionError:
                    sMsg = "File [" + eArgs.Filename + "] is not converted into PDF.";
                    break;

                case PDFEventType.EmptyFileDeleted:
                    sMsg = "Empty file detected [" + eArgs.Filename + "] Deleting...";
                    try
                    {
                        // The file is located from the event's CurrentDirectory and Filename; a
                        // failed delete is traced, and the "Deleting" message is still written.
                        System.IO.File.Delete(Path.Combine(eArgs.CurrentDirectory, eArgs.Filename));
                    }
                    catch (Exception e)
                    {
                        Trace.Write(e);
                    }
                    break;

                default:
                    // Any other event type is reported by its enum name plus the file name.
                    sMsg = eType.ToString() + " [" + eArgs.Filename + "]";
                    break;
            }

            Trace.WriteLine(sMsg);
            // Every event message goes to both the trace log and the console.
            Console.WriteLine(sMsg);
        }

        /// <summary>
        /// Null until DornenoPrinter is first read.
        /// </summary>
        private DornenoFilePrinter m_DornenoPrinter;

        /// <summary>
        /// Commandline parameters and Tracelistener
        /// </summary>
        private string m_sSourceFolder = String.Empty;
        private string m_sTargetFolder = String.Empty;
        private string m_sTempFolder = String.Empty;
        private string m_sExtensionSeparator = String.Empty;

        private string m_sLogfilePath = String.Empty;
        private string[] m_args;
        private Dorneno.DornenoDoc.DornenoTraceListener m_dtl;

        private string m_sNotifyPath = String.Empty;

        #endregion print event and print event handling
    }
}
