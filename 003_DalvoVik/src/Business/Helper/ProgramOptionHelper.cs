using DalvoVik.Database;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Business.Helper
{
	public class ProgramOptionHelper
	{
		public static DbContextOptions<QIContext> GetDBContextOption()
		{
			var optionsBuilder = new DbContextOptionsBuilder<QIContext>().UseSqlite(Global.ConnectionString);
			return optionsBuilder.Options;
		}

		public static bool DoesDatabaseExist(QIContext context)
		{
			// Counts only QiOptions rows already tracked by this context, not rows in the database
			// file.
			return context.QiOptions.Local.Count != 0;
		}
	}
}
