/*
 * Drops the AutomatchColumns table, and on revert recreates it with its two string columns and
 * primary key. Down rebuilds the schema only, so any rows removed by Up stay lost after a
 * rollback. BuildTargetModel records the model after Up, so the AutomatchColumn entity is absent
 * from the entities it lists. Up and Down must stay inverses of each other for EF Core to move the
 * database backward and forward between migrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoVik.Database;

namespace DalvoVik.Migrations
{
    /// <summary>
    /// EF Core applies migrations in order of this id string; it sorts before the
    /// AddDataTypeToLookupsTable id, so this migration runs first.
    /// </summary>
    [DbContext(typeof(QIContext))]
    [Migration("20230329161816_RemoveAutomatchColumns")]
    public class RemoveAutomatchColumns : Migration
    {
        /// <summary>
        /// Dropping the table deletes its data along with it; nothing is copied elsewhere first.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("AutomatchColumns");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Recreates the table with ColumnHeading as a non-null string and TargetColumn
            // nullable, giving back the schema that Up removes.
            migrationBuilder.CreateTable(
                name: "AutomatchColumns",
                columns: table => new
                {
                    ColumnHeading = table.Column<string>(nullable: false),
                    TargetColumn = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // The key is named PK_AutomatchColumns, following EF Core's PK_<table> naming,
                    // so later operations that refer to the key by that conventional name can find
                    // it.
                    table.PrimaryKey("PK_AutomatchColumns", x => x.ColumnHeading);
                });
        }

        /// <summary>
        /// Describes the model after Up: AutomatchColumn is not among the entities, and Lookups has
        /// no DataType property, which AddDataTypeToLookupsTable adds.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.14-servicing-32113");

            // Keyed by the string TargetColumn; the int and bool properties map to non-null
            // columns, while the string properties are nullable by default.
            modelBuilder.Entity("DalvoVik.Database.Models.DatasetColumn", b =>
                {
                    b.Property<string>("TargetColumn")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DatabaseColumn");

                    b.Property<int>("DatabaseNumber");

                    b.Property<string>("DatabaseTable");

                    b.Property<string>("Description");

                    b.Property<bool>("ExpectLeadingZero");

                    b.Property<int>("IntBytes");

                    b.Property<bool>("IsRecommendedVariable");

                    b.Property<bool>("IsRequired");

                    b.Property<int>("MaxStringLength");

                    b.Property<int>("MaxValue");

                    b.Property<int>("MinStringLength");

                    b.Property<int>("MinValue");

                    b.Property<string>("PairedNullCheck");

                    b.Property<bool>("SetNullsToZero");

                    b.Property<int>("SortOrder");

                    b.Property<string>("Source");

                    b.Property<string>("TargetType");

                    b.Property<bool>("WarnOnDecimals");

                    b.Property<string>("WarningMessage");

                    b.HasKey("TargetColumn");

                    b.ToTable("DatasetColumns");
                });

            modelBuilder.Entity("DalvoVik.Database.Models.DataTypeSetting", b =>
                {
                    b.Property<int>("Key")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DataType");

                    b.Property<string>("SettingKey");

                    b.Property<string>("Value");

                    b.HasKey("Key");

                    b.ToTable("DataTypeSettings");
                });

            // HospitalId is a string key; HospitalCo and NumDischarges are int?, so only these two
            // numeric columns accept nulls.
            modelBuilder.Entity("DalvoVik.Database.Models.Hospital", b =>
                {
                    b.Property<string>("HospitalId")
                        .ValueGeneratedOnAdd();

                    b.Property<int?>("HospitalCo");

                    b.Property<bool>("IsSelected");

                    b.Property<string>("Name");

                    b.Property<int?>("NumDischarges");

                    b.Property<bool>("UserEdited");

                    b.HasKey("HospitalId");

                    b.ToTable("Hospitals");
                });

            modelBuilder.Entity("DalvoVik.Database.Models.InputFile", b =>
                {
                    b.Property<int>("Key")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("AddedDate");

                    b.Property<string>("DataType");

                    b.Property<bool>("IsCurrent");

                    b.Property<string>("Name");

                    b.Property<string>("Path");

                    b.HasKey("Key");

                    b.ToTable("InputFiles");
                });

            // At this point Lookups has only Id, category name, display name and integer value,
            // with Id generated on insert.
            modelBuilder.Entity("DalvoVik.Database.Models.Lookups", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("LookupCategoryName");

                    b.Property<string>("LookupDisplayName");

                    b.Property<int>("LookupVal");

                    b.HasKey("Id");

                    b.ToTable("Lookups");
                });

            modelBuilder.Entity("DalvoVik.Database.Models.LookupVariable", b =>
                {
                    b.Property<string>("QI_Variable")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Comments");

                    b.Property<string>("IQI");

                    b.Property<bool>("IS_Recommended");

                    b.Property<bool>("Indicator_Logic");

                    b.Property<bool>("Is_Required");

                    b.Property<string>("PDI");

                    b.Property<string>("PQI");

                    b.Property<string>("PSI");

                    b.Property<bool>("Risk_Adjustment");

                    b.HasKey("QI_Variable");

                    b.ToTable("LookupVariables");
                });

            // Name/value string pairs keyed by Name, so each Name can appear only once.
            modelBuilder.Entity("DalvoVik.Database.Models.QiOption", b =>
                {
                    b.Property<string>("Name")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Value");

                    b.HasKey("Name");

                    b.ToTable("QiOptions");
                });
        }
    }
}
