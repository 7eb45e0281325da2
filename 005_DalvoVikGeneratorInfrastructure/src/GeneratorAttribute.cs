/*
 * Class-level attribute that labels a class with a module name and an action name, both fixed once
 * the constructor assigns them.
 */
using System;

namespace DalvoVik.Generator.Infrastructure
{
    [AttributeUsage(AttributeTargets.Class)]
    public class GeneratorAttribute : Attribute
    {
        public readonly string Module;
        public readonly string Action;

        public GeneratorAttribute(string module, string action)
        {
            Module = module;
            Action = action;
        }
    }
}
