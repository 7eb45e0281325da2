/*
 * Writes a small formats CSV to a temporary file and reads it with
 * QIFormatsProvider.GetCSVResource, checking that the two preamble lines and the header are
 * skipped, that each code row becomes one entry and that a quoted comma stays in its description.
 */
using DalvoVik.Generator.Common.QIFormats;
using Xunit;

namespace DalvoVik.Tests;

public class CommonTests
{
    [Fact]
    public void FormatsProviderSkipsThePreambleAndReadsEachCode()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[]
        {
            "Sample formats", "second preamble line",
            "FMTNAME,TYPE,START,END,LABEL,DESCRIPTION,FORMATTYPE,EFFECTIVEDATE,ENDDATE",
            "SAMPLEDX,C,X0001,X0001,1,Sample code one,Diagnosis,10/1/2020,",
            "SAMPLEDX,C,XA002,XA002,1,\"Sample, code two\",Diagnosis,10/1/2020,9/30/2030"
        });

        var formats = QIFormatsProvider.GetCSVResource(path);

        Assert.Equal(new[] { "X0001", "XA002" }, formats.Select(f => f.Code));
        Assert.All(formats, f => Assert.Equal("SAMPLEDX", f.Name));
        Assert.Equal("Sample, code two", formats[1].Description);
        Assert.Equal(new DateTime(2030, 9, 30), formats[1].EndDate);
        // The empty ENDDATE of the first row is expected to come back as 1 January 1970, not as
        // null.
        Assert.Equal(new DateTime(1970, 1, 1), formats[0].EndDate);
    }
}
