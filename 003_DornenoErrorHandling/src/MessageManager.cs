namespace Dorneno.ErrorHandling
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Windows.Forms;

    using Dorneno.ErrorHandling.Properties;

    public class MessageManager
    {
        /// <summary>
        /// The Event Log name, for example "Application".
        /// </summary>
        private string eventlogname = string.Empty;

        /// <summary>
        /// The Event Log source, for example "Dorneno Appconfigration".
        /// </summary>
        private string eventSource = string.Empty;

        /// <summary>
        /// The optional message header which is shown in message boxes preceding the Messagetext.
        /// </summary>
        private string messageHeader = string.Empty;

        /// <summary>
        /// Are error's already written to the Windows Log (EventLog)?
        /// </summary>
        private bool eventLogError = false;

        /// <summary>
        /// Shows if showing messages has to be silenced. Used in ASP.NET applications where no messageboxes can be shown.
        /// </summary>
        private bool silent;

        /// <summary>
        /// Default MessageManager.
        /// </summary>
        public MessageManager()
        {
            this.eventlogname = "Application";
            this.eventSource = "Dorneno Application";
            this.messageHeader = this.eventSource;
        }

        /// <summary>
        /// MessageManager with specific Event Log name, for example "Application" and source name "Dorneno Inquire7", for example.
        /// </summary>
        /// <param name="eventlogname"></param>
        /// <param name="eventsource"></param>
        public MessageManager(string eventlogname, string eventsource)
        {
            this.eventlogname = eventlogname;
            this.eventSource = eventsource;
            this.messageHeader = this.eventSource;
        }

        /// <summary>
        /// MessageManager with specific Event Log name and source and a silence flag.
        /// </summary>
        public MessageManager(string eventlogname, string eventsource, bool silent) : this(eventlogname, eventsource)
        {
            this.silent = silent;
        }

        /// <summary>
        /// Silent is true if no messages are shown in messageboxes. Event Logging wil still occur, so check the Event Log if appropriate.
        /// </summary>
        public bool Silent
        {
            get { return silent; }
            set { silent = value; }
        }

        /// <summary>
        /// MessagHeader will precede each message text typed to distinguish which application generated the message.
        /// </summary>
        public string MessageHeader
        {
            get { return messageHeader; }
            set { messageHeader = value; }
        }

        /// <summary>
        /// Show information in a messagebox and optionally write it to the Eventlog with log level error.
        /// </summary>
        /// <param name="messageText">The text message shown in the message box and optionally written to the event log as an "Error" event.</param>
        public void ShowErrorMessage(string messageText, bool writeToLog)
        {
            this.showMessage(messageText, MessageBoxIcon.Error, writeToLog, EventLogEntryType.Error);
        }

        /// <summary>
        /// Show exception information in a messagebox and optionally write it to the Eventlog with log level error.
        /// </summary>
        /// <param name="exeption"> the exception which contents are shown and optionally logged.</param>
        /// <param name="writeToLog">Optionally log the error information with log level error.</param>
        public void ShowExeptionMessage(Exception exeption, bool writeToLog)
        {
            this.showExeptionInformation(exeption, writeToLog, true, false);
        }

        /// <summary>
        /// Show exception information in a messagebox and optionally write it to the Eventlog with log level error.
        /// </summary>
        /// <param name="exeption">The exception which contents are shown and optionally logged.</param>
        /// <param name="writeToLog">Optionally log the full error information with log level error.</param>
        /// <param name="full">Display the full exception message.</param>
        /// <param name="writeFullToLog">Write the full exception message to log</param>       
        public void ShowExeptionMessage(Exception exeption,
            bool writeToLog, bool full, bool writeFullToLog)
        {
            this.showExeptionInformation(exeption, writeToLog, full, writeFullToLog);
        }

        /// <summary>
        /// Show exception information in a messagebox and optionally write it to the Eventlog with log level error.
        /// </summary>
        /// <param name="exeption"> The exception which contents are shown and optionally logged.</param>
        /// <param name="writeToLog">Optionally log the error information with log level error.</param>
        public void ShowShortExeptionMessage(Exception exeption,
            bool writeToLog)
        {
            this.showExeptionInformation(exeption, writeToLog, false, false);
        }

        /// <summary>
        /// Show exception information in a messagebox and optionally write it to the Eventlog with log level error.
        /// </summary>
        /// <param name="exeption">The exception which contents are shown and optionally logged.</param>
        /// <param name="writeToLog">Optionally log the full error information with log level error.</param>
        /// <param name="writeFullToLog">Write the full exception message to log</param>
        public void ShowShortExeptionMessage(Exception exeption,
            bool writeToLog, bool writeFullToLog)
        {
            this.showExeptionInformation(exeption, writeToLog, false, writeFullToLog);
        }

        /// <summary>
        /// Show information in a messagebox and optionally write it to the Eventlog with log level information.
        /// </summary>
        /// <param name="messageText">The text message shown in the message box and optionally written to the event log as an "Information" event.</param>
        public void ShowInformationMessage(string messageText, bool writeToLog)
        {
            this.showMessage(messageText, MessageBoxIcon.Information, writeToLog,
                EventLogEntryType.Information);
        }

        /// <summary>
        /// Show information in a messagebox and optionally write it to the Eventlog with log level Warning.
        /// </summary>
        /// <param name="messageText">The text message shown in the message box and optionally written to the event log as "Warning" event.</param>
        public void ShowWarningMessage(string messageText, bool writeToLog)
        {
            this.showMessage(messageText, MessageBoxIcon.Warning, writeToLog,
                EventLogEntryType.Warning);
        }

        /// <summary>
        /// Show an error information in the Application Eventlog entry.
        /// </summary>
        /// <param name="messageText">The text message stored in the Application Eventlog as an "Error" event.</param>
        public void WriteErrorEvent(string messageText)
        {
            this.writeEvent(messageText, EventLogEntryType.Error);
        }

        /// <summary>
        /// Show an information in the Application Eventlog entry.
        /// </summary>
        /// <param name="messageText">The text message stored in the Application Eventlog as an "Information" event.</param>
        public void WriteInformationEvent(string messageText)
        {
            this.writeEvent(messageText, EventLogEntryType.Information);
        }

        /// <summary>
        /// Show an warning information in the Application Eventlog entry.
        /// </summary>
        /// <param name="messageText">The text message stored in the Application Eventlog as an "Warning" event.</param>
        public void WriteWarningEvent(string messageText)
        {
            this.writeEvent(messageText, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Show an Exception in the Application Eventlog entry.
        /// </summary>
        /// <param name="exception">The exception stored in the Application Eventlog as an "Error" event.</param>
        public void WriteExceptionEvent(Exception exception)
        {
            StringBuilder header = new StringBuilder(Resources.DefaultMessageLabel);
            header.Append(" ");
            header.AppendLine(exception.Message);
            this.addFullExeptionInfo(header, exception);
            this.WriteErrorEvent(header.ToString());
        }

        /// <summary>
        /// Show an Information in a MessageBox, optionally writing it to the Event log too
        /// </summary>
        /// <param name="messageText">The text message shown in the messagebox and stored in the Application Eventlog as an Event.</param>
        /// <param name="icon">The icon shown in the messagebox.</param>
        /// <param name="writeToLog">Set logging on or off.</param>
        /// <param name="eventType">Eventlog entry type.</param>
        private void showMessage(string messageText, MessageBoxIcon icon, bool writeToLog, EventLogEntryType eventType)
        {
            StringBuilder fullMessage = new StringBuilder();
            if (messageHeader != string.Empty)
            {
                fullMessage.AppendLine(messageHeader);
                fullMessage.AppendLine();
            }
            fullMessage.AppendLine(messageText);
            if (!silent)
            {
                MessageBox.Show(fullMessage.ToString(), eventSource, MessageBoxButtons.OK, icon);
            }
            if (writeToLog)
            {
                this.writeEvent(messageText, eventType);
            }
        }

        /// <summary>
        /// Show information of an Exception in a MessageBox
        /// </summary>
        /// <param name="exception">The exception which contents is shown in the messagebox and and optionally stored in the Application Eventlog as an "Error" event.</param>
        /// <param name="writeToLog">Set logging on or off.</param>
        /// <param name="full">If true show complete detailled information about the exception.</param>
        /// <param name="writeFullToLog">If false write message to eventlog and dont give reference to eventlog, else write full information about the exception to the eventlog</param>
        private void showExeptionInformation(Exception exception, bool writeToLog, bool full, bool writeFullToLog)
        {
            StringBuilder exceptionInfo = new StringBuilder(Resources.DefaultMessageLabel);
            exceptionInfo.Append(" ");
            exceptionInfo.AppendLine(exception.Message);
            // A short message that will also be written in full to the event log tells the user
            // where to find the details.
            if (!full & writeFullToLog)
            {
                exceptionInfo.AppendLine();
                exceptionInfo.AppendLine(string.Format(Resources.DefaultMoreInfoInLogLabel, this.eventlogname));
            }
            if (full)
            {
                this.addFullExeptionInfo(exceptionInfo, exception);
            }
            // showMessage shows no box in silent mode but still writes the event when writeToLog
            // is set; a silent call that writes the full text below skips it.
            if (!silent || !writeFullToLog)
            {
                // showMessage writes the event only when writeToLog is true, so with both flags
                // set the error can be logged twice.
                this.showMessage(exceptionInfo.ToString(), MessageBoxIcon.Error, writeToLog, EventLogEntryType.Error);
            }
            if (writeFullToLog)
            {
                if (!full)
                {
                    // Completes the text for the event log when the message box only showed the
                    // short form.
                    this.addFullExeptionInfo(exceptionInfo, exception);
                }
                this.WriteErrorEvent(exceptionInfo.ToString());
            }
        }

        /// <summary>
        /// Add complete information of an Exception to a StringBuilder
        /// </summary>
        /// <param name="exepetionInfo">String built with exception information.</param>
        /// <param name="exeption">Exeption to extract information from.</param>
        private void addFullExeptionInfo(StringBuilder exepetionInfo, Exception exeption)
        {
            exepetionInfo.AppendLine();
            exepetionInfo.Append(Resources.DefaultSourceLabel);
            exepetionInfo.Append(" ");
            exepetionInfo.AppendLine(exeption.Source);
            exepetionInfo.AppendLine();
            exepetionInfo.AppendLine(Resources.DefaultMoreInfoLabel);
            exepetionInfo.AppendLine(exeption.StackTrace);
        }

        /// <summary>
        /// Write an event into the event log
        /// </summary>
        /// <param name="eventText">The text to write to the log.</param>
        /// <param name="eventType">Information, Error, ...</param>
        private void writeEvent(string eventText, EventLogEntryType eventType)
        {
            try
            {
                // The event source must already be registered, or be registrable by the current
                // account. Otherwise WriteEntry fails.
                EventLog log = new EventLog(this.eventlogname);
                log.Source = this.eventSource;
                log.WriteEntry(eventText, eventType);
            }
            catch (Exception ex)
            {
                // A silent instance cannot show a dialog, so it throws a wrapped exception
                // instead. A non-silent instance shows only the first failure, since eventLogError
                // stops later boxes from appearing.
                if (silent)
                {
                    eventLogError = true;
                    throw new Exception(
                        string.Format(Resources.EventErrorMessage, Environment.NewLine, this.eventlogname,
                         ex.Message), ex);
                }
                if (!eventLogError)
                {
                    MessageBox.Show(
                        string.Format(Resources.EventErrorMessage, Environment.NewLine, this.eventlogname,
                                      ex.Message), eventSource, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    eventLogError = true;
                }
            }
        }
    }
}
