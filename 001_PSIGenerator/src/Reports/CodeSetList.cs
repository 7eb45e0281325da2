/*
 * Looks up one or more code names in two CSV data files in the Data folder beside the assembly. It
 * gets a set-name description for the whole code name and every format entry whose Name matches.
 * Both results are serialized together into one JSON string and returned through the result event,
 * and any exception becomes an error event instead.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Common.QIFormats;
using DalvoVik.Generator.Common.SetNewDescriptions;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Generator.Infrastructure.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;


namespace PSIGenerator.Reports
{
	[GeneratorAttribute("PSI", "getcodelist")]
	public class CodeSetList : ResultGeneratorBase<string>
	{
		public override async Task Generate(GenParams args, CancellationToken cancellationToken)
		{
			string codename = args.parameters["codename"];
			await Task.Run(() => GetCodeSetList(codename));
		}

		/// <summary>
		/// Contains no awaits, so it runs synchronously inside the Task.Run started by Generate.
		/// </summary>
		private async Task GetCodeSetList(string codename)
		{
			try
			{
				var setNameFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "Set_Name_Description.csv");
				var setNameDescription = new SetNameDescriptionsProvider(setNameFilePath).GetDescription(codename);

				var formatsFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "PSI_Formats.csv");

				var outList = new List<QIFormat>();
				var qiFormatList = QIFormatsProvider.GetCSVResource(formatsFilePath);
				// A comma-separated code name is split and matched piece by piece, so "A,B" yields
				// all formats named A followed by all named B. A name listed twice adds its
				// formats twice. Matching is exact and case-sensitive. The description lookup
				// above always receives the unsplit string.
				if (codename.Contains(","))
				{
					var fmts = codename.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (var fmtValue in fmts)
						outList.AddRange(qiFormatList.Where((QIFormat p) => p.Name == fmtValue).ToList());
				}
				else
					outList.AddRange(qiFormatList.Where((QIFormat p) => p.Name == codename).ToList());
				// The result is one JSON object with SetNameDescription and QIFormats, as the host reads it; no matches
				// give an empty list, not an error.
				OnResultGenerated(new ResultCallBackEvent<string> { Result = JsonConvert.SerializeObject(new { SetNameDescription = setNameDescription, QIFormats = outList }) });
			}
			catch (Exception ex)
			{
				OnErrorOccurred(new ErrorCallBackEvent { Message = ex.Message, StackTrace = ex.StackTrace });
			}
		}

		/// <summary>
		/// Exactly one parameter, "codename", is accepted.
		/// </summary>
		public override void ParseArgs(ref GenParams args)
		{
			if (args.parameters.Count != 1)
			{
				throw new ArgumentException("Error: Invalid number of arguments.");
			}
			if (!args.parameters.ContainsKey("codename"))
			{
				throw new ArgumentException("Error: Code name was not provided");
			}
		}
	}
}
