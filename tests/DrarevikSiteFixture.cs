using System;
using System.Configuration;
using Drarevik.Stubs;
using Xunit;

namespace Drarevik.Tests
{
    /// <summary>
    /// The Drarevik site stand-in, started in-process at the test's DrarevikBaseUri, one for all tests
    /// </summary>
    public class DrarevikSiteFixture : IDisposable
    {
        /// <summary>
        /// Listens at the same DrarevikBaseUri that DrarevikProxy reads, with the credentials the
        /// tests use.
        /// </summary>
        public DrarevikSite Site = new DrarevikSite(ConfigurationManager.AppSettings["DrarevikBaseUri"], "demo", "secret");

        public DrarevikSiteFixture()
        {
            Site.Start();
        }

        public void Dispose()
        {
            Site.Stop();
        }
    }

    /// <summary>
    /// Test classes in one collection share this fixture and do not run in parallel.
    /// </summary>
    [CollectionDefinition("Drarevik site")]
    public class DrarevikSiteCollection : ICollectionFixture<DrarevikSiteFixture>
    {
    }
}
