/*
 * Moves the schema to the full model. Up drops LookupVariables and creates six tables: data-type
 * settings, input files, telemetry logs, telemetry transmissions, users, and each user's telemetry
 * choice. Down drops those six tables and recreates LookupVariables. Column types are SQLite
 * storage classes: bools are stored as INTEGER, and Guids and date-times as TEXT. Neither
 * direction carries rows across, so a round trip leaves LookupVariables empty and the six new
 * tables gone.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoVik.Migrations
{
    /// <inheritdoc />
    public partial class CompleteModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping LookupVariables deletes its rows, and this migration copies them nowhere.
            // Down rebuilds the table only.
            migrationBuilder.DropTable(
                name: "LookupVariables");

            // Key is an AUTOINCREMENT integer, so SQLite assigns ids in rising order and does not
            // reuse the id of a deleted row. DataType, SettingKey and Value may all be null.
            migrationBuilder.CreateTable(
                name: "DataTypeSettings",
                columns: table => new
                {
                    Key = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DataType = table.Column<string>(type: "TEXT", nullable: true),
                    SettingKey = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataTypeSettings", x => x.Key);
                });

            // AddedDate is kept as plain text, not as a date column. IsCurrent and IsComplete are
            // required flags stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "InputFiles",
                columns: table => new
                {
                    Key = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    DataType = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    AddedDate = table.Column<string>(type: "TEXT", nullable: true),
                    AddedBy = table.Column<string>(type: "TEXT", nullable: true),
                    IsCurrent = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsComplete = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InputFiles", x => x.Key);
                });

            // The Guid key LogId is stored as text, and TransmissionTimeStamp may be null.
            migrationBuilder.CreateTable(
                name: "Telemetries",
                columns: table => new
                {
                    LogId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Log = table.Column<string>(type: "TEXT", nullable: true),
                    TransmissionTimeStamp = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Telemetries", x => x.LogId);
                });

            // One row per transmission, with a required time and a required success flag.
            migrationBuilder.CreateTable(
                name: "TelemetryTransmissionLogs",
                columns: table => new
                {
                    TransmissionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TransmissionDateTime = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IsSuccessful = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TelemetryTransmissionLogs", x => x.TransmissionId);
                });

            // Email is the key, so each address has one row. All the other text columns may be
            // null, and the three flags are required.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: true),
                    LastName = table.Column<string>(type: "TEXT", nullable: true),
                    Salt = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    Comment = table.Column<string>(type: "TEXT", nullable: true),
                    Role = table.Column<string>(type: "TEXT", nullable: true),
                    LastLoggedIn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    IsForgotPassword = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LoggingOptions = table.Column<string>(type: "TEXT", nullable: true),
                    OtherOptions = table.Column<string>(type: "TEXT", nullable: true),
                    IsPromptPwdChange = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Email);
                });

            // UserName is the key, so each user has one telemetry status. The update time is a
            // DateTime, while the other tables' timestamps are DateTimeOffset.
            migrationBuilder.CreateTable(
                name: "UserTelemetryStatuses",
                columns: table => new
                {
                    UserName = table.Column<string>(type: "TEXT", nullable: false),
                    IsOptedIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsAcknowledged = table.Column<bool>(type: "INTEGER", nullable: false),
                    OptedStatusUpdateDateTime = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserTelemetryStatuses", x => x.UserName);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Up declares no foreign keys among these tables, so the order of the drops is free.
            migrationBuilder.DropTable(
                name: "DataTypeSettings");

            migrationBuilder.DropTable(
                name: "InputFiles");

            migrationBuilder.DropTable(
                name: "Telemetries");

            migrationBuilder.DropTable(
                name: "TelemetryTransmissionLogs");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "UserTelemetryStatuses");

            // Recreates LookupVariables with QI_Variable as its key and required flags for
            // Is_Required, IS_Recommended, Indicator_Logic and Risk_Adjustment. The table comes
            // back with no rows.
            migrationBuilder.CreateTable(
                name: "LookupVariables",
                columns: table => new
                {
                    QI_Variable = table.Column<string>(type: "TEXT", nullable: false),
                    Comments = table.Column<string>(type: "TEXT", nullable: true),
                    IQI = table.Column<string>(type: "TEXT", nullable: true),
                    IS_Recommended = table.Column<bool>(type: "INTEGER", nullable: false),
                    Indicator_Logic = table.Column<bool>(type: "INTEGER", nullable: false),
                    Is_Required = table.Column<bool>(type: "INTEGER", nullable: false),
                    PDI = table.Column<string>(type: "TEXT", nullable: true),
                    PQI = table.Column<string>(type: "TEXT", nullable: true),
                    PSI = table.Column<string>(type: "TEXT", nullable: true),
                    Risk_Adjustment = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LookupVariables", x => x.QI_Variable);
                });
        }
    }
}
