
/*
 * Stores one setting value, named by SettingKey, for a data type, identified by an integer Key.
 */
namespace DalvoVik.Database.Models
{
    public class DataTypeSetting
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int Key { get; set; }
        
        public string DataType { get; set; }
        
        public string SettingKey { get; set; }

        public string Value { get; set; }
    }
}
