/*
 * Returns the unparsed text of Data/reportvariables.json as the string result for the PQE
 * "getreportvariablelist" action. Generate runs the read on a worker task, and ParseArgs accepts
 * any arguments.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelleRa.RACalculation;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System.Reflection;

//Processor name for Controller.
namespace MelleRa.Reports
{
    /// <summary>
    /// Generator's name same with processor's name.
    /// Generator is an entry point of the library.
    /// So, it must have the same name with a processor call from the controller.
    /// </summary>
    [Generator(module: "PQE", action: "getreportvariablelist")]
    public class ReportVariableList : ResultGeneratorBase<string>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            await Task.Run(() => GetReportVariableList());
        }

        public void GetReportVariableList()
        {
            // The path is built from the executing assembly's location, not the working directory,
            // so the file must sit beside the assembly.
            string filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "reportvariables.json"); 

            if (!File.Exists(filename))
            {
                // A missing file raises one error event naming the processor with a null stack
                // trace, and no result event is raised.
                OnErrorOccurred(new ErrorCallBackEvent { Processor = "ReportVariableList", Message = "Report Variable file not found.", StackTrace = null });
                return;
            }

            try
            {
                string results = "";
                using (var reader = new StreamReader(filename))
                {
                    results = reader.ReadToEnd();
                }
                // Read errors go to the catch block, so callers get either a result event or an
                // error event.
                OnResultGenerated(new ResultCallBackEvent<string> { Result = results });
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent { Message = ex.Message, StackTrace = ex.StackTrace });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
        }
    }
}
