using System.Configuration;

namespace Teams.Shared.Messaging
{
    /// <summary>
    /// Settings of the messaging classes, from the appSettings of the program's .config file.
    /// </summary>
    public static class Configuration
    {
        public static string StorageConnectionString
        {
            get { return ConfigurationManager.AppSettings["StorageConnectionString"]; }
        }
    }
}
