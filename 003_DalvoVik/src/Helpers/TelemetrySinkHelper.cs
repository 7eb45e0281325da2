/*
 * Serilog sink that writes each event's timestamp and "Telemetry" property as a small JSON string
 * into a new Telemetry row in SQLite. Serilog constructs it with no arguments, so it builds its
 * own QIContext from Global.ConnectionString instead of using dependency injection. A static
 * semaphore serializes all database writes across instances.
 */
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace DalvoVik.Helpers
{
    internal class TelemetrySinkHelper : ILogEventSink
    {
        private readonly QIContext _context;
        private readonly JsonValueFormatter _valueFormatter;
        /// <summary>
        /// Static, so Add and SaveChanges run one at a time even when several threads emit events
        /// at once.
        /// </summary>
        private static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        public TelemetrySinkHelper()
        {
            var optionsBuilder = new DbContextOptionsBuilder<QIContext>();
            optionsBuilder.UseSqlite(Global.ConnectionString);
            var options = optionsBuilder.Options;
            _context = new QIContext(options);

            // Structured values are written with their type tag under a "$type" key.
            _valueFormatter = new JsonValueFormatter(typeTagName: "$type");
        }

        public void Emit(LogEvent logEvent)
        {
            string log = string.Empty;
            using (var writer = new StringWriter())
            {
                // Result has the form {"@t":"<UTC round-trip timestamp>","Telemetry":<value>}, and
                // every property other than one keyed exactly "Telemetry" is left out.
                writer.Write("{\"@t\":\"");
                writer.Write(logEvent.Timestamp.UtcDateTime.ToString("O"));
                writer.Write('"');
                foreach (var item in logEvent.Properties.Where(x => x.Key == "Telemetry"))
                {
                    var name = item.Key;
                    if (name.Length > 0 && name[0] == '@')
                    {
                        name = '@' + name;
                    }

                    writer.Write(',');
                    JsonValueFormatter.WriteQuotedJsonString(name, writer);
                    writer.Write(':');
                    _valueFormatter.Format(item.Value, writer);
                }
                writer.Write('}');

                log = writer.ToString();
            }

            // Each event gets a fresh GUID, and TransmissionTimeStamp starts as null.
            var telemetry = new Telemetry()
            {
                LogId = Guid.NewGuid(),
                Log = log,
                TransmissionTimeStamp = null
            };
            semaphoreSlim.Wait();
            try
            {
                _context.Telemetries.Add(telemetry);
                _context.SaveChanges();
            }
            finally
            {
                // Detaching in finally stops the long-lived context from tracking every row it has
                // ever saved. It runs even if SaveChanges throws, and the exception then
                // propagates after the semaphore is released.
                _context.Entry(telemetry).State = EntityState.Detached;
                semaphoreSlim.Release();
            }
        }
    }
}
