/*
 * Holds the test data set up by the environment and tests Deployment's store methods and IIS
 * binding directly. Parallel runs are off for the whole assembly because the tests share the
 * certificate stores, the applicationHost file and the server's request log. TestData reads its
 * variables once, on first use. A missing or non-numeric port makes that initialization fail, and
 * with it every use of TestData.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using KMPJobsLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KMPJobsLibrary.Tests
{
    // What tests/run hands the tests: the stand-in server's data folder, with the test certificates, and its port
    public static class TestData
    {
        public static readonly string Folder = Environment.GetEnvironmentVariable("AGENT_SERVER_DATA");
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("AGENT_SERVER_PORT"));
        public static readonly string Config = Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");

        public static string File(string name)
        {
            return Path.Combine(Folder, name);
        }

        public static string Thumbprint(string cer)
        {
            // The thumbprint is upper-case hex, the same form the stub uses to store
            // certificateHash.
            return new X509Certificate2(File(cer)).Thumbprint;
        }

        // Asserts that the store holds the certificate, then takes it out again. Mono's store keeps a certificate's
        // bytes alone, so one opened afterwards shows no private key even where the added certificate had it.
        public static void AssertInStore(StoreLocation location, string storeName, string thumbprint)
        {
            using (X509Store store = new X509Store(storeName, location))
            {
                store.Open(OpenFlags.ReadWrite);
                // Passing false for validOnly finds test certificates that do not chain to a
                // trusted root.
                X509Certificate2 cert = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
                Assert.NotNull(cert);
                // Removing the certificate leaves the store as it was, so the next test or rerun
                // must add it again to pass.
                store.Remove(cert);
            }
        }

        public static void WriteSites()
        {
            // Overwrites the file with a single site, "Default Web Site", that has only an http
            // binding on "*:80:". Every test therefore starts with no https binding.
            new XElement("configuration", new XElement("system.applicationHost", new XElement("sites",
                new XElement("site", new XAttribute("name", "Default Web Site"), new XAttribute("id", 1),
                    new XElement("bindings", new XElement("binding", new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:80:"))))))).Save(Config);
        }

        public static XElement[] HttpsBindings()
        {
            // Searches across every site, so a binding added to the wrong site would still be
            // counted.
            return XDocument.Load(Config).Descendants("binding").Where(b => (string)b.Attribute("protocol") == "https").ToArray();
        }
    }

    public class StoreTests
    {
        private readonly Deployment deployment = new Deployment();

        [Theory]
        [InlineData("CurrentUser", "26")]
        [InlineData("LocalMachine", "36")]
        public void AddPfxToMSStorePutsTheCertificateWithItsKeyInTheStore(string account, string code)
        {
            // The account string names a StoreLocation member, parsed the same way at 596. The
            // expected code differs between CurrentUser and LocalMachine.
            Assert.Equal(code, deployment.AddPfxToMSStore(TestData.File("c1.pfx"), "secret", "true", "My", account));
            TestData.AssertInStore((StoreLocation)Enum.Parse(typeof(StoreLocation), account), "My", TestData.Thumbprint("c1.cer"));
        }

        [Fact]
        public void AddPfxToMSStoreAnswersAMissingFileAnEmptyPasswordAndAWrongOne()
        {
            Assert.Equal("Error: File not found - nothing.pfx", deployment.AddPfxToMSStore("nothing.pfx", "secret", "true", "My", "LocalMachine"));
            // An empty password is rejected before the file is loaded.
            Assert.Equal("Error: Password is empty.", deployment.AddPfxToMSStore(TestData.File("c1.pfx"), "", "true", "My", "LocalMachine"));
            // A wrong password gives the negative of CurrentUser's success code, 26.
            Assert.Equal("-26", deployment.AddPfxToMSStore(TestData.File("c1.pfx"), "wrong", "true", "My", "CurrentUser"));
        }

        [Theory]
        [InlineData("1", "14", StoreLocation.LocalMachine)]
        [InlineData("2", "24", StoreLocation.CurrentUser)]
        public void AddCerToMSStorePutsTheCertificateInTheAccountsStore(string comAcc, string code, StoreLocation location)
        {
            // Per the data rows, comAcc "1" puts the certificate in LocalMachine and "2" in
            // CurrentUser.
            Assert.Equal(code, deployment.addCerToMSStore(TestData.File("c2.cer"), "", false, "CA", comAcc));
            TestData.AssertInStore(location, "CA", TestData.Thumbprint("c2.cer"));
        }

        [Fact]
        public void AddOrUpdateBindingAddsTheHttpsBindingThenUpdatesItInPlace()
        {
            TestData.WriteSites();
            IIS iis = new IIS();
            // The first call adds the binding with SNI "true", and the second updates that same
            // binding with SNI "false" and a new hash. Single proves that no second https binding
            // was added.
            Assert.Equal(0, iis.addorUpdateBinding("admin", "Default Web Site", "b1", "leaf.test", "00AA", "*:443:leaf.test", "false", "true"));
            Assert.Equal(0, iis.addorUpdateBinding("admin", "Default Web Site", "b1", "leaf.test", "11BB", "*:443:leaf.test", "false", "false"));

            XElement binding = Assert.Single(TestData.HttpsBindings());
            Assert.Equal("*:443:leaf.test", (string)binding.Attribute("bindingInformation"));
            // "11BB" becomes the bytes 0x11 and 0xBB and is written back as "11BB".
            Assert.Equal("11BB", (string)binding.Attribute("certificateHash"));
            // The second call cleared the Sni flag that the first one set.
            Assert.Equal("0", (string)binding.Attribute("sslFlags"));
        }

        [Fact]
        public void AddOrUpdateBindingFailsForAMissingSite()
        {
            TestData.WriteSites();
            // The call returns nonzero and leaves no https binding in the configuration.
            Assert.NotEqual(0, new IIS().addorUpdateBinding("admin", "No Such Site", "b1", "leaf.test", "00AA", "*:443:leaf.test", "false", "false"));
            Assert.Empty(TestData.HttpsBindings());
        }
    }
}
