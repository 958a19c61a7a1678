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
            // read the test host's .config again: on Mono the SAML tests' mapped and web configuration reads leave
            // appSettings without it
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
            using (var messaging = new Messaging())
            {
                Assert.Equal("devstoreaccount1", messaging.Account.Credentials.AccountName);
                Assert.Null(messaging.LastError);
            }
        }
    }
}
