using DalvoVik.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoVik.Migrations
{
    [DbContext(typeof(QIContext))]
    [Migration("20230517160602_addLookupCountyTable")]
    partial class addLookupCountyTable
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.14-servicing-32113");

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

            modelBuilder.Entity("DalvoVik.Database.Models.LookupCounty", b =>
                {
                    b.Property<int>("FipsStCo")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("CountyDesc");

                    b.Property<int>("FipsState");

                    b.Property<int>("MA_1999");

                    b.Property<string>("MA_1999_Desc");

                    b.Property<int>("MA_2003");

                    b.Property<string>("MA_2003_Desc");

                    b.Property<int>("ModifiedFips");

                    b.Property<int>("PovCat");

                    b.Property<string>("StateDesc");

                    b.Property<string>("StateLongDesc");

                    b.Property<string>("UserDefined");

                    b.HasKey("FipsStCo");

                    b.ToTable("LookupCounties");
                });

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
