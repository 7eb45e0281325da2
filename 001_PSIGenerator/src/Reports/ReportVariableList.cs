/*
 * Reads Data/reportvariables.json from beside the running assembly and passes its whole text,
 * unparsed, to subscribers as the result. A missing file raises an error event that names this
 * processor, and read failures are reported through the same event without a processor name.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System.Reflection;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "getreportvariablelist")]
    public class ReportVariableList : ResultGeneratorBase<String>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            await Task.Run(() => GetReportVariableList());
        }

        public void GetReportVariableList()
        {
            // read report variables json from the Data folder
            var jsonpath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "reportvariables.json");
            // Returning here means no result event is raised, so callers receive only the error.
            if (!File.Exists(jsonpath))
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Processor = "ReportVariableList", Message = "Report Variable file not found.", StackTrace = null});
                return;
            }

            try
            {
                var rpVars = "";
                // The reader is closed before the result is raised, so subscribers get the text
                // while the file is no longer held open.
                using (StreamReader sr = new StreamReader(jsonpath))
                {
                    rpVars = sr.ReadToEnd();
                }

                OnResultGenerated(new ResultCallBackEvent<String>() { Result = rpVars });
            }
            catch (Exception exp)
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Message = exp.Message, StackTrace = exp.StackTrace });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
        }
    }
}
