/*
 * Entity Framework Core migration that adds a nullable Guid column "ActivationToken" and a
 * nullable DateTime column "ActivationTokenTimestamp" to the Users table, and removes both on
 * rollback. BuildTargetModel describes the Users entity after this step, so it also lists the
 * password reset columns added by the PasswordResetToken migration, whose id sorts before this
 * one.
 */
using System;
using Dalveza.Server.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace Dalveza.Server.Migrations
{
    /// <summary>
    /// The DbContext attribute ties the migration to DalvezaContext, and the Migration id fixes
    /// where it runs in the ordered chain of migrations.
    /// </summary>
    [DbContext(typeof(DalvezaContext))]
    [Migration("20190516151944_ActivationToken")]
    public class ActivationToken : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get NULL and no default value is needed; this matches the
            // Guid? property on UserModel.
            migrationBuilder.AddColumn<Guid>(
                name: "ActivationToken",
                table: "Users",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ActivationTokenTimestamp",
                table: "Users",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up column by column, leaving Users as it was before the migration.
            migrationBuilder.DropColumn(
                name: "ActivationToken",
                table: "Users");
            
            migrationBuilder.DropColumn(
                name: "ActivationTokenTimestamp",
                table: "Users");
        }

        /// <summary>
        /// This snapshot is what EF compares the next model change against, so it must match
        /// UserModel after Up has run.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            modelBuilder.Entity("Dalveza.Server.Models.UserModel", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                // Both new properties are nullable, in line with the nullable columns created in
                // Up.
                b.Property<Guid?>("ActivationToken");
                
                b.Property<DateTime?>("ActivationTokenTimestamp");
                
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
