using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace DalvoVik.Migrations
{
    [DbContext(typeof(QIContext))]
    [Migration("20230323110041_RemoveInputFiles")]
    partial class RemoveInputFiles
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.8-servicing-32085");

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
