/*
 * Marker attribute for classes; it declares no members or settings.
 */
namespace DalvoVik.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    class DalvoVikServiceAttribute : Attribute
    {
    }
}
