/*
 * Provides an Entity Framework context that exposes only the QiOptions set, plus a creator that
 * builds a matching QiOptions table in a SQLite file at a given path. The creator runs raw DDL
 * through its own System.Data.SQLite connection rather than through the context. So a file made by
 * Create has the table that the context's QiOptions set maps to.
 */
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;
using System.Data.SQLite;

namespace DalvoVik.Database
{
    public class FileQIContext : DbContext
    {   
        public FileQIContext(DbContextOptions<FileQIContext> options)
            : base(options)
        {
        }

        // Define DbSets for your entities 
        public DbSet<QiOption> QiOptions { get; set; }

    }

    public class FileQIContextDatabaseCreator
    {
        public void Create(string path)
        {
            string connectionString = "Data Source=" + path;

            using (var sql = new SQLiteConnection(connectionString))
            {
                sql.Open();

                // The statement has no IF NOT EXISTS, so Create expects a file without this table;
                // on a file that already has one, ExecuteNonQuery throws.
                var sqll = "Create Table QiOptions (Name TEXT NOT NULL, Value TEXT)";
                using (var cmd = new SQLiteCommand(sqll, sql))
                    cmd.ExecuteNonQuery();
            }
        }

        private static DbContextOptions<FileQIContext> GetDBContextOption(string connectionString)
        {
            var builder = new DbContextOptionsBuilder<FileQIContext>().UseSqlite(connectionString);
            var options = builder.Options;
            return options;
        }

    }
}
