/*
 * Looks up format rows by name in PQE_Formats.csv, which sits in the Data folder beside the
 * running assembly, for one name or a comma-separated list passed in the stratifiers parameter.
 * ParseArgs checks that this is the only parameter. Generate then hands its value to
 * GetStratifierCodeList on a thread-pool thread. That method raises the result event with the
 * matching rows, or the error event with only the exception message and stack trace.
 */
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Common;
using System;
using DalvoVik.Generator.Infrastructure.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvoVik.Generator.Common.QIFormats;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System.Reflection;

namespace MelleRa.Reports
{
    [Generator("PQE", "getstratifiercodelist")]
    public class StratifierCodeList : ResultGeneratorBase<List<QIFormat>>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            var stratifiers = args.parameters["stratifiers"];
            await Task.Run(() => GetStratifierCodeList(stratifiers));
        }
        private void GetStratifierCodeList(string stratifiers)
        {
            try
            {

                string csvFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "PQE_Formats.csv");
                List<QIFormat> csvOutput = new List<QIFormat>();
                List<QIFormat> resultsCsv = QIFormatsProvider.GetCSVResource(csvFilePath);

                // Names are compared exactly and are not trimmed, so "A, B" looks for "A" and "
                // B". A name listed twice adds its rows twice. Output follows the order of the
                // requested names, then the order of rows in the CSV.
                if (stratifiers.Contains(","))
                {
                    var strats = stratifiers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var stratValue in strats)
                    {
                        csvOutput.AddRange(resultsCsv.Where(p => p.Name == stratValue).ToList());
                    }
                }
                else
                {
                    // With no comma, the whole string is compared as one name.
                    csvOutput.AddRange(resultsCsv.Where(p => p.Name == stratifiers).ToList());
                }

                OnResultGenerated(new ResultCallBackEvent<List<QIFormat>>
                {
                    Result = csvOutput
                });
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Message = ex.Message,
                    StackTrace = ex.StackTrace
                });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
            // Exactly one parameter is accepted and it must be named stratifiers, so an extra key
            // is rejected even when stratifiers is present.
            if (args.parameters.Count != 1)
            {
                throw new ArgumentException("Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("stratifiers"))
            {
                throw new ArgumentException("Error: A list of stratifiers was not provided");
            }
        }
    }
}
