/*
 * Runs a generator through a fixed sequence in Execute: a cancellation check, an empty progress
 * message, the subclass's ParseArgs, the empty PreGeneration, the subclass's Generate, then
 * PostGeneration. Any exception thrown along the way, including cancellation, is caught and passed
 * to ErrorOccurred subscribers instead of being rethrown, so callers learn of failure only through
 * that event. The finally block always sends one more empty progress message and sets
 * HasCompleted, whether the run succeeded or not. Every event carries the concrete subclass's type
 * name as its processor name.
 */
using DalvoVik.Generator.Infrastructure.Interfaces;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;

namespace DalvoVik.Generator.Common;

public abstract class GeneratorBase : IGenerator
{
    // supporting members
    protected readonly string processorName;

    // constructor
    protected GeneratorBase()
    {
        HasCompleted = false;
        // GetType returns the runtime subclass, so a derived generator's events carry its own
        // class name and not the base class name.
        processorName = GetType().Name;
    }

    // public event to support progress bar
    public event EventHandler<ProgressCallBackEvent> ProgressChanged;
    // public event to support error handling
    public event EventHandler<ErrorCallBackEvent> ErrorOccurred;

    #region Properties
    /// <summary>
    /// Execute sets this to true in its finally block, so true means the run ended, not that it
    /// succeeded; ErrorOccurred is the only signal of failure.
    /// </summary>
    public bool HasCompleted { get; set; }
    #endregion


    #region Abstract Methods
    /// <summary>
    /// The ref parameter lets a subclass replace the GenParams instance; Execute then passes the
    /// replaced value on to PreGeneration and Generate.
    /// </summary>
    public abstract void ParseArgs(ref GenParams args);
    public abstract Task Generate(GenParams args, CancellationToken cancellationToken);
    #endregion


    #region Protected callback methods
    protected virtual void OnProgressChanged(ProgressCallBackEvent e)
    {
        ProgressChanged?.Invoke(this, e);
    }

    protected virtual void OnErrorOccurred(ErrorCallBackEvent e)
    {
        ErrorOccurred?.Invoke(this, e);
    }
    #endregion

    #region Public methods
    public async Task Execute(GenParams args, CancellationToken cancellationToken = default)
    {
        try
        {
            // A default token can never be cancelled, so the first test only skips it; a
            // pre-cancelled token throws here and ends up in the catch block below as an
            // ErrorOccurred event.
            if (cancellationToken != default && cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // reset progress before starting
            HandleProgressChange("");

            // parse args
            ParseArgs(ref args);

            // pre-generate
            PreGeneration(ref args);

            // actually generate the indicators
            await Generate(args, cancellationToken);

            // post generation
            await PostGeneration();
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the Task returned by Execute completes normally
            // even when generation failed.
            HandleException(ex);
        }
        finally
        {
            // reset before closing
            HandleProgressChange("");

            // set flag to completed
            HasCompleted = true;
        }
    }
    #endregion

    #region Protected Methods
    protected virtual void HandleProgressChange(string message)
    {
        // With no subscribers nothing is built or sent.
        if (ProgressChanged == null) return;
        ProgressChanged(this, new ProgressCallBackEvent
        { Processor = processorName, Message = message });
    }

    protected virtual void HandleException(Exception ex)
    {
        if (ErrorOccurred == null) return;
        // The message gains an "Error: " prefix unless it already starts with one in any letter
        // case: "disk full" becomes "Error: disk full", while "ERROR: bad row" stays as it is.
        ErrorOccurred(this, new ErrorCallBackEvent
        {
            Processor = processorName,
            Message = ex.Message.StartsWith("Error: ", StringComparison.InvariantCultureIgnoreCase) ? ex.Message : "Error: " +ex.Message,
            StackTrace = ex.StackTrace
        });
    }
    #endregion

    #region Internal Members
    internal void PreGeneration(ref GenParams args)
    {
    }

    internal async Task PostGeneration()
    {
        await Task.CompletedTask;
    }
    #endregion

    // supporting definitions
    public delegate void ReportProgress(object sender, ProgressCallBackEvent args);
}
