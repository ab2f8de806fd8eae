using System.ServiceProcess;
using Microsoft.Extensions.Hosting;

namespace Dalveza.Server
{
    /// <summary>
    /// The server as a Windows service: builds the host, initializes the core and runs the host
    /// until the service is stopped.
    /// </summary>
    public class IxleRaServerService : ServiceBase
    {
        private IHost _host;

        public IxleRaServerService()
        {
            ServiceName = "IxleRaServerService";
        }

        protected override void OnStart(string[] args)
        {
            _host = Program.CreateWebHostBuilder(args);
            Core.Initialize(_host);
            _host.StartAsync().GetAwaiter().GetResult();
        }

        protected override void OnStop()
        {
            _host?.StopAsync().GetAwaiter().GetResult();
            _host?.Dispose();
        }
    }
}
