/*
 * Holds one parsed row of an indicator formats file: format name, type, code, result and
 * description, with any non-ICD format type folded into the description.
 */
using System;
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Generator.Infrastructure.Models.Generator;
using PSIGenerator.Helpers;


namespace PSIGenerator.CaseDetails
{
    public class QIFormat
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
        public string FmtResult { get; set; }
        public string Description { get; set; }
        public QIFormat(string fmt, string type, string code, string result, string description, string fmtType)
        {
            Name = fmt;
            Type = type;
            Code = code;
            FmtResult = result;
            Description = description;
            // An fmtType of "ICD10" leaves Description as is. An fmtType of "X" turns "Foo" into
            // "Foo,X", and an empty fmtType appends a lone comma.
            if (!fmtType.StartsWith("ICD"))
            {
                Description += "," + fmtType;
            }
        }
    }
}
