/*
 * Form-bound upload request carrying the uploaded file, its data type, whether to append, and an
 * automation input path.
 */
using Microsoft.AspNetCore.Http;

namespace DalvoVik.Models
{
    public class FileModel
    {
        public string fileName { get; set; }
        public IFormFile file { get; set; }
        public string dataType { get; set; }
        public bool isAppend { get; set; }
        public string automationInputFilePath { get; set; }
    }
}
