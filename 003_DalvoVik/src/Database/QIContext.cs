/*
 * Defines the main Entity Framework context for the application's own database, with one set for
 * each entity type: hospitals, options, lookups, input files, data type settings, counties, users,
 * and telemetry status, records and transmission logs. The options passed to the constructor
 * choose the provider and connection.
 */
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Database
{
    public class QIContext : DbContext
    {   
        public QIContext(DbContextOptions<QIContext> options)
            : base(options)
        {
        }

        // Define DbSets for your entities 
        public DbSet<Hospital> Hospitals { get; set; } 
        public DbSet<QiOption> QiOptions { get; set; }  
        public DbSet<Lookups> Lookups { get; set; }  
        public DbSet<InputFile> InputFiles { get; set; }  
        public DbSet<DataTypeSetting> DataTypeSettings { get; set; }  
        public DbSet<LookupCounty> LookupCounties { get; set; }  
        public DbSet<User> Users { get; set; }  

        //Telemetry
        public DbSet<UserTelemetryStatus> UserTelemetryStatuses { get; set; }
        /// <summary>
        /// Telemetry records and their transmission logs are separate sets, so each has its own
        /// table.
        /// </summary>
        public DbSet<Telemetry> Telemetries { get; set; }
        public DbSet<TelemetryTransmissionLog> TelemetryTransmissionLogs { get; set; }
    }
}
