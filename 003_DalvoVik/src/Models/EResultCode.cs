/*
 * Error is zero, so it is this enum's default value.
 */
namespace DalvoVik.Models
{
    public enum EResultCode
    {
        Error = 0,
        OK = 1,
        Warning = 2
    }
}
