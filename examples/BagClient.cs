using System;
using System.Threading;
using BAG.Client;

namespace Examples
{
    // J35: a caller of 030 looks addresses up through BAG.Client.Client against the BAG API
    // stand-in (.ci/services/bagapi.sh). Every real call first makes a token with 001's
    // Token.Generate, which fails on the hidden-key placeholder before any request; the example
    // shows that, and the mock hook with the cache behind it.
    // Args: [baseUrl=http://127.0.0.1:5035]
    public static class BagClient
    {
        public static void Run(string[] args)
        {
            string baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5035";
            using (var client = new Client { BaseUrl = baseUrl })
            {
                Try("PostcodeAsync(1012 JS, 1)", () => Show(client.PostcodeAsync("1012 JS", 1).Result));

                // The mock hook answers the next call on any Client, before the cache and the service.
                Client.SetMockResponse(new PostcodeResult { Street = "Dam", City = "Amsterdam" });
                Try("mocked PostcodeAsync(1012 JS, 1)", () => Show(client.PostcodeAsync("1012 JS", 1).Result));

                // A 404 gives null and caches that null: the second lookup comes from ClientCache,
                // so it needs no token and no service.
                Client.SetMockResponse<PostcodeResult>(null, 404, "Not Found");
                Try("mocked 404 PostcodeAsync(9999 ZZ, 7)", () => Show(client.PostcodeAsync("9999 ZZ", 7).Result));
                Console.WriteLine($"ClientCache holds (9999 ZZ, 7): {ClientCache.Get(out PostcodeResult _, "9999 ZZ", 7)}");
                Try("again PostcodeAsync(9999 ZZ, 7), no mock", () => Show(client.PostcodeAsync("9999 ZZ", 7).Result));

                // Other error statuses reach the caller.
                Client.SetMockResponse<Pand>(null, 503, "Service Unavailable");
                Try("mocked 503 GetPandByIdAsync(363100000000001)", () => Console.WriteLine(client.GetPandByIdAsync(363100000000001).Result));
            }
        }

        private static void Show(PostcodeResult r) =>
            Console.WriteLine(r == null ? "  -> null" : $"  -> {r.Street}, {r.City}");

        private static void Try(string what, Action call)
        {
            Console.WriteLine(what);
            try { call(); }
            catch (AggregateException e) { Report(e.InnerException); }
            catch (Exception e) { Report(e); }
        }

        private static void Report(Exception e)
        {
            if (e is ApiException api)
                Console.WriteLine($"  -> ApiException, StatusCode {api.StatusCode}: {api.Message.Split('\n')[0]}");
            else
                Console.WriteLine($"  -> {e.GetType().Name}: {e.Message}");
        }
    }
}
