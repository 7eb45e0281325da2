/*
 * Both members are negative, so neither overlaps zero or positive values.
 */
namespace DalvoVik.Business
{
    public enum LookUpValType {  ExcludefromDataset = -2, Missing = -1 };
}
