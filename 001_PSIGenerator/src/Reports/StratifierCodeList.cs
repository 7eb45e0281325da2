/*
 * Looks up format entries for the requested stratifier names in Data/PSI_Formats.csv beside the
 * executing assembly and returns them through OnResultGenerated. Generate takes the single
 * stratifiers parameter required by ParseArgs and runs the lookup on a worker task; any failure is
 * reported through OnErrorOccurred instead of being thrown.
 */
using System.Reflection;
using DalvoVik.Generator.Common;
using QIFormats = DalvoVik.Generator.Common.QIFormats;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "getstratifiercodelist")]
    public class StratifierCodeList : ResultGeneratorBase<List<QIFormats.QIFormat>>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            var stratifiers = (args.parameters["stratifiers"]);
            // The cancellation token is not passed on, so the lookup cannot be cancelled.
            await Task.Run(() => GetStratifierCodeList(stratifiers));
        }

        private void GetStratifierCodeList(string stratifiers)
        {
            try
            {
                string dataFarFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "PSI_Formats.csv");
                List<QIFormats.QIFormat> formatoutput = new List<QIFormats.QIFormat>();
                List<QIFormats.QIFormat> qiCodeList = QIFormats.QIFormatsProvider.GetCSVResource(dataFarFilePath);
                // Names are matched exactly and untrimmed, so "A, B" looks for " B"; results
                // follow the request order, a name asked for twice adds its entries twice, empty
                // entries are skipped, and unknown names add nothing, leaving an empty list if
                // none match.
                if (stratifiers.Contains(","))
                {
                    string[] stratifiersValues = stratifiers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var stratValue in stratifiersValues)
                    {
                        formatoutput.AddRange(qiCodeList.Where(p => p.Name == stratValue).ToList());
                    }
                }
                else
                {
                    formatoutput.AddRange(qiCodeList.Where(p => p.Name == stratifiers).ToList());
                }

                OnResultGenerated(new ResultCallBackEvent<List<QIFormats.QIFormat>>()
                {
                    Result = formatoutput
                });

            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ErrorCallBackEvent() { Message = ex.Message, StackTrace = ex.StackTrace });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
            // Exactly one parameter is accepted.
            if (args.parameters.Count != 1)
            {
                throw new System.ArgumentException("Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("stratifiers"))
            {
                throw new System.ArgumentException("Error: A list of stratifiers was not provided");
            }
        }
    }
}
