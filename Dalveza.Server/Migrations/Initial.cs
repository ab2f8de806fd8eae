/*
 * An Entity Framework Core migration for DalvezaContext that creates the Users table on SQLite,
 * and whose Down drops it again. Ids are assigned by the database, Email is limited to 256
 * characters, and only LastModified may be null.
 */
using System;
using Dalveza.Server.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dalveza.Server.Migrations
{
    /// <summary>
    /// Creates the Users table that PasswordResetToken adds its columns to.
    /// </summary>
    [DbContext(typeof(DalvezaContext))]
    [Migration("20190516140000_Initial")]
    public class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
                    CreatedOn = table.Column<DateTime>(nullable: false),
                    Email = table.Column<string>(maxLength: 256, nullable: false),
                    EmailChecked = table.Column<bool>(nullable: false),
                    LastModified = table.Column<DateTime>(nullable: true),
                    Password = table.Column<string>(nullable: false),
                    Username = table.Column<string>(nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_Users", x => x.Id));
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes all user rows along with it.
            migrationBuilder.DropTable(name: "Users");
        }
    }
}
