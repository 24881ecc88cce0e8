/*
 * Builds the service's object graph by registering each interface-to-class pair in a simple
 * container, then resolves ServiceMain and picks how to run it. A console start, any command-line
 * argument or a plain mono start runs it in the foreground through DebugService with debug
 * logging. Otherwise the process drops to below-normal priority and hands the service to the
 * service control manager. All registrations come before the single Resolve call, so every
 * constructor dependency of ServiceMain and of the classes it pulls in has to be registered above
 * that call.
 */
using System;
using System.ServiceProcess;
using SoftwareInventoryLib;
using Ixbeza.Common;
using Ixbeza.Compression;
using System.Diagnostics;
using SoftwareInventoryLib.MessageBroker;

namespace SoftwareInventoryService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The logger is created directly rather than by the container so that Main keeps a
            // reference and can raise its level when running in the foreground.
            var logger = new SngLogService();
            var container = new SimpleContainer();
            // The same logger instance is registered under both ISngLogger and ILogService, so
            // components asking for either interface share one object and one log level.
            container.Register<ISngLogger>(logger);
            container.Register<ILogService>(logger);
            // From here on each entry maps an interface to the concrete class the container builds
            // when a constructor asks for that interface.
            container.Register<IUtils, Utils>();
            container.Register<IRegistryUtils, RegistryUtils>();
            container.Register<IPolicyConfig, PolicyConfig>();
            container.Register<IRegistryScanner, RegistryScanner>();
            container.Register<IApplicationScanner, ApplicationScanner>();
            container.Register<IPayloadUtils, PayloadUtils>();
            container.Register<IApplicationPayloadFactory, ApplicationPayloadFactory>();
            // ServiceMain is registered under its own concrete type because Main needs the
            // ServiceBase subclass itself, both for ServiceBase.Run and for DebugService.
            container.Register<ServiceMain, ServiceMain>();
            container.Register<IPolicyStorage, FileSystemPolicyStorage>();
            container.Register<IWindowsStoreScanner, WindowsStoreScanner>();
            container.Register<IProcessUtils, ProcessUtils>();
            container.Register<IFileSystemUtils, FileSystemUtils>();
            container.Register<IAppxManifestParser, AppxManifestParser>();
            container.Register<IWindowsInstallerApi, WindowsInstallerApi>();
            container.Register<IWindowsInstallerScanner, WindowsInstallerScanner>();
            container.Register<IExecutableScan, ExecutableScan>();
            container.Register<IEvidenceMetadataScanner, EvidenceMetadataScanner>();
            container.Register<IAntivirusScanner, AntivirusScanner>();
            container.Register<IAntivirusParser, AntivirusParser>();
            container.Register<IAvDetailedInfo, AvDetailedInfo>();
            container.Register<IEncryptionScanner, EncryptionScanner>();
            container.Register<IEncryptionParser, EncryptionParser>();
            container.Register<IEsDetailedInfo, EsDetailedInfo>();
            container.Register<ITCGImplementation, TCGImplementation>();
            container.Register<IWin32Utils, Win32Utils>();
            container.Register<IOSInfo, OSInfo>();
            container.Register<IAvEsUtils, AvEsUtils>();
            container.Register<IApplicationMetric, ApplicationMetric>();
            container.Register<IApplicationWatcher, ApplicationWatcher>();
            container.Register<IWMIUtils, WMIUtils>();
            container.Register<ISessionManagement, SessionManagement>();
            container.Register<IApplicationMonitor, ApplicationMonitor>();
            container.Register<ICompressionUtils, CompressionUtils>();
            container.Register<IRpcServer, RpcServer>();
            container.Register<IAppFocusService, AppFocusService>();
            container.Register<IDateTimeUtils, DateTimeUtils>();
            container.Register<IWmiEventWatcherFactory, WmiEventWatcherFactory>();
            container.Register<IHashUtils, HashUtils>();
            container.Register<IFileRecordUtils, FileRecordUtils>();
            container.Register<IServiceScanner, ServiceScanner>();
            container.Register<IScmApi, ScmApi>();
            container.Register<IOperatingSystemUtils, OperatingSystemUtils>();
            container.Register<IHasRunData, HasRunData>();

            // Resolving ServiceMain builds its nine constructor dependencies, and theirs in turn,
            // from the registrations above.
            ServiceMain service = container.Resolve<ServiceMain>();
            // UserInteractive is true when launched from a console rather than by the service
            // control manager; Mono reports false there too, so a typed command also counts, and so
            // does a start by plain mono rather than by mono-service (which stands in for the
            // service control manager).
            bool monoConsole = Type.GetType("Mono.Runtime") != null && !Environment.GetCommandLineArgs()[0].EndsWith("mono-service.exe", StringComparison.OrdinalIgnoreCase);
            // Any argument forces foreground mode even when not interactive, so a start with the
            // argument fullscan runs one full scan and then exits through DebugService.
            if (Environment.UserInteractive || args.Length > 0 || monoConsole)
            {
                // Debug-level logging is set only for foreground runs; a service run keeps the
                // logger's default level.
                logger.SetLogLevel(LogLevel.Debug);
                service.DebugService(args);
            }
            else
            {
                // The priority change applies only when running as a service, so scans started by
                // the timers compete less with user work for CPU.
                Process currentProcess = Process.GetCurrentProcess();
                currentProcess.PriorityClass = ProcessPriorityClass.BelowNormal;
                // ServiceBase.Run blocks until the service control manager stops the service.
                ServiceBase.Run(new ServiceBase[] { service });
            }
        }
    }
}
