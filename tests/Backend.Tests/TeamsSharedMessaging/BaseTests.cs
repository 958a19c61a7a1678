using System;
using Teams.Shared.Messaging;
using Xunit;

namespace Backend.Tests.TeamsSharedMessaging
{
    public class BaseTests
    {
        private class Messaging : Base
        {
            public Microsoft.Azure.Storage.CloudStorageAccount Account => StorageAccount;
        }

        [Fact] // J37
        public void StorageAccountIsParsedFromTheConfiguredConnectionString()
        {
            // An AppDomain of its own on the test assembly's .config: on Mono, once another test has touched
            // System.Web, ConfigurationManager reads through the web configuration and no longer sees that file.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = typeof(BaseTests).Assembly.Location + ".config" };
            AppDomain domain = AppDomain.CreateDomain("J37", null, setup);
            try
            {
                domain.DoCallBack(ReadAccount);
                Assert.Equal("devstoreaccount1", domain.GetData("account"));
                Assert.Null(domain.GetData("lastError"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void ReadAccount()
        {
            using (var messaging = new Messaging())
            {
                AppDomain.CurrentDomain.SetData("account", messaging.Account?.Credentials.AccountName);
                AppDomain.CurrentDomain.SetData("lastError", messaging.LastError);
            }
        }
    }
}
