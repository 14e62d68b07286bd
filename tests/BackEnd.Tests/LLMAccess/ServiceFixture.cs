using System;
using System.Linq;
using Xunit;

namespace BackEnd.Tests.LLMAccess
{
    /// <summary>
    /// One service stand-in per test run, on a free loopback port, reached through LLMACCESS_SERVICE_URL.
    /// </summary>
    public sealed class ServiceFixture
    {
        static readonly Lazy<string> sUrl = new Lazy<string>(() =>
        {
            string url = ServiceStandIn.StandInServer.Start("http://127.0.0.1:0").Urls.First();
            Environment.SetEnvironmentVariable("LLMACCESS_SERVICE_URL", url);
            return url;
        });

        public string Url => sUrl.Value;

        public ServiceFixture()
        {
            _ = sUrl.Value;
        }
    }

    [CollectionDefinition("ServiceStandIn")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
