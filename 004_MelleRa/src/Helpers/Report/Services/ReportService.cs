/*
 * Gives the report infrastructure this module's name, its data folder, its stratifier JSON and its
 * population reference dictionary, through overrides of ReportServiceBase.
 */
using System.Collections.Generic;
using System.IO;

using DalvoVik.Generator.Common.Core;
using DalvoVik.Generator.Infrastructure;

using MelleRa.RACalculation;

namespace MelleRa.Helpers.Report.Services;

/// <summary>
/// The attribute tags the class with PQE and Report, and PQE matches the ModuleName set in the
/// constructor.
/// </summary>
[Service("PQE", "Report")]
public class ReportService: ReportServiceBase
{
    #region Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    public ReportService()
    {
        this.ModuleAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        this.ModuleName = "PQE";
        // GetStratifiers reads from this folder, which sits beside the executing assembly.
        this.ModuleDataPath = Path.Combine(Path.GetDirectoryName(this.ModuleAssemblyPath), "Data");
        this.ModuleDescription = "ED Prevention Quality Indicators";
    }

    #endregion

    #region Override Methods

    /// <summary>
    /// Get stratifiers
    /// <returns></returns>
    /// </summary>
    public override string GetStratifiers()
    {
        string moduleDataPath = this.ModuleDataPath;
        string stratifierPath = Path.Combine(moduleDataPath, "areastratifiers.json");
        string stratifierContent = string.Empty;
        // A missing file returns an empty string rather than throwing, so callers must handle
        // empty content.
        if (!Path.Exists(stratifierPath)) return stratifierContent;
        else
        {
            using (StreamReader sr = new StreamReader(stratifierPath))
            {
                stratifierContent = sr.ReadToEnd();
            }
            return stratifierContent;
        }
    }

    public override Dictionary<string, double>? GetPopulationRef()
    {
        return RADictionary.ARRYA3; 
    }

    #endregion
}
