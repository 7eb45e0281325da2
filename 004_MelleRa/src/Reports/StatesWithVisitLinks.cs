/*
 * Reads one string control value through Operators under the key StatesWithVisitlink and raises it
 * as the result event. Any exception thrown while getting or raising that value is reported
 * through the error event instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using MelleRa.Helpers;

namespace MelleRa.Reports
{
    [Generator("PQE", "getstateswithvisitlinks")]
    class StatesWithVisitLinks : ResultGeneratorBase<string>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            await Task.Run(() => GetStatesWithVisitLinks());
        }

        /// <summary>
        /// Runs on a thread-pool thread through Task.Run. The error event names this class as
        /// processor and prefixes the exception text with a fixed message.
        /// </summary>
        private void GetStatesWithVisitLinks()
        {
            try
            {
                OnResultGenerated(new ResultCallBackEvent<string>
                {
                    Result = new Operators().GetControlVar("StatesWithVisitlink")
                });
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Processor = nameof(StatesWithVisitLinks),
                    Message = $"Error getting the states with visit links: {ex.Message}",
                    StackTrace = ex.StackTrace
                });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
        }
    }
}
