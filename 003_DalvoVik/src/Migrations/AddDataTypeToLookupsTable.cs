/*
 * Adds a nullable text DataType column to the Lookups table, and drops it again when the migration
 * is reverted. EF Core's migrator calls Up when applying and Down when reverting, so the two must
 * stay exact inverses for a revert to leave the table as it was. BuildTargetModel records the full
 * entity model that EF Core associates with this migration once Up has run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoVik.Database;

namespace DalvoVik.Migrations
{
    /// <summary>
    /// Binds the migration to QIContext and gives it the id that EF Core stores in its migrations
    /// history table; pending migrations are applied in order of this id string.
    /// </summary>
    [DbContext(typeof(QIContext))]
    [Migration("20230331095711_AddDataTypeToLookupsTable")]
    public class AddDataTypeToLookupsTable : Migration
    {
        /// <summary>
        /// DataType is nullable so existing Lookups rows stay valid without a default; a
        /// non-nullable column would need a default value for rows already present.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "DataType",
                table: "Lookups",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by dropping DataType, so any values stored in that column are lost on
        /// rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DataType",
                table: "Lookups");
        }

        /// <summary>
        /// Lists each entity with its properties, key and table name as they stand after Up; here
        /// the Lookups entity carries the DataType property that Up adds.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.8-servicing-32085");

            // Entities are named by string rather than by CLR type, so this model description
            // holds no reference to the model classes themselves.
            modelBuilder.Entity("DalvoVik.Database.Models.AutomatchColumn", b =>
                {
                    b.Property<string>("ColumnHeading")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("TargetColumn");

                    b.HasKey("ColumnHeading");

                    b.ToTable("AutomatchColumns");
                });

            // TargetColumn is the string primary key; the int and bool properties carry no
            // nullable marker, so they map to non-null columns, while the string properties may
            // hold null.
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

            modelBuilder.Entity("DalvoVik.Database.Models.Hospital", b =>
                {
                    b.Property<string>("HospitalId")
                        .ValueGeneratedOnAdd();

                    // HospitalCo and NumDischarges are int?, so these two columns accept nulls,
                    // unlike the plain int properties in the other entities.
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

            // Lookups after Up: DataType sits beside the category name, display name and integer
            // value, and rows are keyed by an Id generated on insert.
            modelBuilder.Entity("DalvoVik.Database.Models.Lookups", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DataType");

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

            // Name/value string pairs keyed by Name, so the primary key allows each Name only
            // once.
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
