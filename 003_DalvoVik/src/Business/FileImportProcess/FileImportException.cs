/*
 * Defines an exception type for file-import failures; its constructors hand the message, inner
 * exception or serialized state straight to Exception.
 */
using System;

namespace DalvoVik.Business.FileImportProcess
{
    [Serializable]
    public class FileImportException : Exception
    {
        public FileImportException() { }
        public FileImportException(string message) : base(message) { }
        public FileImportException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// The runtime uses this constructor to rebuild the exception from serialized data, as the
        /// Serializable attribute expects.
        /// </summary>
        protected FileImportException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
