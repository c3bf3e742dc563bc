using System;
using System.Collections.Generic;
using ControlPanelIntegrationCommon;
using Owin;

namespace Example
{
    /// <summary>
    /// The web server's startup: one handler answering every request in the Result format.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.Run(context => context.Response.WriteResponseAsync(200, "OK", ServiceManager.INTEGRATION_SERVICE_DISPLAY_NAME));
        }
    }

    /// <summary>
    /// A service host's part: "install &lt;installationId&gt;" installs the integration service;
    /// otherwise the host starts the watchers and the web server until Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "install")
                return ServiceManager.CommandLineInstall(ServiceManager.INTEGRATION_SERVICE_NAME, ServiceManager.INTEGRATION_SERVICE_PROCESS_NAME, args[1], new Dictionary<string, string>());

            using (var app = new App())
            {
                app.StartStatisticWatcher();
                app.StartSiteBandwidthWatcher();
                app.StartCleanupManager();
                app.StartDBLogCleanup();
                app.StartWebserver<Startup>("", ServiceManager.INTEGRATION_SERVICE_DISPLAY_NAME);
                Console.ReadLine();
            }
            return 0;
        }
    }
}
