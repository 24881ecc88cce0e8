using System;
using System.ServiceProcess;
using CtesUsgSvc;
using Ixbeza.Common;
using Ixbeza.Compression;

namespace CtesDurSvc
{
    /// <summary>
    /// Entry point: wires every dependency into the container, then runs either as a Windows
    /// service or, with a typed command such as "console", from a console.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            var logger = new DurLogger();
            var container = new SimpleContainer();
            container.Register<ILogService>(logger);
            container.Register<IRegistryUtils, RegistryUtils>();
            container.Register<IFileSystemUtils, FileSystemUtils>();
            container.Register<IHashUtils, HashUtils>();
            container.Register<IPolicyStorage, FileSystemPolicyStorage>();
            container.Register<IPolicyConfig, PolicyConfig>();
            container.Register<ISessionManagement, SessionManagement>();
            container.Register<IProcessUtils, ProcessUtils>();
            container.Register<IDateTimeUtils, DateTimeUtils>();
            container.Register<ICompressionUtils, CompressionUtils>();
            container.Register<IUserSidHelpers, UserSidHelpers>();
            container.Register<IMonitorIpChange, MonitorIpChange>();
            container.Register<IJSONLib, JSONLib>();
            container.Register<IUsageReportFactory, UsageReportFactory>();
            container.Register<IDeviceUsage, DeviceUsage>();
            container.Register<ServiceMain, ServiceMain>();

            ServiceMain service = container.Resolve<ServiceMain>();
            // UserInteractive is true when launched from a console rather than by the service
            // control manager; Mono reports false there too, so a typed command also counts.
            if (Environment.UserInteractive || args.Length > 0)
            {
                logger.SetLogLevel(LogLevel.Debug);
                service.DebugService(args);
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { service });
            }
        }
    }
}
