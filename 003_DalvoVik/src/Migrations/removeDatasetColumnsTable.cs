/*
 * Defines an Entity Framework Core migration that removes the DatasetColumns table on upgrade and
 * rebuilds its schema on downgrade. Up and Down form a pair run by the migrations tool, and the
 * snapshot this class targets has no DatasetColumns entity. Down restores only the columns and
 * key, not any rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoVik.Migrations
{
    public partial class removeDatasetColumnsTable : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every row it held, because nothing here copies that data
            // elsewhere first.
            migrationBuilder.DropTable(
                name: "DatasetColumns");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rebuilds the table with twenty columns, and the non-nullable int and bool columns
            // get no default value from this call.
            migrationBuilder.CreateTable(
                name: "DatasetColumns",
                columns: table => new
                {
                    VariableName = table.Column<string>(nullable: false),
                    Comments = table.Column<string>(nullable: true),
                    DimensionCategory = table.Column<int>(nullable: false),
                    DisplayGroup = table.Column<string>(nullable: true),
                    DisplayName = table.Column<string>(nullable: true),
                    ExcludeSyn = table.Column<bool>(nullable: false),
                    IQI = table.Column<int>(nullable: false),
                    IS_Recommended = table.Column<bool>(nullable: false),
                    Indicator_Logic = table.Column<bool>(nullable: false),
                    Is_Required = table.Column<int>(nullable: false),
                    OrderCategory = table.Column<int>(nullable: false),
                    PDI = table.Column<int>(nullable: false),
                    PQI = table.Column<int>(nullable: false),
                    PQIDescription = table.Column<string>(nullable: true),
                    PQIEnabled = table.Column<bool>(nullable: false),
                    PSI = table.Column<int>(nullable: false),
                    QiSource = table.Column<string>(nullable: true),
                    ReadonlyColumns = table.Column<string>(nullable: true),
                    Risk_Adjustment = table.Column<bool>(nullable: false),
                    SourceTable = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // VariableName is the single-column primary key, so each restored row needs a
                    // distinct, non-null name.
                    table.PrimaryKey("PK_DatasetColumns", x => x.VariableName);
                });
        }
    }
}
