using DalvoVik.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoVik.Migrations
{
    [DbContext(typeof(QIContext))]
    [Migration("20190313172818_CD updated DatasetColumn to PrepareCrosswalk")]
    public class CDupdatedDatasetColumntoPrepareCrosswalk : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "ColumnHeading",
                table: "DatasetColumns",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "DatabaseNumber",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "DatabaseTable",
                table: "DatasetColumns",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExpectLeadingZero",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "IntBytes",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MaxStringLength",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MaxValue",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MinStringLength",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MinValue",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "PairedNullCheck",
                table: "DatasetColumns",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "SetNullsToZero",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "Source",
                table: "DatasetColumns",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "WarnOnDecimals",
                table: "DatasetColumns",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ColumnHeading",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "DatabaseNumber",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "DatabaseTable",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "ExpectLeadingZero",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "IntBytes",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "MaxStringLength",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "MaxValue",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "MinStringLength",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "MinValue",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "PairedNullCheck",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "SetNullsToZero",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "Source",
                table: "DatasetColumns");

            migrationBuilder.DropColumn(
                name: "WarnOnDecimals",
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

            modelBuilder.Entity("DalvoVik.Database.Models.DatasetColumn", b =>
                {
                    b.Property<string>("TargetColumn")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ColumnHeading");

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

                    b.Property<string>("Source");

                    b.Property<string>("TargetType");

                    b.Property<bool>("WarnOnDecimals");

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

            modelBuilder.Entity("DalvoVik.Database.Models.QiOption", b =>
                {
                    b.Property<string>("Name")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Value");

                    b.HasKey("Name");

                    b.ToTable("QiOptions");
                });
#pragma warning restore 612, 618
        }
    }
}
