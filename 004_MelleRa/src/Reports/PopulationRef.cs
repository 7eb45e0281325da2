using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelleRa.RACalculation;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;

//Processor name for Controller.
namespace MelleRa.Reports
{
    /// <summary>
    /// Generator's name same with processor's name.
    /// Generator is an entry point of the library.
    /// So, it must have the same name with a processor call from the controller.
    /// </summary>
    [Generator(module: "PQE", action: "getpopulationref")]
    public class PopulationRef : ResultGeneratorBase<Dictionary<string, double>>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            // The cancellation token is not passed on, so this run cannot be cancelled through the
            // token.
            await Task.Run(() => GetPopulationRef());
        }

        public void GetPopulationRef()
        {
            try
            {
                // The host receives the reference-population dictionary RADictionary.ARRYA3 as the
                // result.
                OnResultGenerated(new ResultCallBackEvent<Dictionary<string, double>> { Result = RADictionary.ARRYA3 });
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
