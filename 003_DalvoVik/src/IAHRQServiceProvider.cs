/*
 * Declares generic per-type operations keyed by a session id string.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace DalvoVik
{
    public interface IAHRQServiceProvider
    {
        bool Exists<T>(string sessionId) where T : class;
        void Clear(string sessionId);
        T GetOrSet<T>(string sessionId) where T : class;
    }
}
