/*
 * Answers questions about the shared in-memory log list held by Global: how many entries it holds,
 * whether entries were added since a caller noted the count, and the text of the latest error or
 * warning. A caller reads logMsgCount before an operation and passes that count back afterwards.
 * Warnings are treated as errors throughout.
 */
using DalvoVik.Models;
using System;

namespace DalvoVik.Business
{
    public class LogMsgHandler
    {
        private readonly Global Global;

        public LogMsgHandler(Global global)
        {
            this.Global = global;
        }

        public int logMsgCount()
        {
            return this.Global.logMsg.Count;
        }

        /// <summary>
        /// Returns true whenever the count differs from precount, in either direction.
        /// </summary>
        public bool isLogUpdate(int precount)
        {
            if (precount == logMsgCount())
                return false;
            else
                return true;
        }

        /// <summary>
        /// Looks only at the newest entry. After Logger.ShowError(text, e), whose last entry is
        /// Normal, this returns false.
        /// </summary>
        public bool isErrorLog(int precount)
        {
            bool retFlag = false;
            if (isLogUpdate(precount))
            {
                Log logMsg = this.Global.logMsg[this.Global.logMsg.Count - 1];
                if (logMsg.logType == LogType.Error || logMsg.logType == LogType.Warning)
                    retFlag = true;
            }
            return retFlag;
        }

        /// <summary>
        /// Scans every entry added since precount and stops at the first error or warning. For
        /// example, with precount 5 and 8 entries it checks indexes 5 to 7.
        /// </summary>
        public bool isErrorLog(int precount, bool isMutiple)
        {
            bool retFlag = false;
            if (isLogUpdate(precount))
            {
                for (int i = precount; i < this.Global.logMsg.Count; i++)
                {
                    Log logMsg = this.Global.logMsg[i];
                    if (logMsg.logType == LogType.Error || logMsg.logType == LogType.Warning)
                    {
                        retFlag = true;
                        break;
                    }
                }
            }
            return retFlag;
        }

        /// <summary>
        /// Walks backwards from the newest entry and returns "" when the list holds no error or
        /// warning.
        /// </summary>
        public String GetLastErrorMsg()
        {
            string retArray = "";
            for (int j = this.Global.logMsg.Count - 1; j >= 0; j--)
            {
                Log logMsg = this.Global.logMsg[j];
                if (logMsg.logType == LogType.Error || logMsg.logType == LogType.Warning)
                {
                    retArray = logMsg.logTxt;
                    break;
                }
            }
            return retArray;
        }
    }
}
