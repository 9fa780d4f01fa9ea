using Stubs.Servers;
using Xunit;

// The tests share certificate stores, Mono's key store and one signing key: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The server stand-ins on 127.0.0.1, started once for all tests; App.config points the
    /// library's timestamp settings at TsaUrl.
    /// </summary>
    public static class StandIns
    {
        public const string TsaUrl = "http://127.0.0.1:18318/";
        public const string TelretiaUrl = "http://127.0.0.1:18319/";

        static StandIns()
        {
            new TimestampAuthority(18318).Start();
            new TelretiaServer(18319).Start();
        }

        /// <summary>Makes sure both stand-ins run.</summary>
        public static void Start() { }
    }
}
