/*
 * Manages uploaded input-file records per user, including which record is that user's current one.
 * Add and MakeCurrentForUser clear the flag on the user's other files in the same save that sets
 * it on the chosen file. GetCurrentInputFileAndFixCurrentForInCompleteFilesIfNeeded repairs the
 * flags when they have drifted. The listing methods return only complete files, newest first, and
 * MarkIsComplete is what moves a file into them.
 */
using DalvoVik.Business;
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Repositories
{
    public class InputFilesRepository
    {
        private readonly QIContext _context;

        public InputFilesRepository()
        {
            var optionsBuilder = new DbContextOptionsBuilder<QIContext>();
            optionsBuilder.UseSqlite(Global.ConnectionString);
            var options = optionsBuilder.Options;

            _context = new QIContext(options);
        }

        /// <summary>
        /// When no file has the key, null is compared with userName, which gives false for any
        /// non-null name.
        /// </summary>
        public bool HasAccess(int key, string userName)
        {
            var inputFile = _context.InputFiles.FirstOrDefault(x => x.Key == key);

            return inputFile?.AddedBy == userName;
        }

        /// <summary>
        /// A null or blank filter lists every user's complete files.
        /// </summary>
        public List<InputFile> GetAll(string userNameFilter)
        {
            var query = _context.InputFiles.Where(x => x.IsComplete);

            if (!string.IsNullOrWhiteSpace(userNameFilter))
            {
                query = query.Where(x => x.AddedBy == userNameFilter);
            }

            return query.OrderByDescending(x => x.AddedDate).ToList();
        }

        /// <summary>
        /// Returns null when no file has the key.
        /// </summary>
        public InputFile GetByKey(int key)
        {
            var inputFile = _context.InputFiles.FirstOrDefault(x => x.Key == key);

            return inputFile;
        }

        /// <summary>
        /// Performs the same lookup as GetByKey.
        /// </summary>
        public InputFile Get(int key)
        {
            return _context.InputFiles.FirstOrDefault(x => x.Key == key);
        }

        /// <summary>
        /// Unknown keys are ignored, and errors are logged and swallowed, so the caller gets no
        /// sign of failure.
        /// </summary>
        public void Delete(int key, Global Global)
        {
            try
            {
                InputFile inputFile = _context.InputFiles.Find(key);

                if (inputFile is not null)
                {
                    _context.InputFiles.Remove(inputFile);
                    _context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Logger.ShowError("", ex, Global);
            }
        }

        /// <summary>
        /// The user's older files lose IsCurrent in the same SaveChanges that inserts the new
        /// current file. The key returned is the value held after saving, and errors are logged,
        /// then rethrown.
        /// </summary>
        public int Add(InputFile inputFile, Global Global)
        {
            try
            {
                foreach (var file in _context.InputFiles.Where(x => x.AddedBy == inputFile.AddedBy))
                {
                    file.IsCurrent = false;
                }

                inputFile.IsCurrent = true;

                _context.InputFiles.Add(inputFile);
                _context.SaveChanges();

                return inputFile.Key;
            }
            catch (Exception ex)
            {
                Logger.ShowError("", ex, Global);
                throw;
            }
        }
        
        /// <summary>
        /// A key that is not among the user's files leaves none of them current.
        /// </summary>
        public bool MakeCurrentForUser(int key, string userName, Global Global)
        {
            try
            {
                foreach (var file in _context.InputFiles.Where(x=>x.AddedBy == userName))
                {
                    if (file.Key == key)
                        file.IsCurrent = true;
                    else
                        file.IsCurrent = false;
                }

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
        /// Walks the user's files newest first. The first complete, current file is returned, and
        /// later complete current files and any incomplete current file lose the flag. Example: A
        /// (incomplete, current), B (complete, current), C (complete, current) clears A and C and
        /// returns B. Saves only when a flag changed and returns null if no complete file is
        /// current.
        /// </summary>
        public InputFile GetCurrentInputFileAndFixCurrentForInCompleteFilesIfNeeded(string userNameFilter)
        {
            var inputFiles = _context.InputFiles.Where(x => x.AddedBy == userNameFilter).OrderByDescending(x => x.AddedDate);

            InputFile inputFile = null;
            var makeChange = false;

            foreach (var file in inputFiles)
            {
                if (file.IsComplete)
                {

                    if (file.IsCurrent)
                    {
                        if (inputFile is null)
                        {
                            inputFile = file;
                        }
                        else
                        {
                            file.IsCurrent = false;
                            makeChange = true;
                        }
                    
                    }

                    // Complete files end here; only incomplete ones reach the clearing below.
                    continue;
                }

                if (file.IsCurrent)
                {
                    file.IsCurrent = false;
                    makeChange = true;
                }

            }

            if (makeChange)
            {
                _context.SaveChanges();
            }

            return inputFile;
        }

        /// <summary>
        /// Returns the newest complete file matching whichever filters are non-blank, or null.
        /// </summary>
        public InputFile GetLastInputFile(string userNameFilter, string dataTypeFilter)
        {
            var query = _context.InputFiles.Where(x => x.IsComplete);

            if (!string.IsNullOrWhiteSpace(userNameFilter))
            {
                query = query.Where(x => x.AddedBy == userNameFilter);
            }

            if (!string.IsNullOrWhiteSpace(dataTypeFilter))
            {
                query = query.Where(x => x.DataType == dataTypeFilter);
            }

            return query.OrderByDescending(x=>x.AddedDate).FirstOrDefault();
        }

        /// <summary>
        /// Once flagged, the file shows up in GetAll and GetLastInputFile; unknown keys are
        /// ignored.
        /// </summary>
        internal void MarkIsComplete(int key)
        {
            var inputFile = _context.InputFiles.FirstOrDefault(x => x.Key == key);

            if (inputFile is not null)
	{
                inputFile.IsComplete = true;
                _context.SaveChanges();
            }

            
        }
    }
}
