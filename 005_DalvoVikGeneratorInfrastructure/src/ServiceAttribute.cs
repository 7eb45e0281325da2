/*
 * Class-level attribute that labels a class with a module name and a service name, both read-only
 * once constructed.
 */
using System;

namespace DalvoVik.Generator.Infrastructure
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public readonly string Module;
        public readonly string Service;

        public ServiceAttribute(string module, string service)
        {
            Module = module;
            Service = service;
        }
    }
}
