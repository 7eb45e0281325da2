/*
 * Returns the raw text of areastratifiers.json, from the Data folder beside the running assembly,
 * as the result string without parsing it. Generate passes an async lambda to Task.Run, which also
 * waits for the inner asynchronous read. So Generate completes only after the result or error
 * event has been raised.
 */
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Common;
using System;
using DalvoVik.Generator.Infrastructure.Models;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System.Reflection;

namespace MelleRa.Reports
{
    [Generator("PQE", "getstratifiers")]
    public class StratifierList : ResultGeneratorBase<string>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            await Task.Run(() => GetStratifierList());
        }
        private async Task GetStratifierList()
        {
            string stratifierFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "areastratifiers.json");
            string stratifierJson = string.Empty;

            // A missing file is reported with this method's name as processor and a null stack
            // trace. The method then returns before any read is attempted.
            if (!Path.Exists(stratifierFilePath))
            {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Processor = nameof(GetStratifierList),
                    Message = "Stratifier file not found.",
                    StackTrace = null
                });
                return;
            }

            try
            {
                // The file is opened for asynchronous reading with shared read access, so other
                // readers are not blocked. Both stream and reader are disposed before the result
                // event is raised.
                using (var fileStream = new FileStream(stratifierFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, useAsync: true))
                using (var reader = new StreamReader(fileStream))
                {
                    stratifierJson = await reader.ReadToEndAsync().ConfigureAwait(false);
                }

                OnResultGenerated(new ResultCallBackEvent<string>
                {
                    Result = stratifierJson
                });
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Message = ex.Message,
                    StackTrace = ex.StackTrace
                });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
        }
    }
}
