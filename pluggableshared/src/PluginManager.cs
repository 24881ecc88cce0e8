using System.Reflection;
using Ixbeza.Common;
using Ixbeza.PluginCore;
using pluggableshared;

namespace Ixbeza.PluginManager
{
    /// <summary>
    /// Creates the plugins found in the environment's plugins folder.
    /// </summary>
    public interface IPluginLoader
    {
        IEnumerable<IPlugin> LoadPlugins();
    }

    /// <summary>
    /// Maps each execution name, regardless of case, to the plugin that runs it.
    /// </summary>
    public interface IPluginManager
    {
        Dictionary<string, IPlugin> ExecutionMethodToPlugin { get; }
    }

    /// <summary>
    /// Loads every assembly in the plugins folder, creates each non-abstract IPlugin type in it and
    /// keeps those whose Initialize succeeds. An assembly that fails to load is logged and skipped.
    /// </summary>
    public class PluginLoader : IPluginLoader
    {
        private readonly ILogService _logger;
        private readonly IEnvironment _environment;
        private List<IPlugin> _plugins;

        public PluginLoader(ILogService logger, IEnvironment environment)
        {
            _logger = logger;
            _environment = environment;
        }

        /// <summary>
        /// The Linux distribution ID from /etc/os-release, as the loaded plugins read it; empty
        /// elsewhere or when no plugin is loaded.
        /// </summary>
        public string LinuxDistro => LoadPlugins().OfType<PluginBase>().FirstOrDefault()?.Distro ?? "";

        public IEnumerable<IPlugin> LoadPlugins()
        {
            if (_plugins != null)
            {
                return _plugins;
            }

            _plugins = new List<IPlugin>();
            if (!Directory.Exists(_environment.PluginsFolder))
            {
                _logger.Log(LogLevel.Warning, $"PluginLoader: plugins folder '{_environment.PluginsFolder}' not found");
                return _plugins;
            }

            foreach (var file in Directory.GetFiles(_environment.PluginsFolder, "*.dll"))
            {
                try
                {
                    var assembly = Assembly.LoadFrom(file);
                    foreach (var type in assembly.GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                    {
                        var plugin = (IPlugin)Activator.CreateInstance(type);
                        if (plugin.Initialize(_environment.ComponentPath))
                        {
                            _logger.Log(LogLevel.Information, $"PluginLoader: loaded plugin '{plugin.Name}' from '{file}'");
                            _plugins.Add(plugin);
                        }
                        else
                        {
                            _logger.Log(LogLevel.Warning, $"PluginLoader: plugin '{plugin.Name}' failed to initialize");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(LogLevel.Error, $"PluginLoader: failed to load plugins from '{file}': {ex.Message}");
                }
            }
            return _plugins;
        }
    }

    public class PluginManager : IPluginManager
    {
        public Dictionary<string, IPlugin> ExecutionMethodToPlugin { get; } = new(StringComparer.OrdinalIgnoreCase);

        public PluginManager(IPluginLoader pluginLoader)
        {
            foreach (var plugin in pluginLoader.LoadPlugins())
            {
                foreach (var name in plugin.ExecutionNames)
                {
                    ExecutionMethodToPlugin[name] = plugin;
                }
            }
        }
    }
}
