using DalvoVik.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoVik.Migrations
{
    [DbContext(typeof(QIContext))]
    [Migration("20190306163852_add-lookupvariable-table")]
    public class addlookupvariabletable : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "LookupVariables",
                columns: table => new
                {
                    QI_Variable = table.Column<string>(nullable: false),
                    Comments = table.Column<string>(nullable: true),
                    IQI = table.Column<string>(nullable: true),
                    IS_Recommended = table.Column<char>(nullable: false),
                    Indicator_Logic = table.Column<char>(nullable: false),
                    Is_Required = table.Column<char>(nullable: false),
                    PDI = table.Column<string>(nullable: true),
                    PQI = table.Column<string>(nullable: true),
                    PSI = table.Column<string>(nullable: true),
                    Risk_Adjustment = table.Column<char>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LookupVariables", x => x.QI_Variable);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "LookupVariables");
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

                    b.Property<char>("IS_Recommended");

                    b.Property<char>("Indicator_Logic");

                    b.Property<char>("Is_Required");

                    b.Property<string>("PDI");

                    b.Property<string>("PQI");

                    b.Property<string>("PSI");

                    b.Property<char>("Risk_Adjustment");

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
