using DalvoVik.Database;
using DalvoVik.Database.Models;
using Newtonsoft.Json;
using System;
using System.Data.SQLite;
using System.Linq;
using System.Collections.Generic;

namespace DalvoVik.Business.FileImportProcess
{
	/// <summary>
	/// Gathers the column layout for loading a dataset, with diagnosis and procedure columns
	/// indexed by their number.
	/// </summary>
	public class DataLoaderConfiguration
	{
		public bool UseAprDrg;

		/// <summary>
		/// Flag indicating that NONE of the columns we are importing are
		/// POA columns.  If they are, we need to treat them differently
		/// but we don't know if that's happening until we parse them (because
		/// the can apparently come in as NULL, blank or some P-value).
		/// </summary>
		public bool NoPOA;

		public readonly IEnumerable<DatasetColumn> DatasetColumns;

		/// <summary>
		/// Array of columns, reordered so we don't have to figure out which is which at this point.
		/// </summary>
		public readonly DatasetColumn[] Columns;

		/// <summary>
		/// Very useful arrays, indices go 0 thru n (not used) per original code.
		/// </summary>
		public readonly DatasetColumn[] ProcedureColumns;
		public readonly DatasetColumn[] ProcedureDayColumns;
		public readonly DatasetColumn[] DiagnosisColumns;
		public readonly DatasetColumn[] DiagnosisPOAColumns;

		public readonly DatasetColumn DrgColumnInfo;
		public readonly int DrgColumnIndex;
		public readonly DatasetColumn DrgVerColumnInfo;
		public readonly int DrgVerColumnIndex;
		public readonly DatasetColumn MsdrgColumnInfo;

		public readonly DatasetColumn IcdVersionColumnInfo;

		/// <summary>
		/// Optional, set to -1 otherwise.
		/// </summary>
		public readonly int DYearColumnIndex;

		/// <summary>
		/// Optional, set to -1 otherwise.
		/// </summary>
		public readonly int DQtrColumnIndex;

		/// <summary>
		/// Optional, set to -1 otherwise.
		/// </summary>
		public readonly int MdcColumnIndex;

		public readonly DatasetColumn XRiskMortColumnInfo;

		public DataLoaderConfiguration(DataLoaderFile parent, DatasetColumn[] columns, IEnumerable<DatasetColumn> datasetColumns, Global Global)
		{
			this.DrgColumnInfo = parent.drgColumn;
			this.DrgColumnIndex = parent.drgColumnNum;
			this.DrgVerColumnInfo = parent.drgverColumn;
			this.DrgVerColumnIndex = parent.drgverColumnNum;
			this.MsdrgColumnInfo = parent.msdrgColumn;
			this.MdcColumnIndex = parent.mdcColumnNum;
			this.IcdVersionColumnInfo = parent.icdverColumn;
			this.DYearColumnIndex = parent.dyearColumn;
			this.DQtrColumnIndex = parent.dqtrColumn;
			this.MdcColumnIndex = parent.mdcColumnNum;
			// Null when no dataset column targets "XPR-DRG Risk of Mortality".
			this.XRiskMortColumnInfo = datasetColumns.FirstOrDefault(x => x.TargetColumn == "XPR-DRG Risk of Mortality");

			this.Columns = columns;

			this.DatasetColumns = datasetColumns;

			// Arrays are sized Max + 1 so number n sits at index n; index 0 is always left null.
			this.ProcedureDayColumns = new DatasetColumn[Global.OtherOptions.MaxProcs + 1];
			this.ProcedureColumns = new DatasetColumn[Global.OtherOptions.MaxProcs + 1];
			this.DiagnosisPOAColumns = new DatasetColumn[Global.OtherOptions.MaxDiags + 1];
			this.DiagnosisColumns = new DatasetColumn[Global.OtherOptions.MaxDiags + 1];

			for (int i = 0; i <= Global.OtherOptions.MaxProcs; i++)
			{
				ProcedureDayColumns[i] = null;
				ProcedureColumns[i] = null;
			}
			for (int i = 0; i <= Global.OtherOptions.MaxDiags; i++)
			{
				DiagnosisColumns[i] = null;
				DiagnosisPOAColumns[i] = null;
			}

			// Each column goes into only the first table whose number is in range, checked in the
			// order diagnosis, procedure, procedure day, POA. Numbers of zero or beyond the
			// maximum are ignored, and a repeated number keeps the later column.
			foreach (var field in columns)
				if (field.DxNum > 0 && field.DxNum <= Global.OtherOptions.MaxDiags)
					DiagnosisColumns[field.DxNum] = field;
				else if (field.PrNum > 0 && field.PrNum <= Global.OtherOptions.MaxProcs)
					ProcedureColumns[field.PrNum] = field;
				else if (field.PrDayNum > 0 && field.PrDayNum <= Global.OtherOptions.MaxProcs)
					ProcedureDayColumns[field.PrDayNum] = field;
				else if (field.DxPOANum > 0 && field.DxPOANum <= Global.OtherOptions.MaxDiags)
					DiagnosisPOAColumns[field.DxPOANum] = field;

		}
	}
}
