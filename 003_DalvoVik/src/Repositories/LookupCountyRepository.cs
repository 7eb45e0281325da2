/*
 * Reads county lookup rows from SQLite through its own context, either a single row matched on
 * FipsStCo or the whole table.
 */
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Repositories
{
    public class LookupCountyRepository
    {
        private readonly QIContext _context;

        public LookupCountyRepository()
        {
            var optionsBuilder = new DbContextOptionsBuilder<QIContext>();
            optionsBuilder.UseSqlite(Global.ConnectionString);
            var options = optionsBuilder.Options;

            _context = new QIContext(options);
        }

        /// <summary>
        /// Returns the first row whose FipsStCo equals the argument, or null when none matches.
        /// </summary>
        public LookupCounty GetByCountyFips(int fipStCo)
        {
            return _context.LookupCounties.FirstOrDefault(x => x.FipsStCo == fipStCo);
        }

        public IEnumerable<LookupCounty> GetAll()
        {
            return _context.LookupCounties.ToList();
        }
    }
}
