/*
 * Verifies an input file before import by tallying how many rows have each column count, then
 * checking those counts against the current mapping. CreateFileReader supplies a CSV reader, and
 * ProcessFile drives its LoopThroughFile. ProcessRow takes one row at a time. It counts the row
 * under its column count and widens the minCols/maxCols range that CheckDuplicateInHeaderRow later
 * relies on. FinishWithFile logs the tally built by VarCountsString.
 */
using DalvoVik.Business.FileFormats;
using DalvoVik.Business.FileImportProcess.FileFormats;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DalvoVik.Business.FileImportProcess
{
	public class AwsVerifyFile : FileReader
	{
		private Global Global;
		private TelemetryLogger _telemetryLogger;
		public string FirstRow { get; private set; }
		public string MinMax { get; private set; }
		public string MostFrequent { get; private set; }
		public string VarCountMessage
		{
			get {
				return VarCountsString();
			}
		}
		private bool SkipRead = false;
		/// <summary>
		/// Caps the too-many-columns message at 20 rows; later oversized rows are still clamped and
		/// counted without a message.
		/// </summary>
		private int numTimesToShowTooManyErrMsg = 20;
		/// <summary>
		/// These start at opposite extremes so that the first row processed sets both the narrowest
		/// and the widest seen width.
		/// </summary>
		private int minCols = Global.MAXCOLS;
		private int maxCols = 0;

		public AwsVerifyFile(SessionConfig sessionConfig, Global global, TelemetryLogger telemetryLogger)
			: base(sessionConfig, global, telemetryLogger)
		{
			_sessionConfig = sessionConfig;
			Global = global;
			_telemetryLogger = telemetryLogger;
		}

		protected override CFileReader CreateFileReader(SessionConfig sessionConfig)
		{
			string filename = sessionConfig.GetConfigValue("InputFile");
			// Only CSV input gets a reader; any other file type yields null.
			switch (Mapping.GetFileType(filename))
			{
				case FileType.CSV:		return new ReadCSV(sessionConfig, this, filename, Global);
			}
			return null;
		}

		protected override bool ProcessFile(CFileReader reader)
		{
			try
			{
				int minCols = 0, maxCols = 0;

				if (this.SkipRead == null || SkipRead == false)
				{
					Logger.Log("    Looping through the file.", Global);
					reader.LoopThroughFile();
					// Errors raised while looping stop verification, and a comma problem adds its
					// own user message first.
					if (Global.HasErrors)
					{
						if (someRowsHasCommaValue)
						{
							string mssg = "Your data has comma(s) in your input file. The system won’t accept values with comma(s) hence your file cannot be processed. \nSee the session log for details on the rows with this issue.";
							Global.SetError(mssg);
						}

						return false;
					}

					// Find the most frequent column count and the largest column count
					for (int i = 1; i < rowsWithColCount.Length; i++)
					{
						// Picks the most frequent column count, with ties going to the larger
						// count because of >=, and tracks the largest count seen. Example: counts
						// 0,0,5,5,1 for widths 0 to 4 end with minCols 3 and maxCols 4.
						if (rowsWithColCount[i] >= rowsWithColCount[minCols])
							minCols = i;
						if (rowsWithColCount[i] > 0)
							maxCols = i;
					}
				}
				else
				{
					Logger.Log("    Skipping read of file in VerifyFile()", Global);
				}

				// The warning depends on a flag set in ProcessRow, so it is checked even when
				// reading was skipped.
				if (someRowsWereTruncated)
				{
					string warning = "One or more records in your input file have more than " + Global.MAXCOLS +
						" columns.\nOnly the first " + Global.MAXCOLS + " columns can be read. \nPlease upload a new file with less than " + Global.MAXCOLS + " columns to resolve this issue. \nSee the session log for details on the rows with this issue.";
					Global.SetWarning(warning);
				}

				Mapping current_Mapping = Global.CurrentMapping;

				string[] headings = new string[0];
				// Headings are read only when the mapping says the first row holds names;
				// otherwise headings stays empty, and the ByName check below changes nothing.
				if (current_Mapping != null && current_Mapping.firstRowIsColumnHeadings)
				{
					headings = reader.ReadColumnNamesFromFile();
					_sessionConfig.AddOrUpdateConfig("InputFileColumnNames", Newtonsoft.Json.JsonConvert.SerializeObject(headings));
				}

				int minNumCols = 0;

				if (current_Mapping != null && current_Mapping.IsValid)
					minNumCols = current_Mapping.NumCols();

				if (current_Mapping != null)
				{
					if (current_Mapping.MappingType == MappingType.ByPosition)
						if (minNumCols > minCols) minCols = minNumCols > maxCols ? minNumCols : maxCols;
					if (current_Mapping.MappingType == MappingType.ByName)
					{
						if (minCols < headings.Length) minCols = headings.Length;
					}
				}

				return true;
			}
			catch (Exception e)
			{
				// The HTML version becomes the user-facing error, while the plain text with the
				// exception goes to the log and to telemetry.
				var theMessage =
@"
<p>
  An unexpected error occurred while processing the input file. The import process has been aborted. 
  Review the session log for more information.
</p>
<p>
  Additional information: 
  <blockquote>
    " + e.Message + @"
  </blockquote>
</p>";

				Logger.ShowError(
					"An unexpected error occurred while processing the input file. The import process has been aborted. " +
					"Review the session log for more information.",
					e, Global);
				Global.SetError(theMessage);
				_telemetryLogger.LogErrorTelemetry(e);
				return false;
			}
			finally
			{
			}
		}

		public override void ProcessRow(int row_number, string[] vals, int numvals)
		{
			rowsRead++;
			if (row_number == 1)
			{
				FirstRow = numvals.ToString() ?? "";
			}

			// Oversized rows are counted under MAXCOLS so that the width index stays bounded.
			if (numvals > Global.MAXCOLS)
			{
				if (numTimesToShowTooManyErrMsg > 0)
				{
					Logger.ShowError(
						$"Too many columns ({numvals}) in row {row_number}. Ignoring those beyond {Global.MAXCOLS}.",
						Global);
					someRowsWereTruncated = true;
					// On the last allowed message, a notice says no more will follow.
					if (numTimesToShowTooManyErrMsg == 1)
						Logger.ShowError("This message will not be printed again.", Global);
					numTimesToShowTooManyErrMsg--;
				}
				numvals = Global.MAXCOLS;
			}
			rowsWithColCount[numvals]++;
			// Zero marks a width not yet seen, so only the first row with that width is recorded.
			if (firstRowWithColCount[numvals] == 0)
				firstRowWithColCount[numvals] = row_number;

			if (numvals > maxCols) maxCols = numvals;
			if (numvals < minCols) minCols = numvals;
		}

		public override string[] CheckDuplicateInHeaderRow(string[] vals)
		{
			// Returns nothing when no rows were counted or when the header is narrower than the
			// widest row.
			if (vals == null || vals.Length == 0 || maxCols == 0 || vals.Length < maxCols)
				return new string[0];
			else
			{

				List<string> vals2 = new List<string>();
				for (int i = 0; i < maxCols; i++)
				{
					for (int j = i + 1; j < maxCols; j++)
					{
						// Compares every pair among the first maxCols entries, and two nulls count
						// as equal. Example: a,b,a,a adds a three times, and Distinct returns just
						// a.
						if (vals[i] == null && vals[j] == null || vals[i] == vals[j])
						{
							vals2.Add(vals[i]);
						}
					}
				}
				return vals2.Distinct().ToArray();
			}
		}

		public override void FinishWithFile()
		{
			Logger.Log(VarCountMessage, Global);
		}

		private string VarCountsString()
		{
			string vc = "Row Counts for each # of Columns\n\n";
			vc += "\tColumns\tRows\tFirst Row\n";
			// Lists only widths that occur, one tab-separated line each with the row count and the
			// first row number.
			for (int i = 0; i < Global.MAXCOLS; i++)
				if (rowsWithColCount[i] > 0)
					vc += "\t" + i + "\t" + rowsWithColCount[i] + "\t" + firstRowWithColCount[i] + "\n";
			return vc;
		}
	}
}
