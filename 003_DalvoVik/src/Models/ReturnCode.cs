namespace DalvoVik.Models
{
    /// <summary>
    /// Success is 0. Failures are nonzero, and only invalid parameters is negative.
    /// </summary>
    public enum ReturnCode  // return codes for the apis
    {
        InvalidParameters = -1,
        Success = 0,
        UnspecifiedError = 1,
        FileNotFound = 2,
        CompatibilityError = 3
    }
}
