/*
 * Writes the connection string (the argument, or development storage) into appSettings of the
 * program's own .config file, saves it and refreshes the cached section. A Base subclass is then
 * created, and it reports the account it resolved or its LastError.
 */
using System;
using System.Configuration;
using Teams.Shared.Messaging;

namespace Examples
{
    // mono Examples.exe StorageAccount [connection string]: a subclass of Base as a caller writes it.
    public static class StorageAccount
    {
        /// <summary>
        /// Exposes the inherited StorageAccount and LastError through one string.
        /// </summary>
        private class QueueMessaging : Base
        {
            public string Describe()
            {
                // A null account is reported with LastError, which explains why no account was
                // made.
                var account = StorageAccount;
                return account == null
                    ? "no account, LastError: " + LastError
                    : "account " + account.Credentials.AccountName + ", queue endpoint " + account.QueueEndpoint;
            }
        }

        public static void Run(string[] args)
        {
            // Configuration reads appSettings "StorageConnectionString" of the program's .config file.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key is removed first so that only the new value is left under it.
            config.AppSettings.Settings.Remove("StorageConnectionString");
            config.AppSettings.Settings.Add("StorageConnectionString", args.Length > 0 ? args[0] : "UseDevelopmentStorage=true");
            config.Save();
            // Without the refresh, ConfigurationManager.AppSettings would keep serving the section
            // cached before the save.
            ConfigurationManager.RefreshSection("appSettings");
            // The using block disposes the messaging object after the one call.
            using (var messaging = new QueueMessaging())
            {
                Console.WriteLine(ConfigurationManager.AppSettings["StorageConnectionString"] + " -> " + messaging.Describe());
            }
        }
    }
}
