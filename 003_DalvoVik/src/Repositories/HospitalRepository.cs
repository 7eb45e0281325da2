/*
 * Adds, lists, finds and deletes hospital records through a SQLite-backed context of its own. Add
 * and delete log any failure through Logger.ShowError and return false instead of throwing, while
 * the read methods let exceptions pass.
 */
using DalvoVik.Business;
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Repositories
{
    public class HospitalRepository
    {
        private readonly QIContext _context;

        public HospitalRepository()
        {
            var optionsBuilder = new DbContextOptionsBuilder<QIContext>();
            optionsBuilder.UseSqlite(Global.ConnectionString);
            var options = optionsBuilder.Options;

            _context = new QIContext(options);
        }

        /// <summary>
        /// Materializes the whole table into a list.
        /// </summary>
        public IEnumerable<Hospital> GetHospitals()
        {
           return _context.Hospitals.ToList();
        }

        /// <summary>
        /// Returns null when no hospital has the given id.
        /// </summary>
        public Hospital GetById(string id)
        {
            return _context.Hospitals.FirstOrDefault(x => x.HospitalId == id);
        }

        public bool AddHospital(Hospital hospital, Global Global)
        {
            try
            {
                _context.Hospitals.Add(hospital);
                _context.SaveChanges();
            }
            catch (Exception ex)
            {
                Logger.ShowError("", ex, Global);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the row by primary key and removes it. Any failure in the lookup, removal or save
        /// is logged and returned as false.
        /// </summary>
        public bool DeleteHospital(string id, Global Global)
        {
            try
            {
                Hospital itemToDelete = _context.Hospitals.Find(id);
                _context.Hospitals.Remove(itemToDelete);
                _context.SaveChanges();
            }
            catch (Exception ex)
            {
                Logger.ShowError("", ex, Global);
                return false;
            }

            return true;
        }
    }
}
