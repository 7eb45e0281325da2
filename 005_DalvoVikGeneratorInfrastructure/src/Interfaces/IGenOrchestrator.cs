/*
 * Contract for running a generation from a GenParams request, with results delivered through
 * callbacks the caller supplies: a generation Guid, progress events, error events and, in the
 * generic overload, a typed result. CancelGeneratorProcess takes a Guid process id, and
 * ExecutionTime is a settable number.
 */
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System;
using System.Threading.Tasks;

namespace DalvoVik.Generator.Infrastructure.Interfaces
{
    public interface IGenOrchestrator
    {
        long ExecutionTime { get; set; }

        Task Run<T>(GenParams args,
                        Action<Guid> retrieveGenerationId,
                        Action<ProgressCallBackEvent> progressCallback,
                        Action<ErrorCallBackEvent> errorCallback,
                        Action<T> resultCallback);

        Task Run(GenParams args,
                        Action<Guid> retrieveGenerationId,
                        Action<ProgressCallBackEvent> progressCallback,
                        Action<ErrorCallBackEvent> errorCallback);

        void CancelGeneratorProcess(Guid processId);
    }

}
