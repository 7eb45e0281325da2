/*
 * Finds generator plugins on disk and creates them on demand, and tracks the generators that are
 * currently running. At construction it scans each version folder under the plugin directory. A
 * folder is used only if it has a versionInfo.txt holding JSON with a Version value. Every type
 * marked with GeneratorAttribute that implements IGenerator is keyed as "version-module-action" to
 * its assembly path and type name. A file watcher clears and rebuilds that map on any change in
 * the plugin directory. GetGenerator creates a fresh instance from the map. The static
 * RunningGenerators dictionary pairs each running generator with a cancellation source under a
 * Guid, for the Add, Get token, Cancel and Remove calls made by the orchestrator.
 */
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Interfaces;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;

namespace DalvoVik.Generator
{
    public class GeneratorCacheProvider : IDisposable
    {
        private FileSystemWatcher? _fileSystemWatcher;
        private readonly string _pluginDirectoryPath;
        /// <summary>
        /// The key is "version-module-action", for example "2.1-Sales-Export". The value holds the
        /// assembly file path and the type's full name, not an instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, (string? assemblyPath, string? fullTypeName)> _typeNamesCache = new();
        private bool _disposed = false;
        /// <summary>
        /// A failure to create the directory is swallowed. Loading and watching then do nothing if
        /// the directory still does not exist.
        /// </summary>
        public GeneratorCacheProvider(string pluginDirectoryPath)
        {
            _pluginDirectoryPath = pluginDirectoryPath;
            try
            {
                if (!Directory.Exists(_pluginDirectoryPath)) Directory.CreateDirectory(_pluginDirectoryPath);
            }
            catch { }

            LoadAssemblies();
            StartWatchingForAssemblyChanges();
        }
        /// <summary>
        /// Only the first '-'-separated part of each key is taken as its version. That version is
        /// checked with a substring test against currentVersions, which must not be null. For
        /// example, key "2.1-Sales-Export" is kept when currentVersions is "2.0,2.1". It is also
        /// kept for "2.10", since "2.1" is a substring of it.
        /// </summary>
        public void UpdateCache(string? currentVersions)
        {
            if (_typeNamesCache != null)
            {
                foreach (var key in _typeNamesCache.Keys)
                {
                    // Extract the version and other units from the key
                    string[] keyUnits = key.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                    string key_version = keyUnits[0];

                    if (!currentVersions.Contains(key_version))
                    {
                        _typeNamesCache.TryRemove(key, out _);
                    }
                }
            }
        }
        /// <summary>
        /// Each version folder gets up to 3 attempts, 1 second apart. Any exception, whether from
        /// parsing, a missing Version property (null dereference), assembly loading or GetTypes,
        /// uses up an attempt. Entries added before a failure stay in the map.
        /// </summary>
        private void LoadAssemblies()
        {
            string? currentVersionFolder;
            int retries;
            int retryDelay = 1000; // in milliseconds

            if (Path.Exists(_pluginDirectoryPath))
            {
                var versionFolders = Directory.GetDirectories(_pluginDirectoryPath);

                foreach (var versionFolder in versionFolders)
                {
                    // Each version folder will contain the version name and folder containing the dll files of generator
                    string versionFile = Path.Combine(versionFolder, "versionInfo.txt");
                    if (File.Exists(versionFile))
                    {
                        retries = 3;

                        while (retries > 0)
                        {
                            try
                            {
                                var jsonObject = JObject.Parse(File.ReadAllText(versionFile));

                                // An empty Version skips the folder without loading any assembly.
                                if (!String.IsNullOrEmpty(jsonObject["Version"]!.ToString()))
                                {
                                    currentVersionFolder = jsonObject["Version"]!.ToString();

                                    // Every dll below the version folder, in any subfolder, is
                                    // loaded and scanned, not just generator assemblies.
                                    var assemblies = Directory.GetFiles(versionFolder, "*.dll", SearchOption.AllDirectories);

                                    foreach (var assembly in assemblies)
                                    {
                                        if (assembly != null)
                                        {
                                            var asm = Assembly.LoadFile(assembly);

                                            Type[] types = asm.GetTypes().Where(type => type.GetCustomAttribute<GeneratorAttribute>() != null).ToArray();
                                            foreach (var type in types)
                                            {
                                                GeneratorAttribute? usmAttr = type.GetCustomAttribute<GeneratorAttribute>();
                                                if (typeof(IGenerator).IsAssignableFrom(type))
                                                {
                                                    string key = $"{currentVersionFolder}-{usmAttr!.Module}-{usmAttr!.Action}";
                                                    // The first type found for a key wins. Later
                                                    // duplicates with the same version, module and
                                                    // action are ignored.
                                                    if (!_typeNamesCache!.Keys.Contains(key))
                                                    {
                                                        _typeNamesCache![key] = (assembly, type.FullName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    break; // Exit retry loop after successful attempt
                                }
                                else
                                {
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                retries--;
                                Thread.Sleep(retryDelay);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// By default, FileSystemWatcher watches only the top level of the directory, so files
        /// changed inside version folders may not raise events. Each event triggers a full reload
        /// on the watcher's thread.
        /// </summary>
        public void StartWatchingForAssemblyChanges()
        {
            if (Path.Exists(_pluginDirectoryPath))
            {
                _fileSystemWatcher = new FileSystemWatcher(_pluginDirectoryPath);

                _fileSystemWatcher.Created += (s, e) => InvalidateCache();
                _fileSystemWatcher.Changed += (s, e) => InvalidateCache();
                _fileSystemWatcher.Deleted += (s, e) => InvalidateCache();

                _fileSystemWatcher.EnableRaisingEvents = true;
            }
        }
        /// <summary>
        /// Runs on the watcher's thread, or after a new version is unzipped, while other callers
        /// may be reading the cache.
        /// </summary>
        public void InvalidateCache()
        {
            // Between Clear and the end of LoadAssemblies, lookups miss, and GetGenerator returns
            // false for every key.
            if (_typeNamesCache != null) _typeNamesCache.Clear();
            LoadAssemblies();
        }
        /// <summary>
        /// Each successful call creates a new instance through the type's parameterless
        /// constructor. The caller owns that instance until it is registered with AddGenerator.
        /// </summary>
        public bool GetGenerator(string version, string module, string action, out IGenerator? processor)
        {
            string key = $"{version}-{module}-{action}";
            if (_typeNamesCache.TryGetValue(key, out var usmInfo))
            {
                if (usmInfo.assemblyPath != null || usmInfo.fullTypeName != null)
                {
                    var generatorAssembly = Assembly.LoadFile(usmInfo.assemblyPath!);
                    var type = generatorAssembly.GetType(usmInfo.fullTypeName!)!;
                    var instance = Activator.CreateInstance(type)!;
                    processor = (IGenerator)instance;
                    return true;
                }
                else
                {
                    processor = null;
                    return false;
                }
            }
            else
            {
                processor = null;
                return false;
            }
        }
        /// <summary>
        /// The dictionary is static, so running generators are shared by every provider instance,
        /// and Dispose leaves them in place.
        /// </summary>
        public static ConcurrentDictionary<Guid, (IGenerator, CancellationTokenSource)> RunningGenerators
                                                                            = new();
        public Guid AddGenerator(IGenerator generator)
        {
            var cts = new CancellationTokenSource();
            var guid = Guid.NewGuid();
            RunningGenerators[guid] = (generator, cts);
            return guid;
        }

        /// <summary>
        /// Removal cancels the token, disposes the source, and disposes the generator if it is
        /// IDisposable, so a removed id cannot be used again. Returns false if the id is already
        /// gone.
        /// </summary>
        public bool RemoveGenerator(Guid guid)
        {
            if (RunningGenerators.TryRemove(guid, out var tuple))
            {
                tuple.Item2.Cancel(); // Cancel the Task
                tuple.Item2.Dispose(); // Dispose the CancellationTokenSource
                (tuple.Item1 as IDisposable)?.Dispose(); // Dispose the generator
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws once the id has been removed, so callers must fetch the token before
        /// RemoveGenerator.
        /// </summary>
        public CancellationToken GetCancellationToken(Guid guid)
        {
            if (RunningGenerators.TryGetValue(guid, out var tuple))
            {
                return tuple.Item2.Token;
            }

            throw new KeyNotFoundException("No generator found with the given GUID.");
        }

        /// <summary>
        /// Cancel only signals. The entry stays until RemoveGenerator, and an unknown id is
        /// ignored.
        /// </summary>
        public void CancelGenerator(Guid guid)
        {
            if (RunningGenerators.TryGetValue(guid, out var tuple))
            {
                tuple.Item2.Cancel(); // Cancel the Task
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path passes false and skips the watcher and map. Those are managed objects
        /// and may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _fileSystemWatcher?.Dispose();
                    _typeNamesCache.Clear();
                }

                _disposed = true;
            }
        }

        ~GeneratorCacheProvider()
        {
            Dispose(false);
        }
    }
}
