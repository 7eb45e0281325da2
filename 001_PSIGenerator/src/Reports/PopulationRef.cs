/*
 * Returns a fixed reference dictionary, RACalculation.RADictionary.ARRYP3, to subscribers through
 * the result event and takes no parameters. Generate runs the lookup on a worker thread.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System.Diagnostics;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "getpopulationref")]
    public class PopulationRef : ResultGeneratorBase<Dictionary<string, double>>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            // No cancellation token is passed to this task.
            await Task.Run(() => GetPopulationRef());
        }

        public void GetPopulationRef()
        {
            try
            {
                OnResultGenerated(new ResultCallBackEvent<Dictionary<string, double>>() { Result = RACalculation.RADictionary.ARRYP3 });
            }
            catch (Exception exp)
            {
                // Errors are reported through the error event, so callers get either a result or
                // an error.
                OnErrorOccurred(new ErrorCallBackEvent() { Message = exp.Message, StackTrace = exp.StackTrace });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
        }
    }
}
