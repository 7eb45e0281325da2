/*
 * Returns the contents of composite_indicators.json from the Data folder beside the assembly as a
 * raw string, without parsing or checking it. A missing file raises an error event and sends no
 * result.
 */
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure;

using System.IO;
using DalvoVik.Generator.Common;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "getcompositeindicatorlist")]
    public class CompositeIndicatorList : ResultGeneratorBase<string>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
   
            await Task.Run(() => GetCompositeIndicatorList());
        }

        public void GetCompositeIndicatorList()
        {
            string filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "composite_indicators.json");
            if (!File.Exists(filePath))
            {
                this.OnErrorOccurred(new ErrorCallBackEvent { Processor = "ReportVariableList", Message = $"Composite Indicator file not found.", StackTrace = null });
                return;
            }

            string jsonData = "";
            // No try/catch surrounds the read, so an I/O failure after the existence check
            // propagates out of Task.Run and faults the task awaited by Generate.
            using (StreamReader reader = new StreamReader(filePath))
            {
                // Read the JSON file
                jsonData = reader.ReadToEnd();
            }
            OnResultGenerated(new ResultCallBackEvent<string> { Result = jsonData });

        }

        /// <summary>
        /// Accepts any parameters; none are read.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {

        }
    }
}
