/*
 * Forwards an automation run to ClientApiCaller.RunApisFromFile, passing every argument through
 * unchanged and returning its ReturnCode.
 */
using DalvoVik.Models;
using Newtonsoft.Json;
using System.Security.Claims;

namespace DalvoVik.Business
{
    public class AutomationRunner
    {
        private readonly ClientApiCaller _apicall;
        public AutomationRunner(ClientApiCaller clientApiCaller)
        {
            _apicall = clientApiCaller;
        }


        public ReturnCode StartAutomation(string fileLoc, string automationInput, string automationMapping, string automationExportLoc, string? automationIsAppend, string automationDataVersion, string dalvoVikSessionId, ClaimsPrincipal claimsPrincipal)
        {
            // automationIsAppend may be null, and AutomationList passes null here.
            return _apicall.RunApisFromFile(fileLoc, automationInput, automationMapping, automationExportLoc, automationIsAppend, automationDataVersion, dalvoVikSessionId, claimsPrincipal);
        }

    }
}
