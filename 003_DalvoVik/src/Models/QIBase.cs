/*
 * Base result carrier: a result code and message that ProcessResults fills from a Global's errors
 * and warnings.
 */
namespace DalvoVik.Models
{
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
        /// Clears the given Global's errors and warnings, not this object's ResultCode or Message.
        /// </summary>
        public void ClearResults(Global Global)
        {
            Global.ClearErrors();
            Global.ClearWarnings();
        }


        /// <summary>
        /// Errors take precedence over warnings, so the Warning code is set only when no errors
        /// exist.
        /// </summary>
        public void ProcessResults(Global Global)
        {
            if (Global.HasErrors)
            {
                ResultCode = EResultCode.Error;
                Message = Global.ErrorMessages;
            }
            else if (Global.HasWarnings)
            {
                ResultCode = EResultCode.Warning;
                Message = Global.WarningMessages;
            }
            else
            {
                // Message is left as it was when the outcome is OK, so earlier text carries over
                // unless cleared.
                ResultCode = EResultCode.OK;
            }
        }
       
    }
}
