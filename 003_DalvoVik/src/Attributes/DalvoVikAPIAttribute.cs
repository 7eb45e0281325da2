using System;

namespace DalvoVik.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DalvoVikAPIAttribute : Attribute
    {
        /// <summary>
        /// Skips the recording
        /// Mostly for the one time methods
        /// </summary>
        public bool SkipRecording = false;

        /// <summary>
        /// Checks the return object has error property and reads the value,
        /// If value is true then it will be written in the selection log
        /// </summary>
        public string hasError = "hasError";

        /// <summary>
        /// Replaces the parameter with the key of the json value
        /// </summary>
        public object ReplaceParam = null;

        /// <summary>
        /// Don't log the parameter of the API that contains the data uploads
        /// </summary>
        public bool SkipLogging = false;
    }
}
