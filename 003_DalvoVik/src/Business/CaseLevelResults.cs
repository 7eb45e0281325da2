/*
 * Plain holder for XML, XSLT and generated HTML text with the paths of the XML and XSLT files,
 * plus an error message that starts empty.
 */
namespace DalvoVik.Business
{
    public class CaseLevelResults
    {
        public string Xml { get; set; }
	    public string Html { get;set; }
        public string Xslt { get; set; }
        public string Error { get;set; } = "";
	    public string PathToXML { get;set; }
        public string PathToXSLT { get; set; }
    }
}
