/*
 * Builds SQLite context options from the global connection string and tests whether the options
 * table holds rows.
 */
using DalvoVik.Database;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace DalvoVik.Business.Helper
{
	public class ProgramOptionHelper
	{
		/// <summary>
		/// Each call builds new options, from which callers create their own context.
		/// </summary>
		public static DbContextOptions<QIContext> GetDBContextOption()
		{
			var optionsBuilder = new DbContextOptionsBuilder<QIContext>().UseSqlite(Global.ConnectionString);
			return optionsBuilder.Options;
		}

		public static bool DoesDatabaseExist(QIContext context)
		{
			// Checks whether the database file holds any QiOptions rows.
			return context.QiOptions.Any();
		}
	}
}
