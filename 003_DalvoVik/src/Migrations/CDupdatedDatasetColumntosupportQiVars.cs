/*
 * Extends the existing DatasetColumns table with four columns that describe each target column: a
 * free-text Description, a TargetType string, and two flags, IsRecommendedVariable and IsRequired.
 * Up adds the four columns and Down removes them. BuildTargetModel records the whole model after
 * the change, where DatasetColumn now carries these properties beside its TargetColumn key.
 * AddColumn needs the table to exist already, so this step has to run after the step that creates
 * DatasetColumns, and the migration id decides that order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoVik.Database;


namespace DalvoVik.Migrations
{
    [DbContext(typeof(QIContext))]
    [Migration("20190305201348_CD updated DatasetColumn to support QiVars")]
    public class CDupdatedDatasetColumntosupportQiVars: Migration
    {
        /// <summary>
        /// Both string columns are nullable, so rows already in the table get null rather than
        /// needing a value.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "DatasetColumns",
                nullable: true);

            // The flags are non-null, so a default is needed to fill rows that already exist. With
            // defaultValue false, every existing target column starts out as neither recommended
            // nor required.
            migrationBuilder.AddColumn<bool>(
                name: "IsRecommendedVariable",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsRequired",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "TargetType",
                table: "DatasetColumns",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any descriptions, types and flags that were stored.
            // Rolling back and then reapplying leaves null and false in their place.
            migrationBuilder.DropColumn(
                name: "Description",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "IsRecommendedVariable",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "IsRequired",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "TargetType",
                table: "DatasetColumns");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            modelBuilder.Entity("DalvoVik.Database.Models.AutomatchColumn", b =>
                {
                    b.Property<string>("ColumnHeading")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("TargetColumn");

                    b.HasKey("ColumnHeading");

                    b.ToTable("AutomatchColumns");
                });

            // The new properties carry no extra configuration, so their nullability follows the
            // CLR types: string allows null and bool does not. This matches the columns that Up
            // adds.
            modelBuilder.Entity("DalvoVik.Database.Models.DatasetColumn", b =>
                {
                    b.Property<string>("TargetColumn")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<bool>("IsRecommendedVariable");

                    b.Property<bool>("IsRequired");

                    b.Property<string>("TargetType");

                    b.HasKey("TargetColumn");

                    b.ToTable("DatasetColumns");
                });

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
