/*
 * Creates the Lookups table, where each row holds a category name, an integer value and a display
 * name, and records the entity model that results. Up creates the table with an autoincrementing
 * integer key, Down drops the whole table, and BuildTargetModel lists Lookups alongside the five
 * other mapped tables. Unlike the target model in the DatabaseColumn migration, this one includes
 * Lookups and lists no ColumnHeading on DatasetColumn.
 */
using Microsoft.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore.Infrastructure;

using Microsoft.EntityFrameworkCore.Migrations;

using DalvoVik.Database;



namespace DalvoVik.Migrations

{
    /// <summary>
    /// Binds the migration to QIContext. Its ID falls between those of the DatabaseColumn migration
    /// and the WarningMessage migration, so it is applied between them.
    /// </summary>
    [DbContext(typeof(QIContext))]

    [Migration("20190319185218_Added lookups to handle lookup values")]

    public class Addedlookupstohandlelookupvalues : Migration

    {

        protected override void Up(MigrationBuilder migrationBuilder)

        {

            // Id and LookupVal are non-nullable ints, while both string columns accept NULL. The
            // Sqlite:Autoincrement annotation makes SQLite assign Id itself: the first row gets 1,
            // and ids are not reused, so if rows 1 to 3 are inserted and row 3 is deleted, the
            // next insert gets 4.
            migrationBuilder.CreateTable(

                name: "Lookups",

                columns: table => new

                {

                    Id = table.Column<int>(nullable: false)

                        .Annotation("Sqlite:Autoincrement", true),

                    LookupCategoryName = table.Column<string>(nullable: true),

                    LookupVal = table.Column<int>(nullable: false),

                    LookupDisplayName = table.Column<string>(nullable: true)

                },

                constraints: table =>

                {

                    // Names the primary key constraint PK_Lookups on Id. No other constraint or
                    // index is created, so duplicate category and value pairs are accepted.
                    table.PrimaryKey("PK_Lookups", x => x.Id);

                });

        }



        protected override void Down(MigrationBuilder migrationBuilder)

        {

            // Drops the whole table, so every lookup row is lost. The Down methods of the other
            // migrations here drop single columns instead.
            migrationBuilder.DropTable(

                name: "Lookups");

        }



        /// <summary>
        /// Describes the model after Up. The Lookups entity here has to agree with the table that
        /// Up creates, with Id as its key.
        /// </summary>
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



            modelBuilder.Entity("DalvoVik.Database.Models.Lookups", b =>

                {

                    // ValueGeneratedOnAdd on Id matches the autoincrement column. On insert, EF
                    // leaves the value to the database and reads the generated key back.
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
