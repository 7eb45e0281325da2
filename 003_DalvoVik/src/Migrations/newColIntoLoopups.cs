/*
 * Adds a nullable text column, LookupTxtVal, to the existing Lookups table and removes it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoVik.Migrations
{
    /// <inheritdoc />
    public partial class newColIntoLoopups : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows stay valid without a default and read
            // back as null.
            migrationBuilder.AddColumn<string>(
                name: "LookupTxtVal",
                table: "Lookups",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values stored in this column.
            migrationBuilder.DropColumn(
                name: "LookupTxtVal",
                table: "Lookups");
        }
    }
}
