/*
 * Writes a dataColumnErrors.csv into a temporary upload folder and checks that DataCheck filters
 * it by pass and by warning level, and that it saves the rows of one pass as a report.
 */
using DalvoVik.Business;
using DalvoVik.Controllers;
using DalvoVik.Models;
using Xunit;

namespace DalvoVik.Tests;

public class DataCheckTests
{
    [Fact]
    public void ReportReadsTheUploadsColumnErrorsFileByPassAndLevel()
    {
        // Reading Shared builds the shared host first, and its constructor sets XDG_CONFIG_HOME
        // and Program.Mode.
        _ = ProgramHost.Shared;
        var folder = Directory.CreateTempSubdirectory("upload").FullName;
        // In the first row, the text after <action> is expected as system_actions. Severity 2 rows
        // show under RowWarnings and severity 1 rows under FileWarnings.
        File.WriteAllLines(Path.Combine(folder, "dataColumnErrors.csv"), new[]
        {
            "pass,target_column,severity,num_rows,message,sort_order",
            "1,Age,2,3,\"Age out of range, set to missing<action>Value set to missing\",1",
            "1,Sex,1,,\"Column not mapped\",2",
            "2,Age,2,5,\"Age out of range\",1"
        });
        var global = new Global { CurrentUploadFileFolderName = folder };
        var check = new DataCheck(new SessionConfig(global), global);

        var all = check.GetReport(1, WarningLevelsToDisplay.AllWarnings);
        Assert.Equal(new[] { "Age", "Sex" }, all.Select(e => e.column_name));
        Assert.Equal("Age out of range, set to missing", all[0].message);
        Assert.Equal("Value set to missing", all[0].system_actions);
        Assert.Equal(3, all[0].records_affected);
        Assert.Equal(new[] { "Age" }, check.GetReport(1, WarningLevelsToDisplay.RowWarnings).Select(e => e.column_name));
        Assert.Equal(new[] { "Sex" }, check.GetReport(1, WarningLevelsToDisplay.FileWarnings).Select(e => e.column_name));

        var saved = Path.Combine(folder, "errors.csv");
        Assert.Equal(EResultCode.OK, check.SaveDataErrorsReport(saved, 2).ResultCode);
        // The saved columns run column, rows affected, severity and message, so the pass 2 row
        // reads Age,5,2.
        Assert.Contains("Age,5,2,Age out of range", File.ReadAllText(saved));
        // A relative path is expected to give Error.
        Assert.Equal(EResultCode.Error, check.SaveDataErrorsReport("relative.csv", 2).ResultCode);
    }
}
