/*
 * Creates the AutomatchColumns and DatasetColumns tables as one EF Core migration step, and
 * removes them again when it is rolled back. Up builds each table with a single string primary
 * key, and Down drops both tables. BuildTargetModel records the whole model as it stands once this
 * step has been applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoVik.Database;


namespace DalvoVik.Migrations
{
    [DbContext(typeof(QIContext))]
    [Migration("20190220180455_AutomatchColumns DatasetColumns")]
    public class AutomatchColumnsDatasetColumns: Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ColumnHeading is the non-null key, so each heading maps to at most one TargetColumn.
            // TargetColumn may be null and has no foreign key to DatasetColumns, so its values are
            // not checked against that table.
            migrationBuilder.CreateTable(
                name: "AutomatchColumns",
                columns: table => new
                {
                    ColumnHeading = table.Column<string>(nullable: false),
                    TargetColumn = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AutomatchColumns", x => x.ColumnHeading);
                });

            // At this step DatasetColumns holds only its key, a non-null TargetColumn string, so
            // each target name can appear only once.
            migrationBuilder.CreateTable(
                name: "DatasetColumns",
                columns: table => new
                {
                    TargetColumn = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DatasetColumns", x => x.TargetColumn);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops both tables together with every row in them, so nothing is kept for a
            // later reapply.
            migrationBuilder.DropTable(
                name: "AutomatchColumns");

            migrationBuilder.DropTable(
                name: "DatasetColumns");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            // Each string key is marked ValueGeneratedOnAdd in the model, but the columns that Up
            // creates declare no database default.
            modelBuilder.Entity("DalvoVik.Database.Models.AutomatchColumn", b =>
                {
                    b.Property<string>("ColumnHeading")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("TargetColumn");

                    b.HasKey("ColumnHeading");

                    b.ToTable("AutomatchColumns");
                });

            modelBuilder.Entity("DalvoVik.Database.Models.DatasetColumn", b =>
                {
                    b.Property<string>("TargetColumn")
                        .ValueGeneratedOnAdd();

                    b.HasKey("TargetColumn");

                    b.ToTable("DatasetColumns");
                });

            // Hospital and QiOption are neither created nor changed by Up or Down. They are
            // repeated here because the target model lists every entity, not only the tables this
            // step touches.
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
