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
            using (var messaging = new Messaging())
            {
                Assert.Equal("devstoreaccount1", messaging.Account.Credentials.AccountName);
                Assert.Null(messaging.LastError);
            }
        }
    }
}
