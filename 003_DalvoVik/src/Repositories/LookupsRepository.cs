/*
 * Reads lookup rows from SQLite through a context of its own, fetching one row by category name,
 * the whole table, or rows filtered by data type.
 */
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Repositories
{
    public class LookupsRepository
    {
        private readonly QIContext _context;

        public LookupsRepository()
        {
            var optionsBuilder = new DbContextOptionsBuilder<QIContext>();
            optionsBuilder.UseSqlite(Global.ConnectionString);
            var options = optionsBuilder.Options;

            _context = new QIContext(options);
        }

        /// <summary>
        /// Returns only the first row of that category, or null; any further rows of the same
        /// category are not returned.
        /// </summary>
        public Lookups GetByCategoryName(string name)
        {
            return _context.Lookups.FirstOrDefault(x=>x.LookupCategoryName == name);
        }

        public IEnumerable<Lookups> GetAll()
        {
            return _context.Lookups.ToList();
        }

        /// <summary>
        /// Loads the entire table into memory and filters by DataType there rather than in the
        /// database query.
        /// </summary>
        public IEnumerable<Lookups> GetAll(string dataType)
        {
            return _context.Lookups.ToList().FindAll(x => x.DataType == dataType).ToList();
        }

    }
}
