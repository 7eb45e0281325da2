/*
 * Reads and writes name/value option rows in two SQLite stores. The main store uses
 * Global.ConnectionString through one context held for the repository's lifetime. The file-level
 * store is the current upload's database, or QIFileOptions.db in a given folder, opened for a
 * single call and disposed on return. Save and SaveFileLevel are upserts: an existing row by Name
 * has its Value replaced, otherwise a new row is added. Add failures are passed to
 * Logger.ShowError and reported as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvoVik.Business;
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Repositories
{
    public class QiOptionsRepository
    {
        /// <summary>
        /// Used only by the main-store methods; every file-level method opens its own FileQIContext
        /// instead.
        /// </summary>
        private readonly QIContext _context;

        public QiOptionsRepository()
        {
            var options = new DbContextOptionsBuilder<QIContext>()
                .UseSqlite(Global.ConnectionString)
                .Options;
            _context = new QIContext(options);
        }

        /// <summary>
        /// Matches rows whose Name contains name anywhere, e.g. "Map" matches both "MapFile" and
        /// "LastMap"; the result is keyed by Name, so two rows sharing a Name would make
        /// ToDictionary throw.
        /// </summary>
        public Dictionary<string, QiOption> GetBySimilarName(string name)
        {
            return _context.QiOptions.Where(x => x.Name.IndexOf(name) >= 0).ToDictionary(x => x.Name, x => x);
        }

        public QiOption GetByName(string name)
        {
            return _context.QiOptions.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Static overload for callers that already own a QIContext and want the lookup inside
        /// their own unit of work.
        /// </summary>
        public static QiOption GetByName(string name, QIContext context) =>
            context.QiOptions.FirstOrDefault(x => x.Name == name);
            
        /// <summary>
        /// Saves immediately; on any exception the error is logged with an empty message and false
        /// is returned instead of throwing.
        /// </summary>
        public bool Add(QiOption qiOption, Global Global)
        {
            try
            {
                _context.QiOptions.Add(qiOption);
                _context.SaveChanges();
            }
            catch (Exception e)
            {
                Logger.ShowError("", e, Global);
                return false;
            }

            return true;
        }

        #region File Level


        /// <summary>
        /// Returns null when no upload database file exists, including when the path is null, so
        /// callers can tell "no database" (null) apart from "no matches" (empty dictionary).
        /// </summary>
        public Dictionary<string, QiOption> GetBySimilarNameFileLevel(string name, Global Global)
        {
            if (File.Exists(Global.CurrentUploadDatabasePath))
            {
                var connectionString = "Data Source=" + Global.CurrentUploadDatabasePath;

                using var context = new FileQIContext(GetDBContext(connectionString));
                            return context.QiOptions.Where(x => x.Name.IndexOf(name) >= 0)
                .ToDictionary(x => x.Name, x => x);
            }
            else
                return null;
        }

        /// <summary>
        /// Static overload used by SaveFileLevel so the lookup and the later write share one
        /// context.
        /// </summary>
        public static QiOption GetByNameFileLevel(string name, FileQIContext context) => context.QiOptions.FirstOrDefault(x => x.Name == name);

        /// <summary>
        /// Null means either no upload database is available or no row has this exact Name.
        /// </summary>
        public QiOption GetByNameFileLevel(string name, Global Global)
        {
            if (Global.CurrentUploadDatabasePath == null || !File.Exists(Global.CurrentUploadDatabasePath)) return null;
            var connectionString = "Data Source=" + Global.CurrentUploadDatabasePath;

            using var context = new FileQIContext(GetDBContext(connectionString));
            var result = context.QiOptions.FirstOrDefault(x => x.Name == name);
            return result;
        }

        /// <summary>
        /// Appends QIFileOptions.db to the folder path; unlike the other file-level readers it does
        /// not check that the file exists before opening it.
        /// </summary>
        public QiOption GetByNameFileLevel(string name, string path)
        {
            var connectionString = "Data Source=" + Path.Combine(path, "QIFileOptions.db");

            using var context = new FileQIContext(GetDBContext(connectionString));
            var result = context.QiOptions.FirstOrDefault(x => x.Name == name);
            return result;
        }

        /// <summary>
        /// The caller owns context and disposes it; this method only adds and saves, with the same
        /// false-on-failure behaviour as Add.
        /// </summary>
        public static bool AddFileLevel(QiOption qiOption, FileQIContext context, Global Global)
        {
            try
            {
                context.QiOptions.Add(qiOption);
                context.SaveChanges();
            }
            catch (Exception e)
            {
                Logger.ShowError("", e, Global);
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Upsert on the main store; Add saves on its own, and the method returns true whenever it
        /// completes, whichever branch ran.
        /// </summary>
        public bool Save(string name, string value, Global Global)
        {
            var qiOption = GetByName(name);
            if (qiOption != null)
            {
                qiOption.Value = value;
                _context.QiOptions.Update(qiOption);
            }
            else
            {
                Add(new QiOption {Name = name, Value = value}, Global);
            }

            _context.SaveChanges();

            return true;
        }

        /// <summary>
        /// Returns false only when there is no upload database to write to; otherwise true.
        /// </summary>
        public bool SaveFileLevel(string name, string value, Global Global)
        {
            if (Global.CurrentUploadDatabasePath == null || !File.Exists(Global.CurrentUploadDatabasePath))
                return false;

            var connectionString = "Data Source=" + Global.CurrentUploadDatabasePath;

            using var context = new FileQIContext(GetDBContext(connectionString));
            // The row returned is tracked by this context, so changing Value and calling
            // SaveChanges is enough to persist it.
            var qiOption = GetByNameFileLevel(name, context);

            if (qiOption != null)
            {
                qiOption.Value = value;
                context.SaveChanges();
            }
            else
            {
                AddFileLevel(new QiOption {Name = name, Value = value}, context, Global);
            }

            return true;
        }


        /// <summary>
        /// Wraps a "Data Source=&lt;path&gt;" connection string into SQLite options for a
        /// FileQIContext.
        /// </summary>
        public static DbContextOptions<FileQIContext> GetDBContext(string connectionString)
        {
            var dbOptions = new DbContextOptionsBuilder<FileQIContext>();
            dbOptions.UseSqlite(connectionString);
            return dbOptions.Options;
        }
    }
}
