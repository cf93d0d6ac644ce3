// Stand-in for IIS's admin API, Microsoft.Web.Administration, which only a Windows host with IIS has:
// the members that the library calls, keeping sites and bindings in an XML file of applicationHost.config's
// shape whose path the environment variable APPLICATIONHOST_CONFIG gives. It serves no site.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum SslFlags
    {
        None = 0,
        Sni = 1
    }

    public class ServerManager : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");
        private readonly XDocument config;

        public ServerManager()
        {
            // Loads the file named by APPLICATIONHOST_CONFIG once, whereas the real ServerManager
            // reads IIS's own configuration.
            config = XDocument.Load(path);
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(this, config.Root.Element("system.applicationHost").Element("sites")); }
        }

        public void CommitChanges()
        {
            config.Save(path);
        }

        public void Dispose()
        {
        }
    }

    public class SiteCollection
    {
        private readonly ServerManager manager;
        private readonly XElement sites;

        internal SiteCollection(ServerManager manager, XElement sites)
        {
            this.manager = manager;
            this.sites = sites;
        }

        public Site this[string name]
        {
            get
            {
                XElement site = sites.Elements("site").FirstOrDefault(s => (string)s.Attribute("name") == name);
                return site == null ? null : new Site(manager, site);
            }
        }
    }

    public class Site
    {
        private readonly ServerManager manager;
        private readonly XElement element;

        internal Site(ServerManager manager, XElement element)
        {
            this.manager = manager;
            this.element = element;
        }

        public BindingCollection Bindings
        {
            get { return new BindingCollection(element.Element("bindings")); }
        }

        public void Stop()
        {
            SetState("Stopped");
        }

        public void Start()
        {
            SetState("Started");
        }

        // IIS starts and stops a site at once, without CommitChanges
        private void SetState(string state)
        {
            // Saves the whole file, including any binding change not yet committed. The real Stop
            // and Start act on the running site, not on the configuration.
            element.SetAttributeValue("state", state);
            manager.CommitChanges();
        }
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly XElement bindings;

        internal BindingCollection(XElement bindings)
        {
            this.bindings = bindings;
        }

        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            XElement element = new XElement("binding", new XAttribute("protocol", "https"), new XAttribute("bindingInformation", bindingInformation));
            bindings.Add(element);
            return new Binding(element) { CertificateHash = certificateHash, CertificateStoreName = certificateStoreName };
        }

        public IEnumerator<Binding> GetEnumerator()
        {
            return bindings.Elements("binding").Select(b => new Binding(b)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Binding
    {
        private readonly XElement element;

        internal Binding(XElement element)
        {
            this.element = element;
        }

        public string Protocol
        {
            get { return (string)element.Attribute("protocol"); }
        }

        public string BindingInformation
        {
            get { return (string)element.Attribute("bindingInformation"); }
        }

        public byte[] CertificateHash
        {
            // Write-only here and stored as upper-case hex without dashes. The real
            // CertificateHash can also be read back.
            set { element.SetAttributeValue("certificateHash", BitConverter.ToString(value).Replace("-", "")); }
        }

        public string CertificateStoreName
        {
            set { element.SetAttributeValue("certificateStoreName", value); }
        }

        public SslFlags SslFlags
        {
            set { element.SetAttributeValue("sslFlags", (int)value); }
        }
    }
}
