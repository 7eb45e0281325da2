/*
 * A data type name and the modules it supports.
 */
namespace DalvoVik.Models
{
    public class QiDataType
    {
        public string Name { get; set; }
        public List<string> Modules { get; set; }
    }
}
