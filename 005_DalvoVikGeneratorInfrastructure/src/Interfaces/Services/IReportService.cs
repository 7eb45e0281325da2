/*
 * Contract that exposes a module's assembly path, data path, name and description as read-write
 * strings, and declares no operations.
 */
using DalvoVik.Generator.Infrastructure.Models;
using System.Data.Common;

namespace DalvoVik.Generator.Infrastructure.Interfaces.Services
{
    public interface IReportService
    {
        public string ModuleAssemblyPath { get ; set ; }
        public string ModuleDataPath { get ; set ; }
        public string ModuleName { get ; set ; }
        public string ModuleDescription { get ; set ; }


    }
}
