// Stand-in for Microsoft.Web.Administration (IIS's management API), which only exists on a Windows
// host with IIS. It reads the site list from the applicationHost.config under
// %windir%\System32\inetsrv\config, and holds only the members this project's code calls. As in IIS,
// a log directory comes back as stored, environment variables unexpanded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public ServerManager()
        {
            var configPath = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", "System32", "inetsrv", "config", "applicationHost.config");
            var sites = XDocument.Load(configPath).Root.Element("system.applicationHost").Element("sites");
            var defaultLogDirectory = (string)sites.Element("siteDefaults")?.Element("logFile")?.Attribute("directory");

            Sites = sites.Elements("site").Select(s => new Site
            {
                Id = (long)s.Attribute("id"),
                Name = (string)s.Attribute("name"),
                LogFile = new SiteLogFile
                {
                    Directory = (string)s.Element("logFile")?.Attribute("directory") ?? defaultLogDirectory ?? ""
                }
            }).ToList();
        }

        public List<Site> Sites { get; private set; }

        public void Dispose()
        {
        }
    }

    public class Site
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public SiteLogFile LogFile { get; set; }
    }

    public class SiteLogFile
    {
        public string Directory { get; set; }
    }

    // Named by Common's types; nothing in this project reads their values.
    public enum ProcessModelIdentityType { }

    public enum ManagedPipelineMode { }

    public enum ObjectState { }
}
