/*
 * Entity Framework Core migration that adds a nullable Guid column "PasswordResetToken" and a
 * nullable DateTime column "PasswordResetTokenTimestamp" to the Users table, and removes both on
 * rollback. BuildTargetModel records the Users entity after this step; the activation token
 * columns are absent because that migration's id sorts after this one.
 */
using System;
using Dalveza.Server.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace Dalveza.Server.Migrations
{
    /// <summary>
    /// The Migration id orders this step before the ActivationToken migration.
    /// </summary>
    [DbContext(typeof(DalvezaContext))]
    [Migration("20190516150912_PasswordResetToken")]
    public class PasswordResetToken : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist simply get NULL, matching the Guid? property on
            // UserModel.
            migrationBuilder.AddColumn<Guid>(
                name: "PasswordResetToken",
                table: "Users",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "PasswordResetTokenTimestamp",
                table: "Users",
                nullable: true);
        }

        /// <summary>
        /// Drops exactly the two columns that Up added.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PasswordResetToken",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "PasswordResetTokenTimestamp",
                table: "Users");
        }

        /// <summary>
        /// EF uses this snapshot to compare the model at this point; it must list every Users
        /// column present once Up has run.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            modelBuilder.Entity("Dalveza.Server.Models.UserModel", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<DateTime>("CreatedOn");

                b.Property<string>("Email");

                b.Property<bool>("EmailChecked");

                b.Property<DateTime?>("LastModified");

                b.Property<string>("Password");
                
                b.Property<Guid?>("PasswordResetToken");

                b.Property<DateTime?>("PasswordResetTokenTimestamp");

                b.Property<string>("Username");

                b.HasKey("Id");
                
                b.ToTable("Users");
            });
        }
    }
}
