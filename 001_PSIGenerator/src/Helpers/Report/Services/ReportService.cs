/*
 * Registers the PSI report service under the "PSI"/"Report" attribute. Module paths are set to the
 * assembly location and its sibling Data folder. The service supplies the provider stratifier JSON
 * text and the reference population dictionary.
 */
using DalvoVik.Generator.Common.Core;
using DalvoVik.Generator.Infrastructure;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using PSIGenerator.RACalculation;

namespace PSIGenerator.Helpers.Report.Services
{
    [Service("PSI", "Report")]
    public class ReportService : ReportServiceBase
    {
        public ReportService()
        {
            ModuleAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            ModuleName = "PSI";
            ModuleDataPath = Path.Combine(Path.GetDirectoryName(ModuleAssemblyPath), "Data");
            ModuleDescription = "Patient Safety Indicators";
        }

        /// <summary>
        /// Returns the raw text of providerstratifiers.json without parsing it. If the file does
        /// not exist, it returns an empty string.
        /// </summary>
        public override string GetStratifiers()
        {
            string dataPath = ModuleDataPath;
            string path = Path.Combine(dataPath, "providerstratifiers.json");
            string stratifiers = string.Empty;

            // return empty value if file does not exist
            if (!Path.Exists(path))
                return stratifiers;

            using (var reader = new System.IO.StreamReader(path))
            {
                stratifiers = reader.ReadToEnd();
            }

            return stratifiers;
        }

        public override Dictionary<string, double> GetPopulationRef()
        {
            return RADictionary.ARRYP3;
        }
    }
}
