/*
 * Creates the LookupCounties table when this migration is applied and drops it when it is rolled
 * back. Up and Down are exact inverses, so rolling back also deletes every row in the table. The
 * columns match the LookupCounty entity in the companion model snapshot.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoVik.Migrations
{
    /// <inheritdoc />
    public partial class addLookupCountyTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // FipsStCo is both the primary key and a SQLite autoincrement column, so inserts that
            // omit it get a generated value; int columns reject null, while text columns accept
            // it.
            migrationBuilder.CreateTable(
                name: "LookupCounties",
                columns: table => new
                {
                    FipsStCo = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FipsState = table.Column<int>(nullable: false),
                    ModifiedFips = table.Column<int>(nullable: false),
                    CountyDesc = table.Column<string>(nullable: true),
                    StateDesc = table.Column<string>(nullable: true),
                    StateLongDesc = table.Column<string>(nullable: true),
                    UserDefined = table.Column<string>(nullable: true),
                    PovCat = table.Column<int>(nullable: false),
                    MA_1999 = table.Column<int>(nullable: false),
                    MA_1999_Desc = table.Column<string>(nullable: true),
                    MA_2003 = table.Column<int>(nullable: false),
                    MA_2003_Desc = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // With a single-column key, no two rows can share a FipsStCo value.
                    table.PrimaryKey("PK_LookupCounties", x => x.FipsStCo);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The data is not copied anywhere before the table is dropped.
            migrationBuilder.DropTable(
                name: "LookupCounties");
        }
    }
}
