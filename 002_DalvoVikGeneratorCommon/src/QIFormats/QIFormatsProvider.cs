/*
 * Reads a CSV file into QIFormat objects. Rows before the first row whose first cell is "FMTNAME"
 * are ignored. After that, each row with a non-empty first cell other than "FMTNAME" becomes one
 * QIFormat built from columns 0, 1, 2 and 4 to 8; column 3 is never read. Empty or missing dates
 * become 1/1/1970, and a date that DateTime.Parse cannot read throws FormatException, which stops
 * the whole load.
 */
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration;

namespace DalvoVik.Generator.Common.QIFormats;

public class QIFormat
{

    public string Name { get; set; }
    public string Type { get; set; }
    public string Code { get; set; }
    public string FmtResult { get; set; }
    public string Description { get; set; }
    public string FormatType { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime EndDate { get; set; }

    // Constructor

    public QIFormat(string fmt, string type, string code, string result, string description, string fmtType, string startDate, string endDate)
    {
        Name = fmt;
        Type = type;
        Code = code;
        FmtResult = result;
        Description = description;
        FormatType = fmtType;
        // DateTime.Parse uses the current culture, so "1/1/1970" and dates in the file are read in
        // that culture's order.
        EffectiveDate = DateTime.Parse(String.IsNullOrEmpty(startDate) ? "1/1/1970" : startDate);
        if (String.IsNullOrEmpty(endDate)){ endDate = "1/1/1970";}
        EndDate = DateTime.Parse(endDate ?? "1/1/1970");

    }
}

public class QIFormatsProvider
{
    // csv reading method 
    public static List<QIFormat> GetCSVResource(string formatFilePath)
    {
        // With a single argument, Path.Combine returns the path unchanged.
        string f = Path.Combine(formatFilePath);

        List<QIFormat> fmts = new List<QIFormat>();
 
        string fmtname = null;
        bool headerFound = false;

        using (StreamReader reader = new StreamReader(f))
        {
            using (var csv = new CsvReader(reader))
            {
                csv.Configuration.MissingFieldFound = null;
                // With BadDataFound set to null, badly quoted fields are read as they are instead
                // of throwing.
                csv.Configuration.BadDataFound = null;

                while (csv.Read())
                {
                    // The File might have some mapping headers which we dont want
                    // so wait till we see FMTNAME in 1st record
                    fmtname = csv.GetField(0);
                    // Once set, the flag stays true, so a later "FMTNAME" row is skipped rather
                    // than restarting the header search.
                    if (fmtname == "FMTNAME")
                    { headerFound = true; }
                    
                    // Read data only when FMTNAME header found
                    if (headerFound && fmtname != "FMTNAME" && !string.IsNullOrEmpty(fmtname))
                    {
                        // Using the constructor to create the QIFormat object
                        QIFormat fmt = new QIFormat(csv.GetField(0), csv.GetField(1), csv.GetField(2), csv.GetField(4), csv.GetField(5), csv.GetField(6),csv.GetField(7),csv.GetField(8));
                        fmts.Add(fmt);
                    }
                }
            }
        }        
        return fmts;                
    }
}
