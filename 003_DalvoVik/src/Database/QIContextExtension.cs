/*
 * Creates default rows in the primary database when key tables are found empty. The public
 * extension method checks each table in a fixed order: options, lookups, data type settings,
 * counties, then users. It calls a seeding method only for a table that has no rows at all. Each
 * seeding method shown builds its rows in memory, adds them to the context and saves them with its
 * own SaveChanges call. Lookups and data type settings tie their rows to one of two data types
 * through the same strings, "Inpatient" and "Emergency".
 */
using DalvoVik.Database.Models;

namespace DalvoVik.Database;

public static partial class QIContextExtension
{
    /// EnsurePrimaryDatabaseSeeded
    /// <summary>
    /// If for some reason a vital part of our primary database gets removed, this will seed it
    /// </summary>
    /// <param name="context"></param>
    public static void EnsurePrimaryDatabaseSeeded(this QIContext context)
    {
        // Any() only tests whether the table has at least one row, so a table that still holds a
        // single row is left as it is and is not topped up to the full default set.
        if (!context.QiOptions.Any())
        {
            // This writes and saves its three options straight away, so they stay committed even
            // if a later seeding step in this method throws.
            SeedQIOptionsDefaultValues(context);
        }

        // Each check below stands on its own, so an empty lookup table is reseeded even when every
        // other table is already populated.
        if (!context.Lookups.Any())
        {
            // Adds both the Inpatient and the Emergency lookup sets together, so an empty table
            // gets back both data types at once.
            SeedLookupColumns(context);
        }

        // When this table is reseeded, both the Inpatient and Emergency setting groups are
        // recreated, in one save.
        if (!context.DataTypeSettings.Any())
        {
            SeedDataTypeSettingsValues(context);
        }

        if (!context.LookupCounties.Any())
        {
            SeedLookupCounties(context);
        }

        if (!context.Users.Any())
        {
            SeedUsers(context);
        }
    }

    #region Private Methods

    /// SeedQIOptionsDefaultValues
    /// <summary>
    /// Seeds the QI Options values
    /// </summary>
    /// <param name="context"></param>
    private static void SeedQIOptionsDefaultValues(QIContext context)
    {
        // Three named options are added. The performance option stores its settings as a JSON text
        // string rather than as separate columns. The generator folder value is read from
        // Global.GeneratorFolderPath at the moment of seeding, so a later change to that path does
        // not update this saved row.
        context.AddRange(
                new QiOption() { Name = "PerformanceOptions", Value = "{\"indicatorFlagQueryTimeout\": 43200, \"shortQueryTimeout\": 60, \"logQueryTimeout\": 600, \"maxRowsCheck\": 0}" },
                new QiOption() { Name = "Installed Version", Value = "2.0.0" },
                new QiOption() { Name = "Generator Folder", Value = Global.GeneratorFolderPath }
            );
        // Saves the options before control returns, so a failure in a later seeder in
        // EnsurePrimaryDatabaseSeeded cannot roll them back.
        context.SaveChanges();
    }

    /// SeedLookupColumns
    /// <summary>
    /// Seeds the lookup column values
    /// </summary>
    /// <param name="context"></param>
    private static void SeedLookupColumns(QIContext context)
    {
        // Each row pairs a category name with a coded value and the text shown for it. In most
        // categories -1 is the "Missing (Blank)" entry. Values need not be contiguous or in order;
        // for example "Discharge Disposition" uses 1 to 7, 20 and 99, and 20 is listed between 2
        // and 3. Several "Point of Origin" rows carry a letter in LookupTxtVal as well as a
        // number, such as 12 with "C".
        List<Lookups> definedInpatientLookups = new List<Lookups>
        {
             new Lookups { LookupCategoryName = "Admission Source", LookupVal = -1, LookupDisplayName = "Missing (Blank)" },
             new Lookups { LookupCategoryName = "Admission Source", LookupVal = 1, LookupDisplayName = "ER" },
             new Lookups { LookupCategoryName = "Admission Source", LookupVal = 2, LookupDisplayName = "Another hospital" },
             new Lookups { LookupCategoryName = "Admission Source", LookupVal = 3, LookupDisplayName = "Another fac. incl. LTC" },
             new Lookups { LookupCategoryName = "Admission Source", LookupVal = 4, LookupDisplayName = "Court/Law enforcement" },
             new Lookups { LookupCategoryName = "Admission Source", LookupVal = 5, LookupDisplayName = "Routine/Birth/Other" },
             new Lookups { LookupCategoryName = "Admission Type", LookupVal = -1, LookupDisplayName = "Missing (Blank)" },
             new Lookups { LookupCategoryName = "Admission Type", LookupVal = 1, LookupDisplayName = "Emergency" },
             new Lookups { LookupCategoryName = "Admission Type", LookupVal = 2, LookupDisplayName = "Urgent" },
             new Lookups { LookupCategoryName = "Admission Type", LookupVal = 3, LookupDisplayName = "Elective" },
             new Lookups { LookupCategoryName = "Admission Type", LookupVal = 4, LookupDisplayName = "Newborn" },
             new Lookups { LookupCategoryName = "Admission Type", LookupVal = 5, LookupDisplayName = "Trauma Center" },
             new Lookups { LookupCategoryName = "Admission Type", LookupVal = 6, LookupDisplayName = "Other" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = -1, LookupDisplayName = "Missing (Blank)" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 1, LookupDisplayName = "Routine" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 2, LookupDisplayName = "Short-term hospital" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 20, LookupDisplayName = "Died" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 3, LookupDisplayName = "Skilled nursing facility" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 4, LookupDisplayName = "Intermediate care" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 5, LookupDisplayName = "Another type of facility" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 6, LookupDisplayName = "Home health care" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 7, LookupDisplayName = "Against medical advice" },
             new Lookups { LookupCategoryName = "Discharge Disposition", LookupVal = 99, LookupDisplayName = "Discharged alive, destination unknown" },
             new Lookups { LookupCategoryName = "Primary Payer", LookupVal = -1, LookupDisplayName = "Missing (Blank)" },
             new Lookups { LookupCategoryName = "Primary Payer", LookupVal = 1, LookupDisplayName = "Medicare" },
             new Lookups { LookupCategoryName = "Primary Payer", LookupVal = 2, LookupDisplayName = "Medicaid" },
             new Lookups { LookupCategoryName = "Primary Payer", LookupVal = 3, LookupDisplayName = "Private" },
             new Lookups { LookupCategoryName = "Primary Payer", LookupVal = 4, LookupDisplayName = "Self Pay" },
             new Lookups { LookupCategoryName = "Primary Payer", LookupVal = 5, LookupDisplayName = "No Charge" },
             new Lookups { LookupCategoryName = "Primary Payer", LookupVal = 6, LookupDisplayName = "Other" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 2, LookupDisplayName = "Clinic" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 8, LookupDisplayName = "Court/law enforcement" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 7, LookupDisplayName = "Emergency room" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = -1, LookupDisplayName = "Missing (Blank)" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 1, LookupDisplayName = "Non-health care facility point of origin" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 12, LookupTxtVal = "C", LookupDisplayName = "Readmission to Same Home Health Agency" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 4, LookupDisplayName = "Transfer from a hospital (different facility)" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 14, LookupTxtVal = "E", LookupDisplayName = "Transfer from ambulatory surgery center" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 6, LookupDisplayName = "Transfer from another health care facility OR (w/admin type = newborn) born outside this hospital" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 11, LookupTxtVal = "B", LookupDisplayName = "Transfer from another Home Health Agency" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 15, LookupTxtVal = "F", LookupDisplayName = "Transfer from hospice and is under a hospice plan of care or enrolled in a hospice program" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 5, LookupDisplayName = "Transfer from nursing facility OR (w/admin type = newborn) born in this hospital" },
             new Lookups { LookupCategoryName = "Point of Origin", LookupVal = 13, LookupTxtVal = "D", LookupDisplayName = "Transfer from one distinct unit of the hospital to another distinct unit of the same hospital" },
             new Lookups { LookupCategoryName = "Race", LookupVal = -1, LookupDisplayName = "Missing (Blank)" },
             new Lookups { LookupCategoryName = "Race", LookupVal = 1, LookupDisplayName = "White" },
             new Lookups { LookupCategoryName = "Race", LookupVal = 2, LookupDisplayName = "Black" },
             new Lookups { LookupCategoryName = "Race", LookupVal = 3, LookupDisplayName = "Hispanic" },
             new Lookups { LookupCategoryName = "Race", LookupVal = 4, LookupDisplayName = "Asian and NH/PI" },
             new Lookups { LookupCategoryName = "Race", LookupVal = 5, LookupDisplayName = "American Indian /AN" },
             new Lookups { LookupCategoryName = "Race", LookupVal = 6, LookupDisplayName = "Other" },
             new Lookups { LookupCategoryName = "Sex", LookupVal = 1, LookupDisplayName = "Male" },
             new Lookups { LookupCategoryName = "Sex", LookupVal = 2, LookupDisplayName = "Female" },
             new Lookups { LookupCategoryName = "Sex", LookupVal = 3, LookupDisplayName = "Other" },
             new Lookups { LookupCategoryName = "Sex", LookupVal = -1, LookupDisplayName = "Missing (Blank)" }
        };
        // The inpatient entries are written without a DataType, so this loop sets it on every
        // entry before they are added. Any entry added to the list above is therefore tagged
        // "Inpatient" automatically.
        definedInpatientLookups.ForEach(x => x.DataType = "Inpatient");
        // AddRange only stages the rows. They are saved together with the emergency rows by the
        // single SaveChanges at the end of this method.
        context.AddRange(definedInpatientLookups);

        // Emergency codes follow their own scheme rather than the inpatient one. In the "Female"
        // category, 0 means Male and 1 means Female, whereas inpatient "Sex" uses 1 for Male and 2
        // for Female. The category names also differ in form, mixing plain words like "Resident"
        // with upper-case names like "EDADMIT".
        List<Lookups> definedEmergencyLookups = new List<Lookups>
        {
            new Lookups { LookupCategoryName = "Female", LookupVal = -1, LookupDisplayName = "Missing (Blank)", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Female", LookupVal = 0, LookupDisplayName = "Male", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Female", LookupVal = 1, LookupDisplayName = "Female", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Resident", LookupVal = -1, LookupDisplayName = "Missing (Blank)", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Resident", LookupVal = 0, LookupDisplayName = "Patient does not reside in the State in which the emergency department is located", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Resident", LookupVal = 1, LookupDisplayName = "Patient resides in the same State in which the emergency department is located", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Died in Visit", LookupVal = -1, LookupDisplayName = "Missing (Blank)", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Died in Visit", LookupVal = 0, LookupDisplayName = "Did not die", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Died in Visit", LookupVal = 1, LookupDisplayName = "Died in ED", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "Died in Visit", LookupVal = 2, LookupDisplayName = "Died in the hospital after admission from the ED", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "EDADMIT", LookupVal = -1, LookupDisplayName = "Missing (Blank)", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "EDADMIT", LookupVal = 0, LookupDisplayName = "ED outpatient visit", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "EDADMIT", LookupVal = 1, LookupDisplayName = "ED admission", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "DIED", LookupVal = -1, LookupDisplayName = "Missing (Blank)", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "DIED", LookupVal = 0, LookupDisplayName = "Not Died", DataType = "Emergency" },
            new Lookups { LookupCategoryName = "DIED", LookupVal = 1, LookupDisplayName = "Died", DataType = "Emergency" }
        };
        // Sets "Emergency" on every entry. This matches the value each entry above already holds,
        // so an entry added later without a DataType still gets the right tag.
        definedEmergencyLookups.ForEach(x => x.DataType = "Emergency");
        context.AddRange(definedEmergencyLookups);
        // A single save commits both lookup sets, so if it fails, neither the inpatient nor the
        // emergency rows are stored.
        context.SaveChanges();
    }

    /// SeedDataTypeSettingsValues
    /// <summary>
    /// Seeds the data type settings values
    /// </summary>
    /// <param name="context"></param>
    private static void SeedDataTypeSettingsValues(QIContext context)
    {
        // Each data type gets the same six setting keys, with every value stored as a string. The
        // helper methods that supply some values run when this list is built, and their results
        // are stored as they are. ShowFileUploadMDC holds the text "true" or "false" rather than a
        // boolean.
        List<DataTypeSetting> inpatientdataset = new List<DataTypeSetting>
        {
            new DataTypeSetting() { SettingKey = "DisplayName", Value = "Inpatient" },
            new DataTypeSetting() { SettingKey = "AutomatchProperties", Value = InpatientAutomatchColumns() },
            new DataTypeSetting() { SettingKey = "ShowFileUploadMDC", Value = "true" },
            new DataTypeSetting() { SettingKey = "DatasetColumns", Value = InpatientDatasetColumns() },
            new DataTypeSetting() { SettingKey = "LookupVariables", Value = InpatientLookupVariables() },
            new DataTypeSetting() { SettingKey = "PatientLevelCaseDetailRows", Value = "Key,LOS,ROW,SEX,AGE,DISP,AGEDAY,ATYPE,YEAR,ASOURCE,DQTR,DRG,MDC,MDRG" }
        };
        // Sets "Inpatient" on every setting in the group, which is what sets these rows apart from
        // the emergency rows that use the same keys.
        inpatientdataset.ForEach(x => x.DataType = "Inpatient");
        // Only staged here; the save at the end of the method stores it together with the
        // emergency group.
        context.AddRange(inpatientdataset);


        // Same keys as the inpatient group in a different order. Its case-detail list has 10
        // columns, uses FEMALE where the inpatient list uses SEX, and its MDC upload flag is
        // "false".
        List<DataTypeSetting> emergencydataset = new List<DataTypeSetting>
        {
            new DataTypeSetting() { SettingKey = "DisplayName", Value = "Emergency" },
            new DataTypeSetting() { SettingKey = "ShowFileUploadMDC", Value = "false" },
            new DataTypeSetting() { SettingKey = "DatasetColumns", Value = EmergencyDatasetColumns() },
            new DataTypeSetting() { SettingKey = "LookupVariables", Value = EmergencyLookupVariables() },
            new DataTypeSetting() { SettingKey = "PatientLevelCaseDetailRows", Value = "Key,ROW,FEMALE,AGE,AGEMONTH,PSTCO2,RESIDENT,EXCLUDE,YEAR,DQTR" },
            new DataTypeSetting() { SettingKey = "AutomatchProperties", Value = EmergencyAutomatchColumns() }
        };
        // The emergency settings are written without a DataType, so this loop is what tags them;
        // without it they would not be linked to either data type.
        emergencydataset.ForEach(x => x.DataType = "Emergency");
        context.AddRange(emergencydataset);
        // One save stores both setting groups, so the table never ends up holding only one data
        // type's settings after this method succeeds.
        context.SaveChanges();
    }

    #endregion
}
