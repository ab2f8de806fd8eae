/*
 * Starts the server either as a Windows service or as a console-hosted ASP.NET Core app. Main
 * picks the mode and fixes the working directory. In console mode it builds the host, hands it to
 * Core.Initialize and then blocks in host.Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using Dalveza.Logger;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Dalveza.Server
{
    public class Program
    {
        /// <summary>
        /// Set once in Main; Crypto reads it to place the PKI in C:\easyrsa.
        /// </summary>
        public static bool IsService { get; internal set; }
        internal const string ServingUrls = "http://0.0.0.0:5000";
        public static async Task Main(string[] args) 
        {
            // Service mode needs Windows, no attached debugger and no --console argument.
            IsService = !Debugger.IsAttached && !args.Contains("--console") && RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            string baseUrl = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);

            // Relative paths such as wwwroot resolve against the working directory, so a directory
            // without wwwroot is replaced by the executable's folder.
            if (!Directory.Exists("wwwroot")) {
                Directory.SetCurrentDirectory(baseUrl);
            }
            
            if (IsService) {
                Directory.SetCurrentDirectory(baseUrl);
                // Run blocks until the service stops, so the console host below is never built.
                ServiceBase.Run(new IxleRaServerService());
                return;
            }
            
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server", "Building host...");
            IHost host = CreateWebHostBuilder(args);
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server", "Initializing core...");
            // Core receives the built host before Run starts it.
            Core.Initialize(host);
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server", "Starting Kestrel...");
            host.Run();
        }
        
        public static IHost CreateWebHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder => {
                    webBuilder.UseStartup<Startup>().UseUrls(ServingUrls);
                }).Build();
    }
}
