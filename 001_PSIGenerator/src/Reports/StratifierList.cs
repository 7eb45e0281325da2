/*
 * Returns the raw text of Data/providerstratifiers.json, found beside the executing assembly, as
 * the result without parsing it. A missing file raises an error event and produces no result; read
 * failures are likewise reported through OnErrorOccurred.
 */
using System.Reflection;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "getstratifiers")]
    public class StratifierList : ResultGeneratorBase<string>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            // Task.Run unwraps the returned task, so the await lasts until the file has been read
            // and the result raised.
            await Task.Run(() => GetStratifierList());
        }

        private async Task GetStratifierList()
        {
            try
            {
                string stratifierFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "providerstratifiers.json");
                string stratifierJson = string.Empty;
                if (!Path.Exists(stratifierFilePath))
                {
                    OnErrorOccurred(new ErrorCallBackEvent() { Processor = "GetStratifierList", Message = "Stratifier file not found.", StackTrace = null });
                    return;
                }

                // Opens for asynchronous reads with a 4096-byte buffer, and FileShare.Read lets
                // other readers open the file at the same time.
                using (FileStream fileStream = new FileStream(stratifierFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
                using (StreamReader reader = new(fileStream))
                {
                    stratifierJson = await reader.ReadToEndAsync().ConfigureAwait(false);
                }

                OnResultGenerated(new ResultCallBackEvent<string>()
                {
                    Result = stratifierJson
                });


            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Message = ex.Message, StackTrace = ex.StackTrace });
            }
        }

        /// <summary>
        /// Any parameters, including none, are accepted.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
        }
    }
}
