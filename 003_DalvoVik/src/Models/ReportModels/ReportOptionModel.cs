/*
 * Report option shapes: Category places an indicator in a two-level grouping with module and
 * display names and an order, and Composite groups MeasureIndicator entries under a selectable
 * name.
 */
namespace DalvoVik.Models.ReportModels
{
    public class Category
    {
        public string indicatorNumber { get; set; }
        public string level1 { get; set; }
        public string level2 { get; set; }
        public string moduleDesc { get; set; }
        public string moduleName { get; set; }
        public string displayName { get; set; }
        public int displayOrder { get; set; }
    }

    public class Composite
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
        public List<MeasureIndicator> Indicators { get; set; }
    }
}
