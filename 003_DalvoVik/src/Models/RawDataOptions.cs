/*
 * Raw data selection flags, defaulted in the constructor, alongside QIBase's result fields.
 */
using Newtonsoft.Json;

namespace DalvoVik.Models
{
    public class RawDataOptions : QIBase
    {
        /// <summary>
        /// DischargeData, ProcAndDiag and indicatorFlag start on; POA, Comorbidities,
        /// DischareLevel, PatientIdentifier, TempFlag and POAFlag start off, while both lock flags
        /// start on.
        /// </summary>
        public RawDataOptions()
        {
            DischargeData = true;
            ProcAndDiag = true;
            POA = false;
            indicatorFlag = true;
            Comorbidities = false;
            DischareLevel = false;
            PatientIdentifier = false;
            TempFlag = false;
            POAFlag = false;
            isPOALocked = true;
            isPatientLocked = true;
        }

        public bool DischargeData { get; set; }
        public bool ProcAndDiag { get; set; }
        public bool POA { get; set; }
        public bool indicatorFlag { get; set; }
        public bool Comorbidities { get; set; }
        public bool DischareLevel { get; set; }       
        public bool PatientIdentifier { get; set; }        
        public bool TempFlag { get; set; }       
        public bool POAFlag { get; set; }       
        public bool isPOALocked { get; set; }     
        public bool isPatientLocked { get; set; }

    }
}
