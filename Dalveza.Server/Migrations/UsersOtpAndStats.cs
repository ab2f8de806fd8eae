/*
 * Moves Users to its account, token and one-time-password columns, adds unique indexes on Email
 * and Username, and creates three statistics tables: connected-user counts, overall data transfer
 * and per-user transfer. Up replaces EmailChecked with Activated and gives every new non-null
 * column a default, so that existing rows stay valid. Down reverses this: the per-user table goes
 * first because it references Users, followed by the other tables, the indexes and the columns,
 * and EmailChecked is restored last.
 */
using System;
using Dalveza.Server.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dalveza.Server.Migrations
{
    /// <summary>
    /// Takes Users from ActivationToken to the columns and indexes that AddOtpActivatedField's
    /// snapshot has (less OtpActivated, which that migration adds; Initial already made Email,
    /// Password and Username required), and creates the statistics tables.
    /// </summary>
    [DbContext(typeof(DalvezaContext))]
    [Migration("20210211160000_UsersOtpAndStats")]
    public class UsersOtpAndStats : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite drops a column in place only as plain SQL; the operation would need a model.
            migrationBuilder.Sql("ALTER TABLE \"Users\" DROP COLUMN \"EmailChecked\";");
            // EmailChecked is already gone at this point, so its values are not carried over and
            // every existing user starts with Activated set to false.
            migrationBuilder.AddColumn<bool>(name: "Activated", table: "Users", nullable: false, defaultValue: false);
            migrationBuilder.AddColumn<string>(name: "AuthToken", table: "Users", nullable: true);
            // Existing rows get 0 for this non-null column; the nullable columns around it start
            // empty.
            migrationBuilder.AddColumn<ulong>(name: "AuthTokenTimestamp", table: "Users", nullable: false, defaultValue: 0ul);
            migrationBuilder.AddColumn<bool>(name: "OtpEnabled", table: "Users", nullable: false, defaultValue: false);
            migrationBuilder.AddColumn<Guid>(name: "OtpResetToken", table: "Users", nullable: true);
            migrationBuilder.AddColumn<DateTime>(name: "OtpResetTokenTimestamp", table: "Users", nullable: true);
            migrationBuilder.AddColumn<string>(name: "OtpSecretKey", table: "Users", nullable: true);
            // Creating either unique index fails if existing rows already share an email or a
            // username.
            migrationBuilder.CreateIndex(name: "IX_Users_Email", table: "Users", column: "Email", unique: true);
            migrationBuilder.CreateIndex(name: "IX_Users_Username", table: "Users", column: "Username", unique: true);

            // Each statistics table has the same CreatedOn and LastModified columns as Users, plus
            // a required Timestamp of its own.
            migrationBuilder.CreateTable(
                name: "ConnectedUsersStats",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
                    CreatedOn = table.Column<DateTime>(nullable: false),
                    LastModified = table.Column<DateTime>(nullable: true),
                    Timestamp = table.Column<DateTime>(nullable: false),
                    Users = table.Column<long>(nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_ConnectedUsersStats", x => x.Id));

            // In and Out are 64-bit counts, which matches the long byte counts that the management
            // interface reports.
            migrationBuilder.CreateTable(
                name: "DataTransferStats",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
                    CreatedOn = table.Column<DateTime>(nullable: false),
                    In = table.Column<long>(nullable: false),
                    LastModified = table.Column<DateTime>(nullable: true),
                    Out = table.Column<long>(nullable: false),
                    Timestamp = table.Column<DateTime>(nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_DataTransferStats", x => x.Id));

            migrationBuilder.CreateTable(
                name: "UserTransferStats",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
                    CreatedOn = table.Column<DateTime>(nullable: false),
                    In = table.Column<long>(nullable: false),
                    LastModified = table.Column<DateTime>(nullable: true),
                    Out = table.Column<long>(nullable: false),
                    Timestamp = table.Column<DateTime>(nullable: false),
                    UserId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserTransferStats", x => x.Id);
                    // Deleting a user also deletes that user's transfer rows, through the
                    // cascading foreign key.
                    table.ForeignKey("FK_UserTransferStats_Users_UserId", x => x.UserId, "Users", "Id", onDelete: ReferentialAction.Cascade);
                });

            // Indexes the foreign key column so that lookups and cascade deletes by user do not
            // scan the whole table.
            migrationBuilder.CreateIndex(name: "IX_UserTransferStats_UserId", table: "UserTransferStats", column: "UserId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because it holds a foreign key to Users.
            migrationBuilder.DropTable(name: "UserTransferStats");
            migrationBuilder.DropTable(name: "DataTransferStats");
            migrationBuilder.DropTable(name: "ConnectedUsersStats");
            // The indexes are dropped before the columns are changed, in reverse order of their
            // creation in Up.
            migrationBuilder.DropIndex(name: "IX_Users_Email", table: "Users");
            migrationBuilder.DropIndex(name: "IX_Users_Username", table: "Users");
            migrationBuilder.DropColumn(name: "Activated", table: "Users");
            migrationBuilder.DropColumn(name: "AuthToken", table: "Users");
            migrationBuilder.DropColumn(name: "AuthTokenTimestamp", table: "Users");
            migrationBuilder.DropColumn(name: "OtpEnabled", table: "Users");
            migrationBuilder.DropColumn(name: "OtpResetToken", table: "Users");
            migrationBuilder.DropColumn(name: "OtpResetTokenTimestamp", table: "Users");
            migrationBuilder.DropColumn(name: "OtpSecretKey", table: "Users");
            // EmailChecked comes back false for every user; Activated values are not copied back
            // before that column is dropped.
            migrationBuilder.AddColumn<bool>(name: "EmailChecked", table: "Users", nullable: false, defaultValue: false);
        }
    }
}
