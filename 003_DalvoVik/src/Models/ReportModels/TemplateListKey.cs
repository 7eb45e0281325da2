/*
 * Pairs a CmspsiTemplate with a CustomTemplate in one object.
 */
namespace DalvoVik.Models.ReportModels
{
    public class TemplateListKey
    {
        public CmspsiTemplate cmspsi { get; set; }
        public CustomTemplate custom { get; set; }
    }
}
