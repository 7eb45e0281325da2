/*
 * Runs a plugin generator chosen by version, module and action, and reports its progress, errors
 * and, optionally, a typed result through caller-supplied callbacks. Both public Run overloads
 * share RunInternal. RunInternal looks up a new generator instance in the cache provider and
 * registers it under a fresh id. It hands that id to the caller, wires the events, executes, then
 * waits until the generator says it has completed. The registration is always removed at the end,
 * and that removal also cancels and disposes it. The id handed out first is what
 * CancelGeneratorProcess expects.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure.Interfaces;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System.Diagnostics;

namespace DalvoVik.Generator
{
    public class GenOrchestrator
    {
        /// <summary>
        /// The cache provider is shared with the rest of the app; running generators live in its
        /// static dictionary.
        /// </summary>
        private readonly GeneratorCacheProvider _processorCache;
        /// <summary>
        /// Holds the milliseconds of the most recent run on this instance, overwritten by each run.
        /// </summary>
        public long ExecutionTime { get; set; } = 0;
        public GenOrchestrator(GeneratorCacheProvider cacheProvider)
        {
            _processorCache = cacheProvider;
        }
        /// <summary>
        /// Only the generic overload also needs resultCallback.
        /// </summary>
        public async Task Run<T>(GenParams args
                                , Action<Guid> retrieveGenerationId
                                , Action<ProgressCallBackEvent>? progressCallback
                                , Action<ErrorCallBackEvent>? errorCallback
                                , Action<T> resultCallback)
        {
            await RunInternal(args, retrieveGenerationId, progressCallback, errorCallback, async (processor, token) =>
            {
                // The handler is declared before it is assigned so that the lambda can refer to
                // itself and unsubscribe.
                EventHandler<ResultCallBackEvent<T>> resultHandler = null!;

                // It unsubscribes before forwarding, so only the first ResultGenerated raised
                // reaches resultCallback.
                resultHandler = (sender, e) =>
                {
                    ((ResultGeneratorBase<T>)processor!).ResultGenerated -= resultHandler;
                    resultCallback(e.Result);
                };

                // A generator that is not ResultGeneratorBase<T> for this T is never executed; an
                // error event is reported instead.
                var resultProcessor = processor as ResultGeneratorBase<T>;
                if (resultProcessor is not null)
                {
                    resultProcessor.ResultGenerated += resultHandler;
                    await processor.Execute(args, token);
                }
                else
                {
                    errorCallback?.Invoke(new ErrorCallBackEvent
                    {
                        Processor = processor!.GetType().Name,
                        Message = "Unexpected processor type. Cannot retrieve result."
                    });
                }
            });
        }
        public async Task Run(GenParams args
                                , Action<Guid> retrieveGenerationId
                                , Action<ProgressCallBackEvent>? progressCallback
                                , Action<ErrorCallBackEvent>? errorCallback)
        {
            await RunInternal(args, retrieveGenerationId, progressCallback, errorCallback, async (processor, token) =>
            {
                await processor.Execute(args, token);
            });
        }

        /// <summary>
        /// validateArgs runs outside the try, so invalid arguments throw to the caller instead of
        /// reaching errorCallback.
        /// </summary>
        private async Task RunInternal(GenParams args
                                   , Action<Guid> retrieveGenerationId
                                   , Action<ProgressCallBackEvent>? progressCallback
                                   , Action<ErrorCallBackEvent>? errorCallback
                                    , Func<IGenerator, CancellationToken, Task> executeAction)
        {
            validateArgs(args);

            // If no generator is found, the method returns before an id is created, so
            // retrieveGenerationId is not called.
            if (!_processorCache.GetGenerator(args.version, args.module, args.action, out var processor))
            {
                errorCallback?.Invoke(new ErrorCallBackEvent
                {
                    Code = "NotFound",
                    Message = $"Error: Processor for dataset type {args.module} not found.",
                });

                return;
            }

            var guid = _processorCache.AddGenerator(processor!);

            // The id is given to the caller before execution starts, so the caller can cancel
            // while the generator runs.
            retrieveGenerationId(guid);

            var stopwatch = Stopwatch.StartNew();
            // Execute the process
            try
            {
                // progressCallback is optional in the signature and is only called when supplied.
                progressCallback?.Invoke(new ProgressCallBackEvent
                {
                    Processor = processor!.GetType().Name,
                    Message = ""
                });

                //Attach callback methods to  convert the callback with target callback format
                processor!.ProgressChanged += (sender, message) => progressCallback?.Invoke(message);
                processor.ErrorOccurred += (sender, exception) => errorCallback?.Invoke(exception);

                // Execute the process
                stopwatch.Start();
                // The token comes from the registration just added, so CancelGeneratorProcess with
                // this id cancels this run.
                await executeAction(processor, _processorCache.GetCancellationToken(guid));


                // Execution may return before the work ends, so this loop spins on HasCompleted
                // and blocks until the generator sets it.
                while (!processor.HasCompleted)
                {
                    //Busy wait.
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup callbacks, from execution or from the generator's
                // events all end up here as an "Internal Exception" error.
                errorCallback?.Invoke(new ErrorCallBackEvent
                {
                    Message = $"Error: {ex.Message}",
                    Code = ("Internal Exception"),
                    StackTrace = ex.StackTrace,
                });
            }
            finally
            {
                stopwatch.Stop();
                // ElapsedMilliseconds is recorded on failure as well as success.
                ExecutionTime = stopwatch.ElapsedMilliseconds;

                //Always remove the processor from the list regardless of the success or failure
                _processorCache.RemoveGenerator(guid);
            }
        }
        /// <summary>
        /// An unknown or already removed id is ignored by the provider.
        /// </summary>
        public void CancelGeneratorProcess(Guid processId)
        {
            _processorCache.CancelGenerator(processId);
        }
        /// <summary>
        /// Whitespace-only module or action counts as missing. Version is not checked here, but it
        /// is part of the lookup key.
        /// </summary>
        private void validateArgs(GenParams args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            if (string.IsNullOrWhiteSpace(args.module))
                throw new ArgumentNullException(nameof(args.module));

            if (string.IsNullOrWhiteSpace(args.action))
                throw new ArgumentNullException(nameof(args.action));
        }
    }
}
