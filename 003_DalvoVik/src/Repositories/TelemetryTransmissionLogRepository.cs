/*
 * Records each telemetry transmission attempt as a log row and, on success, stamps the sent
 * telemetry rows in the same database transaction. It also prunes log rows older than 15 days. One
 * context from the constructor is used for both operations.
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
    public class TelemetryTransmissionLogRepository
    {
        private readonly QIContext _context;

        public TelemetryTransmissionLogRepository()
        {
            var options = new DbContextOptionsBuilder<QIContext>()
                .UseSqlite(Global.ConnectionString)
                .Options;
            _context = new QIContext(options);
        }

        /// <summary>
        /// A log row is written for failures too; telemetry rows are stamped only on success with a
        /// non-empty list. If SaveChanges throws, Commit is skipped and disposing the transaction
        /// rolls back, so the log and the stamps land together or not at all.
        /// </summary>
        public void UpdateTransmissionHistory(bool isSuccessful, List<Telemetry>? untransmittedTelemetries = null)
        {
            using var transaction = _context.Database.BeginTransaction();
            // One UTC time is shared by the log row and every stamped telemetry row, so they can
            // be matched later.
            var transmissionTimestamp = DateTimeOffset.Now.UtcDateTime;
            var log = new TelemetryTransmissionLog
            {
                TransmissionDateTime = transmissionTimestamp, IsSuccessful = isSuccessful
            };
            _context.TelemetryTransmissionLogs.Add(log);

            if (isSuccessful && untransmittedTelemetries != null && untransmittedTelemetries.Any())
            {
                foreach (var t in untransmittedTelemetries)
                {
                    t.TransmissionTimeStamp = transmissionTimestamp;
                    // Update attaches the row to this context even when it was loaded by another,
                    // such as the list from GetUntransmittedTelemetry.
                    _context.Telemetries.Update(t);
                }
            }

            _context.SaveChanges();
            transaction.Commit();
        }

        internal async Task CleanTelemetryHistory()
        {
            // 15*24 = 360 hours, so the cutoff is 15 days before now in UTC.
            DateTime thresholdDateTime = DateTimeOffset.Now.UtcDateTime.AddHours(-15*24);
            // All log rows are loaded first and the date filter runs in memory; a row logged 16
            // days ago is removed, one logged 14 days ago stays.
            var telemetryTransmissionLogs = _context.TelemetryTransmissionLogs
                .ToList()
                .Where(x => x.TransmissionDateTime < thresholdDateTime);
            _context.TelemetryTransmissionLogs.RemoveRange(telemetryTransmissionLogs);
            await _context.SaveChangesAsync();
        }
    }
}
