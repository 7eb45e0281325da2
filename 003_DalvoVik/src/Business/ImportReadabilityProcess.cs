/*
 * Runs a readability check of the session's input file on an AwsVerifyFile object and reports on
 * it. StartFileReadabilityValidation creates that object in a static field shared by all instances
 * of this class. GetReadabilityProgress, CancelReadabilityValidation and GetReadabilityStats all
 * read that field, so they need a start call first and always see the most recent run.
 */
using DalvoVik.Business.FileImportProcess;
using DalvoVik.Models;
using System;

namespace DalvoVik.Business
{
    [DalvoVik.Attributes.DalvoVikService]
    public class ImportReadabilityProcess
    {
        private SessionConfig _sessionConfig;
        private readonly Global Global;
        private readonly TelemetryLogger _telemetryLogger;
        private static AwsVerifyFile awsVerifyFile;
        public ImportReadabilityProcess(SessionConfig sessionConfig, Global global, TelemetryLogger telemetryLogger)
        {
            _sessionConfig = sessionConfig;
            Global = global;
            _telemetryLogger = telemetryLogger;
        }

        /// <summary>
        /// Requires the InputFile config value and Global.CurrentMapping; if either is missing, it
        /// returns an Error result with a message and starts nothing. When readEntireFile is false,
        /// the checker is created but its run thread is not started. Exceptions are logged, and the
        /// result is returned as it stands.
        /// </summary>
        public QIBase StartFileReadabilityValidation(bool readEntireFile)
        {
            var result = new QIBase();
            try
            {
                result.ClearResults(Global);

                if (_sessionConfig.GetConfigValue("InputFile") == null)
                {
                    result.ResultCode = EResultCode.Error;
                    result.Message = "The global.options.SelectedInputFilename must be set prior to calling this service.";
                    return result; ;
                }

                if (Global.CurrentMapping == null)
                {
                    result.ResultCode = EResultCode.Error;
                    result.Message = "The global.CurrentMapping must be set prior to calling this service.";
                    return result; ;
                }

                // Replaces any earlier checker, so later progress, cancel and stats calls follow
                // this one.
                awsVerifyFile = new AwsVerifyFile(_sessionConfig, Global, _telemetryLogger);
                if (readEntireFile) awsVerifyFile.KickOffRunThread(null, null);

                result.ProcessResults(Global);

            }
            catch (Exception e)
            {
                Logger.ShowError("Error starting readability validation", e, Global); 
                _telemetryLogger.LogErrorTelemetry(e);
            }

            return result;
        }



        public ImportProgressModel GetReadabilityProgress()
        {
            var progressModel = new ImportProgressModel();

            try
            {
                var percentageProgress = 0.0;

                if (awsVerifyFile.Reader != null)
                {
                    // A reader at 100% is reported as 99 until isNextEnable is set, so progress
                    // never shows complete before the checker allows the next step. For example,
                    // 100 with isNextEnable false gives 99, 100 with it true gives 100, and 57
                    // stays 57.
                    percentageProgress =
                        awsVerifyFile.Reader.PercentProcessed == 100 ?
                        !awsVerifyFile.isNextEnable ?
                        99 : awsVerifyFile.Reader.PercentProcessed :
                        awsVerifyFile.Reader.PercentProcessed;
                }


                // Throws if no run has started; the catch then returns zeros.
                progressModel.KiloBytesProcessed = awsVerifyFile.Reader?.BytesProcessed / 1024;
                progressModel.RowsProcessed = awsVerifyFile.Reader?.RowsRead ?? 0;
                progressModel.PercentProcessed = percentageProgress;
                // Sizes are divided by 1024 to give kilobytes, and with no reader the total is 0.
                progressModel.KiloBytesTotal = awsVerifyFile.Reader?.FileSizeInBytes / 1024 ?? 0;

            }
            catch (Exception e)
            {
                // On any failure the caller gets zero progress, and the error is logged and shown.
                progressModel.RowsProcessed = 0;
                progressModel.PercentProcessed = 0;
                progressModel.KiloBytesTotal = 0;
                Logger.ShowError("", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
            }

            progressModel.ProcessResults(Global);

            return progressModel;
        }


        internal void CancelReadabilityValidation()
        {
            awsVerifyFile.CancelThreadProcess();
        }

        /// <summary>
        /// Copies the first row, min/max values, most frequent values and variable-count message
        /// from the current checker, and marks the result OK.
        /// </summary>
        internal ImportReadabilityStatsModel GetReadabilityStats()
        {
            var statsModel = new ImportReadabilityStatsModel();

            statsModel.FirstRow = awsVerifyFile.FirstRow;
            statsModel.MinMax = awsVerifyFile.MinMax;
            statsModel.MostFrequent = awsVerifyFile.MostFrequent;
            statsModel.VarCountMessage = awsVerifyFile.VarCountMessage;
            statsModel.ResultCode = EResultCode.OK;
            
            return statsModel;
        }
    }
}
