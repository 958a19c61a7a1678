using System;
using System.Threading;
using BAG.Client;
using Xunit;

namespace Backend.Tests.BAGClient
{
    // The BAG API stand-in runs on 127.0.0.1:5035 (.ci/services/bagapi.sh).
    public class ClientTests
    {
        private const string BagApi = "http://127.0.0.1:5035";

        [Fact] // J35
        public void LookupBehindTheTokenThroughMockAndCache()
        {
            using (var client = new Client { BaseUrl = BagApi })
            {
                // The mock is set on the Client class, not on this instance, and each later call
                // replaces it.
                Client.SetMockResponse(new PostcodeResult { Street = "Dam", City = "Amsterdam" });
                Assert.Equal("Dam", client.PostcodeAsync("1012 JS", 1).Result.Street);

                // A mocked 404 gives null and caches it: the second lookup is served by ClientCache,
                // so it never reaches Token.Generate.
                Client.SetMockResponse<PostcodeResult>(null, 404);
                Assert.Null(client.PostcodeAsync("9999 ZZ", 3).Result);
                // The cache is keyed by postcode and house number, here "9999 ZZ" and 3.
                Assert.True(ClientCache.Get(out PostcodeResult cached, "9999 ZZ", 3));
                Assert.Null(client.PostcodeAsync("9999 ZZ", 3).Result);
            }
        }

        [Fact]
        public void GeneratedClientThrowsApiExceptionWithStatusOnNon2xx()
        {
            using (var http = new System.Net.Http.HttpClient())
            {
                var raw = new _Client(http);
                raw.BaseUrl = BagApi;
                // The stand-in checks the token with Token.IsValid, which no token passes with the placeholder key.
                var e = Assert.Throws<AggregateException>(() => raw.GetPandByIdAsync("some-token", 363100000000001, CancellationToken.None).Wait());
                // Wait wraps the task's exception in AggregateException, so the ApiException is
                // its inner exception.
                Assert.Equal(401, Assert.IsType<ApiException>(e.InnerException).StatusCode);
            }
        }

        [Fact]
        public void RealCallStopsAtTheTokenPlaceholder()
        {
            using (var client = new Client { BaseUrl = BagApi })
            {
                var e = Assert.Throws<AggregateException>(() => client.GetAdresseerbaarObjectByIdAsync(42).Wait());
                Assert.IsType<FormatException>(e.InnerException);
            }
        }

        [Fact]
        public void Mocked404IsNullButOtherStatusesAndFindReachTheCaller()
        {
            // No BaseUrl is set: every call in this test is answered by the mock alone.
            using (var client = new Client())
            {
                Client.SetMockResponse<Pand>(null, 404);
                Assert.Null(client.GetPandByIdAsync(7).Result);

                Client.SetMockResponse<Pand>(null, 503);
                // Only 404 turns into null; 503 reaches the caller as an ApiException carrying the
                // status.
                var e = Assert.Throws<AggregateException>(() => client.GetPandByIdAsync(7).Wait());
                Assert.Equal(503, ((ApiException)e.InnerException).StatusCode);

                // FindBAGObjectsAsync has no 404 handling.
                Client.SetMockResponse<AdresseerbaarObjectResponse>(null, 404);
                e = Assert.Throws<AggregateException>(() => client.FindBAGObjectsAsync(new BAGObjectQuery()).Wait());
                Assert.Equal(404, ((ApiException)e.InnerException).StatusCode);
            }
        }
    }
}
