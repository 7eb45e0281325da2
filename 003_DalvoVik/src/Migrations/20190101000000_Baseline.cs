/*
 * Creates the two tables of the starting schema: Hospitals, keyed by the text HospitalId, and
 * QiOptions, a store of one value per option name. The DbContext and Migration attributes tie the
 * migration to QIContext and give the id that EF Core uses to order it and to record it as
 * applied. Down drops both tables, which undoes Up and loses their rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoVik.Database;

namespace DalvoVik.Migrations
{
    /// <summary>
    /// The tables that the first migration's model already holds: hospitals and options.
    /// </summary>
    [DbContext(typeof(QIContext))]
    [Migration("20190101000000_Baseline")]
    public class Baseline : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Hospitals",
                columns: table => new
                {
                    HospitalId = table.Column<string>(nullable: false),
                    HospitalCo = table.Column<int>(nullable: true),
                    IsSelected = table.Column<bool>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    NumDischarges = table.Column<int>(nullable: true),
                    UserEdited = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    // HospitalId is the key, so two hospitals cannot share an id. IsSelected and
                    // UserEdited are required, while HospitalCo, Name and NumDischarges may be
                    // null.
                    table.PrimaryKey("PK_Hospitals", x => x.HospitalId);
                });

            migrationBuilder.CreateTable(
                name: "QiOptions",
                columns: table => new
                {
                    Name = table.Column<string>(nullable: false),
                    Value = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Name is the key, so each option holds at most one value.
                    table.PrimaryKey("PK_QiOptions", x => x.Name);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "Hospitals");
            migrationBuilder.DropTable(name: "QiOptions");
        }
    }
}
