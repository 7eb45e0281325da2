using System.Linq;
using System.Net.NetworkInformation;
using DalvoVik.Business;
using DalvoVik.Business.FileImportProcess;

namespace DalvoVik.Business.FileFormats
{
	/// <summary>
	/// This class is an abstract class that serves as a base for dealing
	/// with data files.  Please see the derived classes.
	/// </summary>
	public abstract class CFileReader
	{
		/// <summary>
		/// Set to true when the user has indicated that the process should cease.
		/// </summary>
		protected bool CancelPressed = false;

		/// <summary>
		/// A generated mapping for the file.
		/// </summary>
		protected Mapping mapping;

		/// <summary>
		/// Keeps track of the rows read from the file.
		/// </summary>
		protected int rowsRead = 0;
		/// <summary>
		/// Exposes the row count kept by derived readers; the setter is unused because derived
		/// classes write the field directly.
		/// </summary>
		public int RowsRead
		{
			get { return rowsRead; }
			private set { rowsRead = value; }
		}

		protected long fileSizeInBytes = 0;
		public long FileSizeInBytes
		{
			get { return fileSizeInBytes; }
			private set { fileSizeInBytes = value; }
		}

		protected double percentProcessed = 0;
		public double PercentProcessed
		{
			get { return percentProcessed; }
			private set { percentProcessed = value; }
		}

		protected long bytesProcessed = 0;
		public long BytesProcessed
		{
			get { return bytesProcessed; }
			private set { bytesProcessed = value; }
		}


		// Provided by derived classes
		public abstract bool LoopThroughFile();
		public abstract string[] ReadColumnNamesFromFile();

		/// <summary>
		/// Receives per-row callbacks such as ProcessRow while the derived reader loops through the
		/// file.
		/// </summary>
		protected DalvoVik.Business.FileImportProcess.FileReader _fileReaderSender;

		/// <summary>
		/// The session configuration is not stored by this base class.
		/// </summary>
		public CFileReader(SessionConfig sessionConfig, DalvoVik.Business.FileImportProcess.FileReader fileReaderSender)
		{
			_fileReaderSender = fileReaderSender;
		}

		/// <summary>
		/// Call this to cancel the reading process. The file can be left in an unreadable state,
		/// so no attempt should be made to read it after this function is called.
		/// </summary>
		public void Cancel()
		{
			// Only sets the flag; derived readers must check CancelPressed to actually stop.
			CancelPressed = true;
		}


	}
}
