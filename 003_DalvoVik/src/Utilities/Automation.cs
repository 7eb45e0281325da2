namespace DalvoVik.Utilities
{
    /// <summary>
    /// A generated automation script as GenerateAutomation writes it; its JSON keys are the ones
    /// AutomationList reads back (the data type under "dateType", as a recorded script has it).
    /// </summary>
    public class Automation
    {
        public Automation(string automation, string createdBy, string automationDesc, string version, string dateType, List<object> apiServices, string inputFile, string mappingFile, string outputFolder)
        {
            this.automation = automation;
            this.createdBy = createdBy;
            this.automationDesc = automationDesc;
            this.version = version;
            this.dateType = dateType;
            this.apiServices = apiServices;
            this.inputFile = inputFile;
            this.mappingFile = mappingFile;
            this.outputFolder = outputFolder;
        }

        public string automation { get; }
        public string createdBy { get; }
        public string automationDesc { get; }
        public string version { get; }
        public string dateType { get; }
        public List<object> apiServices { get; }
        public string inputFile { get; }
        public string mappingFile { get; }
        public string outputFolder { get; }
    }
}
