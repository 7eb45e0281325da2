/*
 * Declares one parameterless Get method that returns a string.
 */
namespace DalvoVik
{
    public interface IAHRQSessionIdProvider
    {
        string Get();
    }
}
