/*
 * Drops the InputFiles table when applied and recreates it with its earlier columns when rolled
 * back, so the schema returns to its state before this migration.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoVik.Migrations
{
    public partial class RemoveInputFiles : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored row along with it.
            migrationBuilder.DropTable(
                name: "InputFiles");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the structure is restored, so any rows deleted by Up are gone and the rebuilt
            // table starts empty.
            migrationBuilder.CreateTable(
                name: "InputFiles",
                columns: table => new
                {
                    Key = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AddedDate = table.Column<DateTime>(nullable: false),
                    DataType = table.Column<string>(nullable: true),
                    IsCurrent = table.Column<bool>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    Path = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Key is the sole primary key; with SQLite autoincrement, ids from deleted
                    // rows are not handed out again.
                    table.PrimaryKey("PK_InputFiles", x => x.Key);
                });
        }
    }
}
