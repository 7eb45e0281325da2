/*
 * Contract for one generator. ParseArgs takes GenParams by reference, so it can adjust or replace
 * the caller's instance. Execute runs asynchronously and accepts an optional cancellation token.
 * Progress and errors are raised as events.
 */
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoVik.Generator.Infrastructure.Interfaces
{
    public interface IGenerator
    {
        bool HasCompleted { get; set; }

        event EventHandler<ProgressCallBackEvent> ProgressChanged;

        event EventHandler<ErrorCallBackEvent> ErrorOccurred;

        void ParseArgs(ref GenParams args);

        Task Execute(GenParams args, CancellationToken cancellationToken = default);
    }
}
