/*
 * A per-session cache of service instances, keyed first by session id and then by type, held in a
 * static dictionary shared by every instance of the provider. A lookup returns a cached instance
 * if one exists. Otherwise a few special types are answered directly, then the DI container is
 * tried, and as a last step the type is built by reflection, with its constructor arguments
 * resolved through the same session cache. Only instances built by reflection are cached;
 * container-resolved and special-case results are returned uncached and are looked up again on
 * each call.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalvoVik
{
    public class QUALANIXServiceProvider : IAHRQServiceProvider
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<QUALANIXServiceProvider> _logger;

        public QUALANIXServiceProvider(IServiceProvider serviceProvider, ILogger<QUALANIXServiceProvider> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        // Services are created per session.
        private static ConcurrentDictionary<string, ConcurrentDictionary<Type, object>> _sessionServiceCache = new ConcurrentDictionary<string, ConcurrentDictionary<Type, object>>();
        /// <summary>
        /// One static lock serializes all sessions. The lock is re-entrant on the same thread, so
        /// the recursive GetOrSet calls made from Get while resolving constructor arguments do not
        /// block.
        /// </summary>
        private static readonly object _getLock = new object();

        public T GetOrSet<T>(string sessionId) where T : class
        {
            return GetOrSet(sessionId, typeof(T)) as T;
        }

        public void Clear(string sessionId)
        {
            // The session's inner dictionary is emptied but its key stays, so the next GetOrSet
            // rebuilds the services into the same entry.
            if (_sessionServiceCache.ContainsKey(sessionId))
            {
                _sessionServiceCache[sessionId].Clear();
            }
        }

        public bool Exists<T>(string sessionId) where T : class
        {
            return _sessionServiceCache.ContainsKey(sessionId) && _sessionServiceCache[sessionId].ContainsKey(typeof(T));
        }

        public static object GetIfExists<T>(string sessionId) where T : class
        {
            // Static and lock-free; it only reads the cache and returns null when the session or
            // type has no entry.
            return _sessionServiceCache.ContainsKey(sessionId) && _sessionServiceCache[sessionId].ContainsKey(typeof(T)) ? _sessionServiceCache[sessionId][typeof(T)] : null;
        }

        private object GetOrSet(string sessionId, Type t)
        {
            lock (_getLock)
            {
                // The session entry is created on first use, so the lookup below always finds an
                // inner dictionary.
                if (!_sessionServiceCache.ContainsKey(sessionId)) _sessionServiceCache.TryAdd(sessionId, new ConcurrentDictionary<Type, object>());
                
                
                if (_sessionServiceCache[sessionId].ContainsKey(t)) return _sessionServiceCache[sessionId][t];

                var (svc, shouldCache) = Get(sessionId, t);
                if (shouldCache)
                {
                    // A Global built for a session gets that session's id stamped on it before it
                    // is cached. The shared automation Global never reaches this point, because
                    // Get returns it with shouldCache set to false.
                    if(svc.GetType() == typeof(Global))
                    {
                        (svc as Global).SessionId = sessionId;
                    }
                    _sessionServiceCache[sessionId].TryAdd(t, svc);
                }

                return svc;
            }
        }

        private (object, bool) Get(string sessionId, Type t)
        {
            // These special cases are returned with shouldCache false, so they never enter the
            // session cache.
            if (t == typeof(IServiceProvider))
            {
                return (_serviceProvider, false);
            }
            else if (t == typeof(ILogger))
            {
                return (_logger, false);
            }
            else if(Program.Mode != "gui" && t == typeof(Global))
            {
                return (Program.GlobalForAutomation, false);
            }

            // The scope is left undisposed when it supplies the service, so a scoped or transient
            // disposable service returned from here stays usable by the caller.
            var scope = _serviceProvider.CreateScope();
            // The scope is disposed only when the container cannot supply the type, leaving the
            // scope open for the caller's use of any service it does return.
            var resolved = scope.ServiceProvider.GetService(t);
            if (resolved != null) return (resolved, false);
            scope.Dispose();

            // The first public constructor is used. Types with no public constructor take the
            // parameterless CreateInstance path.
            var ctor = t.GetConstructors().FirstOrDefault();
            if (ctor == null)
            {
                object svc = Activator.CreateInstance(t);
                return (svc, true);
            }

            var parameters = ctor.GetParameters();
            var args = new List<object>();
            for (int i = 0; i < parameters.Length; i++)
            {
                var pt = parameters[i].ParameterType;
                // Each parameter is resolved within the same session, so a dependency built here
                // is cached and shared with later lookups of that type in the session.
                object arg = GetOrSet(sessionId, pt);
                args.Add(arg);
            }

            object created = Activator.CreateInstance(t, args.ToArray());
            return (created, true);
        }
    }
}
