namespace DalvoVik.Models
{
    /// <summary>
    /// Base for responses carrying a result code and a message.
    /// </summary>
    public class QIBase
    {
        public QIBase()
        {

        }

        public QIBase(EResultCode code, string message = "")
        {
            ResultCode = code;
            Message = message;
        }

        public EResultCode ResultCode { get; set; }
        public string Message { get; set; }
    
        /// <summary>
        /// Resets the shared error and warning lists before an operation.
        /// </summary>
        public void ClearResults(Global Global)
        {
            Global.ClearErrors();
            Global.ClearWarnings();
        }


        /// <summary>
        /// Warnings take precedence over errors, so the Error code is set only when no warnings
        /// exist.
        /// </summary>
        public void ProcessResults(Global Global)
        {
            if (Global.HasWarnings)
            {
                ResultCode = EResultCode.Warning;
                Message = Global.WarningMessages;
            }
            else if (Global.HasErrors)
            {
                ResultCode = EResultCode.Error;
                Message = Global.ErrorMessages;
            }
            else
            {
                // Message is left unchanged on success.
                ResultCode = EResultCode.OK;
            }
        }
       
    }
}
