/*
 * Checks a user-chosen input path and returns an InputFile that tells the screen whether to enable
 * its next button and what warning to show. SelectFile runs its checks in order (empty name,
 * missing file, invalid path characters, then ValidFile and the extension check) and returns at
 * the first failure. Only an IOException is caught, and it becomes a disabled result carrying the
 * exception message.
 */
using DalvoVik.Models.ReportModels;
using System;
using System.IO;
using System.Linq;

namespace DalvoVik.Business.FileImportProcess
{
    public class SelectInputFile
    {
        public InputFile SelectFile(string fname)
        {
            var fileName = fname;
            var warningMsg = "";
            bool nextBtnEnable = false;
            try
            {
                // An empty name returns a disabled result with no warning, so nothing is shown
                // before a file is picked.
                if (fileName.Equals(""))
                {
                    return new InputFile
                    {
                        inputFileName = fileName,
                        fileName = fileName,
                        nextBtnEnable = nextBtnEnable,
                        warningMsg = warningMsg
                    };
                }
                // Only the name part is shown back to the user; the full path goes in
                // inputFileName.
                var tmpfname = Path.GetFileName(fname);
                if (!File.Exists(fileName))
                {
                    warningMsg = "The selected file does not exist in the system.";
                    return new InputFile
                    {
                        inputFileName = fileName,
                        fileName = tmpfname,
                        nextBtnEnable = nextBtnEnable,
                        warningMsg = warningMsg
                    };
                }

                // This runs after the existence check, so it only sees paths that File.Exists
                // accepted.
                if (Path.GetInvalidPathChars().Any(c => fileName.Contains(c)))
                {
                    warningMsg = "File name has invalid special charaters";
                    return new InputFile
                    {
                        inputFileName = fileName,
                        fileName = tmpfname,
                        nextBtnEnable = nextBtnEnable,
                        warningMsg = warningMsg
                    };
                }

                // ValidFile trims the name and rejects a trailing backslash, so a path that
                // reaches here can still fail it.
                if (ValidFile(fileName))
                {
                    if (IsFileTypeValid(fileName))
                    {
                        nextBtnEnable = true;
                        return new InputFile
                        {
                            inputFileName = fileName,
                            fileName = tmpfname,
                            nextBtnEnable = nextBtnEnable,
                            warningMsg = ""
                        };
                    }
                    // For a wrong extension the full path is cleared while the display name is
                    // kept.
                    fileName = "";
                    warningMsg = "Please select a valid file of type .xls, .xlsx, .csv or .txt.";
                    return new InputFile
                    {
                        inputFileName = fileName,
                        fileName = tmpfname,
                        nextBtnEnable = nextBtnEnable,
                        warningMsg = warningMsg
                    };
                }
                else
                {
                    fileName = "";
                    warningMsg = "Please select a input file.";
                    return new InputFile
                    {
                        inputFileName = fileName,
                        fileName = fileName,
                        nextBtnEnable = nextBtnEnable,
                        warningMsg = warningMsg
                    };
                }
            }
            catch (IOException ex)
            {
                warningMsg = ex.Message;
                return new InputFile
                {
                    inputFileName = "",
                    nextBtnEnable = false,
                    warningMsg = warningMsg
                };
            }
        }

        /// <summary>
        /// Returns false for null, blank or whitespace names, a path ending in a backslash, or a
        /// file that does not exist. The checks run on the trimmed name.
        /// </summary>
        public static bool ValidFile(string fn)
        {
            if (fn == null)
                return false;
            fn = fn.Trim();
            if (fn.Equals("") || fn.EndsWith("\\") || !File.Exists(fn))
                return false;
            return true;
        }
        private bool IsFileTypeValid(string fileName)
        {
            var origFile = new FileInfo(fileName);
            var strExt = origFile.Extension.ToLower();

            // The extension is lower-cased first, so .CSV and .Csv pass too.
            return strExt == ".xls" || strExt == ".xlsx" || strExt == ".csv" || strExt == ".txt";
        }
    }
}
