/*
 * Stores telemetry rows in the main store and moves them through a simple lifecycle: rows are
 * added with no TransmissionTimeStamp, read in batches while that stamp is still null, marked by
 * setting the stamp, and finally deleted by CleanTelemetry once stamped. One context, opened in
 * the constructor, serves every call, and each write is saved immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Repositories
{
    public class TelemetryRepository
    {
        private readonly QIContext _context;

        public TelemetryRepository()
        {
            var options = new DbContextOptionsBuilder<QIContext>()
                .UseSqlite(Global.ConnectionString)
                .Options;
            _context = new QIContext(options);
        }

        public bool AddTelemetry(Telemetry telemetry)
        {
            _context.Telemetries.Add(telemetry);
            _context.SaveChanges();
            return true;
        }

        /// <summary>
        /// There is no OrderBy, so which pending rows fill a batch is not fixed; a batchSize of 0
        /// yields an empty list.
        /// </summary>
        public List<Telemetry> GetUntransmittedTelemetry(int batchSize)
        {
            var results = _context.Telemetries.Where(x => x.TransmissionTimeStamp == null)
                .Take(batchSize)
                .ToList();
            return results;
        }

        /// <summary>
        /// False when no row has this LogId; otherwise the stamp is saved at once.
        /// </summary>
        public bool UpdateTransmissionTimeStamp(Guid logId, DateTimeOffset transmissionTimeStamp)
        {
            var telemetry = _context.Telemetries.FirstOrDefault(x => x.LogId == logId);
            if (telemetry == null) return false;
            telemetry.TransmissionTimeStamp = transmissionTimeStamp;
            _context.Telemetries.Update(telemetry);
            _context.SaveChanges();
            return true;
        }

        /// <summary>
        /// Deletes every stamped row, i.e. all rows already sent; rows still pending are kept.
        /// </summary>
        internal async Task CleanTelemetry()
        {
            var telemetries = await _context.Telemetries
                .Where(x=> x.TransmissionTimeStamp != null).ToListAsync();
            _context.Telemetries.RemoveRange(telemetries);
            await _context.SaveChangesAsync();
        }


    }


}
