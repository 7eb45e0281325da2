/*
 * Starts provider-level report generation from a POST body. Report settings come from the stored
 * option for the current data version or, when the body carries a tempType, from the body's own
 * options object. Either way the runner's process variables are cleared first and the settings
 * become a VersionController whose provider selection is read. The selected modules, indicator ID
 * lists, stratifiers, report option and data ranges then go to StartRunReport, whose result is
 * returned as 200 OK.
 */
#pragma warning disable SYSLIB0014 // Type or member is obsolete
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using Newtonsoft.Json;

using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Models;

namespace DalvoVik.Controllers
{
    public partial class ProviderLevelReportService : Controller
    {
        /// <summary>
        /// Marked with GetGenerationStatus as its progress API. A null body leaves tempType empty,
        /// so it takes the stored-settings path.
        /// </summary>
        [DalvoVikAPI]
        [DalvoVikApiBackground(ProgressAPI = "GetGenerationStatus")]
        [HttpPost("[action]")]
        public IActionResult StartGeneration([FromBody] dynamic postParams)
        {
 
            
            string tempType = "";
            if (postParams != null)
            {
                // Key lookup ignores case, so "TempType" or "TEMPTYPE" also selects the template
                // path.
                if (postParams.GetValue("tempType", StringComparison.OrdinalIgnoreCase) != null)
                    tempType = postParams.GetValue("tempType", StringComparison.OrdinalIgnoreCase).Value;
            }
            _runReport.ClearProcessVariables();

            if (string.IsNullOrEmpty(tempType))
            {
                // The option name is the configured current data version with a prefix; for
                // example, a value of 12 gives "version_12".
                string Version = "version_" + _sessionconfig.GetConfigValue("Current Data Version");
                Logger.Log("    Data version (no template): " + Version,Global);

                Database.Models.QiOption QI2 = _qiOptionsRepository.GetByNameFileLevel(Version,Global);

                // If no option is found, QI2?.Value is null and Newtonsoft's DeserializeObject
                // throws rather than returning a default.
                VersionController Config = JsonConvert.DeserializeObject<VersionController>(QI2?.Value);

                var reportModule = Config.ReportSelection.GetTargetReportSelection(DalvoVik.Business.Target.Provider);
                var selectedDataRanges = reportModule.SelectedDataRange;
                // Modules and indicator strings come from the same filter over the same list, so
                // they stay index-aligned; indicator IDs [3, 7] become "3,7".
                var modules = reportModule.SelectedIndicators.Where(i => i.isSelected).Select(i => i.module).ToList();
                var selectedIndicators = reportModule.SelectedIndicators.Where(i => i.isSelected).Select(i => string.Join(',', i.indicatorIDs)).ToList();

                var FilePath = Config.Generated.GeneratedFiles; 

                return (Ok(_runReport.StartRunReport(FilePath, modules, _sessionconfig.GetConfigValue("Generator Folder"), _sessionconfig.GetConfigValue("Current Data Version"),
                            selectedIndicators, Config.ReportSelection.ProviderReportSelection.SelectedStratifierIDs, Config.ReportSelection.ProviderReportSelection.ReportOption, 
                            DalvoVik.Business.Target.Provider, selectedDataRanges, Global.GetCurrentDataVersionYear(_sessionconfig))));

            }
            else
            {
                tempType = postParams.GetValue("tempType", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("tempType", StringComparison.OrdinalIgnoreCase).Value : "";
                // The request's version is only logged; StartRunReport still receives the
                // configured current data version.
                string version = postParams.GetValue("version", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("version", StringComparison.OrdinalIgnoreCase).Value : "";
                
                Logger.Log("    Template Type: " + tempType,Global);
                Logger.Log("    Data version: " + version, Global);

                var options = postParams["options"];
                // Serializing the dynamic options node to JSON text and reading it back turns it
                // into a typed VersionController.
                string serializedOptions = Newtonsoft.Json.JsonConvert.SerializeObject(options);
                var parsedOptions = Newtonsoft.Json.JsonConvert.DeserializeObject<VersionController>(serializedOptions);

                var reportModule = parsedOptions.ReportSelection.GetTargetReportSelection(DalvoVik.Business.Target.Provider);

                var selectedDataRanges = reportModule.SelectedDataRange;
                var modules = reportModule.SelectedIndicators.Where(i => i.isSelected).Select(i => i.module).ToList();
                var selectedIndicators = reportModule.SelectedIndicators.Where(i => i.isSelected).Select(i => string.Join(',', i.indicatorIDs)).ToList();

                return (Ok(_runReport.StartRunReport(parsedOptions.Generated.GeneratedFiles, modules, _sessionconfig.GetConfigValue("Generator Folder"), _sessionconfig.GetConfigValue("Current Data Version"),
                            selectedIndicators, parsedOptions.ReportSelection.ProviderReportSelection.SelectedStratifierIDs, parsedOptions.ReportSelection.ProviderReportSelection.ReportOption,
                            DalvoVik.Business.Target.Provider, selectedDataRanges, Global.GetCurrentDataVersionYear(_sessionconfig))));
            } 

        } 
    }
}
