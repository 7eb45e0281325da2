/*
 * Shared contract for rule entries and groups: a boolean result, a tag, and disposal.
 */
using System;
using System.Dynamic;

namespace DalvoVik.Generator.Infrastructure.Models.Generator
{
    public interface Iind: IDisposable
    {
        public bool GetResult();

        public string GetTag();
    }

}
