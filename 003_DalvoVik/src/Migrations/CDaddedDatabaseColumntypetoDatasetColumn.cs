/*
 * Adds a nullable text column, DatabaseColumn, to DatasetColumns and records the entity model that
 * results. Up adds the column, Down drops it, and BuildTargetModel lists five tables. Lookups is
 * not among them because the lookups migration, whose ID sorts later, creates it. This
 * DatasetColumn entity also lists a ColumnHeading property that the other target models in this
 * document do not.
 */
using Microsoft.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore.Infrastructure;

using Microsoft.EntityFrameworkCore.Migrations;

using DalvoVik.Database;



namespace DalvoVik.Migrations

{
    /// <summary>
    /// Binds the migration to QIContext. Its ID has the smallest numeric prefix of the migrations
    /// shown, so it is applied first among them.
    /// </summary>
    [DbContext(typeof(QIContext))]

    [Migration("20190315125805_CD added DatabaseColumn type to DatasetColumn")]

    public class CDaddedDatabaseColumntypetoDatasetColumn : Migration

    {

        protected override void Up(MigrationBuilder migrationBuilder)

        {

            // The column is nullable, so existing rows receive NULL and no default value is
            // required.
            migrationBuilder.AddColumn<string>(

                name: "DatabaseColumn",

                table: "DatasetColumns",

                nullable: true);

        }



        protected override void Down(MigrationBuilder migrationBuilder)

        {

            // Removes the column and any DatabaseColumn names stored in it. Reapplying Up brings
            // the column back with NULL in every row.
            migrationBuilder.DropColumn(

                name: "DatabaseColumn",

                table: "DatasetColumns");

        }



        /// <summary>
        /// Describes the model once Up has run, so DatabaseColumn appears on DatasetColumn.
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



            // Keyed by TargetColumn, so each target column name occurs in at most one row.
            modelBuilder.Entity("DalvoVik.Database.Models.DatasetColumn", b =>

                {

                    b.Property<string>("TargetColumn")

                        .ValueGeneratedOnAdd();



                    // In this model ColumnHeading is a plain string property. It is separate from
                    // the AutomatchColumns key of the same name.
                    b.Property<string>("ColumnHeading");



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



            // QiOptions stores pairs of name and value strings keyed by Name, so each option name
            // occurs at most once.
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
