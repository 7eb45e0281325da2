/*
 * Starts a crosswalk preparation run on a shared PrepareCrosswalkFile, reports its progress while
 * it runs, and cancels it. StartPrepare clears the results held in Global before it kicks off the
 * run thread. GetPrepareCrosswalkProgress polls the file's Reader for byte, row and percent
 * counts, and fills zeros while no Reader exists.
 */
using DalvoVik.Business.FileImportProcess;
using DalvoVik.Models;
using System;

namespace DalvoVik.Business
{
    public class PrepareCrosswalkProcess
    {
        PrepareCrosswalkFile _prepareCrosswalkFile;
        Global Global;

        public PrepareCrosswalkProcess(PrepareCrosswalkFile prepareCrosswalkFile,Global global)
        {
            _prepareCrosswalkFile= prepareCrosswalkFile;
            Global = global; 
        }

        public bool StartPrepare()
        {
            QIBase qiBase = new QIBase();
            qiBase.ClearResults(Global);
          
            _prepareCrosswalkFile.KickOffRunThread(null, null);
            return true;
        }

        public ImportProgressModel GetPrepareCrosswalkProgress()
        {
            ImportProgressModel importProgress = new ImportProgressModel();

            try
            {
            
                double FilePercentage = 0;
                if (_prepareCrosswalkFile.Reader != null)
                {
                    // A reading of 100 percent is shown as 99 until isNextEnable is set, so
                    // reaching the end of the file alone does not show completion; for example,
                    // Reader at 100 with isNextEnable false reports 99.
                    FilePercentage = _prepareCrosswalkFile.Reader.PercentProcessed == 100 ? !_prepareCrosswalkFile.isNextEnable ? 99 : (double)_prepareCrosswalkFile.Reader.PercentProcessed : (double)_prepareCrosswalkFile.Reader.PercentProcessed;
                }
                importProgress.KiloBytesProcessed = _prepareCrosswalkFile.Reader == null ? 0 : _prepareCrosswalkFile.Reader.BytesProcessed / 1024;
                importProgress.RowsProcessed = _prepareCrosswalkFile.Reader == null ? 0 : _prepareCrosswalkFile.Reader.RowsRead;
                importProgress.PercentProcessed = _prepareCrosswalkFile.Reader == null ? 0 : FilePercentage;
                importProgress.KiloBytesTotal = _prepareCrosswalkFile.Reader == null ? 0 : _prepareCrosswalkFile.Reader.FileSizeInBytes / 1024;
            }
            catch (Exception ex)
            {
                // On any error the counts are zeroed and the error is logged, and ProcessResults
                // still runs below.
                importProgress.RowsProcessed = 0;
                importProgress.PercentProcessed = 0;
                importProgress.KiloBytesTotal = 0;
                Logger.ShowError("", ex, Global);
            }

            importProgress.ProcessResults(Global);

            return importProgress;
        }

        public object Cancel()

        {
            // The success field is true whatever CancelThreadProcess returns; its own value goes
            // in result.
            return new { success = true, result = _prepareCrosswalkFile.CancelThreadProcess() };
        }
    }
}
