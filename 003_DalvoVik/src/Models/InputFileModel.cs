/*
 * Adds a size and a folder key to the stored InputFile record for display.
 */
using DalvoVik.Database.Models;

namespace DalvoVik.Models
{
    public class InputFileModel : InputFile
    {
        /// <summary>
        /// Copies only the listed InputFile fields; SizeInMb comes back zero and FolderKey null, so
        /// callers fill them in afterwards when needed.
        /// </summary>
        public static InputFileModel Map(InputFile inputFile)
        {
            return new InputFileModel
            {
                IsCurrent = inputFile.IsCurrent,
            AddedBy = inputFile.AddedBy,
            AddedDate = inputFile.AddedDate,
            DataType = inputFile.DataType,
            FolderKey = null,
            Key = inputFile.Key,
            Name = inputFile.Name,
            Path = inputFile.Path,
            SizeInMb = decimal.Zero
            };
        }

        public decimal SizeInMb { get; set; }
       
        public string FolderKey { get; set; }
    }
}
