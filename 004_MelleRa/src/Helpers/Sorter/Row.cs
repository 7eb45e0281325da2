/*
 * Holds one line of text together with an int named StreamReader.
 */
namespace MelleRa.Helpers.Sorter
{
    struct Row
    {
        public string Value { get; set; }

        public int StreamReader { get; set; }
    }
}
