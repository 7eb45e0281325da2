/*
 * Adds a typed ResultGenerated event to GeneratorBase, which subclasses raise through
 * OnResultGenerated; raising it with no subscribers does nothing.
 */
using DalvoVik.Generator.Infrastructure.Models.Events;

namespace DalvoVik.Generator.Common;

public abstract class ResultGeneratorBase<T> : GeneratorBase
{
    public event EventHandler<ResultCallBackEvent<T>> ResultGenerated;

    protected virtual void OnResultGenerated(ResultCallBackEvent<T> e)
    {
        ResultGenerated?.Invoke(this, e);
    }
}
