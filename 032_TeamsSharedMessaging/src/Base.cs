/*
 * Lazily builds a storage account from the connection string read from configuration at
 * construction, and keeps the latest error message. The account is parsed on first access to
 * StorageAccount and dropped on Dispose, so a later access parses it again.
 */
using System;
using System.Diagnostics;
using Microsoft.Azure.Storage;

namespace Teams.Shared.Messaging
{
    public abstract class Base : IDisposable
    {
        private readonly string _storageConnectionString;
        private CloudStorageAccount _storageAccount;

        public Base()
        {
            _storageConnectionString = Configuration.StorageConnectionString;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _storageAccount = null;
            }
        }

        public string LastError { get; protected set; }

        protected CloudStorageAccount StorageAccount
        {
            get
            {
                if (_storageAccount == null)
                {
                    // On failure the account stays null, so every later access retries the parse,
                    // logs again and returns null.
                    if (!CloudStorageAccount.TryParse(_storageConnectionString, out _storageAccount))
                    {
                        LogError("Failed to parse storage connection string");
                    }
                }

                return _storageAccount;
            }
        }

        protected void LogError(string msg)
        {
            // Both log methods overwrite LastError, so it holds only the most recent message.
            LastError = msg;
            Trace.WriteLine(msg);
        }

        protected void LogException(Exception ex, string msg)
        {
            LastError = msg;
            Trace.WriteLine(ex, msg);
        }
    }
}
