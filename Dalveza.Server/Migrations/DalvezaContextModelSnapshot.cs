/*
 * Model snapshot that EF Core compares with DalvezaContext when a new migration is added, to find
 * what has changed. It matches the target model of the OtpActivated migration column for column.
 * Only the order of the Email facet calls differs, so that migration leaves no pending model
 * change. Adding a migration rewrites this class, and it must keep matching the latest migration's
 * target model.
 */
using Dalveza.Server.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dalveza.Server.Migrations
{
    /// <summary>
    /// The attribute binds the snapshot to DalvezaContext so that the tooling picks it for that
    /// context.
    /// </summary>
    [DbContext(typeof(DalvezaContext))]
    internal class DalvezaContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Builds the current model from string entity names rather than CLR types, so the snapshot
        /// does not depend on how the model classes look later.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "3.1.3");

            modelBuilder.Entity("Dalveza.Server.Models.ConnectedUsersStat", b =>
               {
                   // The key is generated by the database on insert.
                   b.Property<int>("Id")
                       .ValueGeneratedOnAdd()
                       .HasColumnType("INTEGER");
                   b.Property<System.DateTime>("CreatedOn")
                       .HasColumnType("TEXT");
                   b.Property<System.DateTime?>("LastModified")
                       .HasColumnType("TEXT");
                   b.Property<System.DateTime>("Timestamp")
                       .HasColumnType("TEXT");
                   // Users holds a 64-bit count.
                   b.Property<long>("Users")
                       .HasColumnType("INTEGER");
                   b.HasKey("Id");
                   b.ToTable("ConnectedUsersStats");
               });

            modelBuilder.Entity("Dalveza.Server.Models.DataTransferStat", b =>
               {
                   b.Property<int>("Id")
                       .ValueGeneratedOnAdd()
                       .HasColumnType("INTEGER");
                   b.Property<System.DateTime>("CreatedOn")
                       .HasColumnType("TEXT");
                   // In and Out are 64-bit totals for a stat row.
                   b.Property<long>("In")
                       .HasColumnType("INTEGER");
                   b.Property<System.DateTime?>("LastModified")
                       .HasColumnType("TEXT");
                   b.Property<long>("Out")
                       .HasColumnType("INTEGER");
                   b.Property<System.DateTime>("Timestamp")
                       .HasColumnType("TEXT");
                   b.HasKey("Id");
                   b.ToTable("DataTransferStats");
               });

            modelBuilder.Entity("Dalveza.Server.Models.UserModel", b =>
               {
                   b.Property<int>("Id")
                       .ValueGeneratedOnAdd()
                       .HasColumnType("INTEGER");
                   b.Property<bool>("Activated")
                       .HasColumnType("INTEGER");
                   b.Property<System.Guid?>("ActivationToken")
                       .HasColumnType("TEXT");
                   b.Property<System.DateTime?>("ActivationTokenTimestamp")
                       .HasColumnType("TEXT");
                   b.Property<string>("AuthToken")
                       .HasColumnType("TEXT");
                   // This timestamp is an unsigned 64-bit integer stored as INTEGER.
                   b.Property<ulong>("AuthTokenTimestamp")
                       .HasColumnType("INTEGER");
                   b.Property<System.DateTime>("CreatedOn")
                       .HasColumnType("TEXT");
                   // Email is required and at most 256 characters, and it is also unique.
                   b.Property<string>("Email")
                       .IsRequired()
                       .HasMaxLength(256)
                       .HasColumnType("TEXT");
                   b.Property<System.DateTime?>("LastModified")
                       .HasColumnType("TEXT");
                   // OtpActivated appears here because the latest migration added it.
                   b.Property<bool>("OtpActivated")
                       .HasColumnType("INTEGER");
                   b.Property<bool>("OtpEnabled")
                       .HasColumnType("INTEGER");
                   b.Property<System.Guid?>("OtpResetToken")
                       .HasColumnType("TEXT");
                   b.Property<System.DateTime?>("OtpResetTokenTimestamp")
                       .HasColumnType("TEXT");
                   b.Property<string>("OtpSecretKey")
                       .HasColumnType("TEXT");
                   b.Property<string>("Password")
                       .IsRequired()
                       .HasColumnType("TEXT");
                   b.Property<System.Guid?>("PasswordResetToken")
                       .HasColumnType("TEXT");
                   b.Property<System.DateTime?>("PasswordResetTokenTimestamp")
                       .HasColumnType("TEXT");
                   b.Property<string>("Username")
                       .IsRequired()
                       .HasColumnType("TEXT");
                   b.HasKey("Id");
                   // These unique indexes make a repeated email or username fail when saved.
                   b.HasIndex("Email")
                       .IsUnique();
                   b.HasIndex("Username")
                       .IsUnique();
                   b.ToTable("Users");
               });

            modelBuilder.Entity("Dalveza.Server.Models.UserTransferStat", b =>
               {
                   b.Property<int>("Id")
                       .ValueGeneratedOnAdd()
                       .HasColumnType("INTEGER");
                   b.Property<System.DateTime>("CreatedOn")
                       .HasColumnType("TEXT");
                   b.Property<long>("In")
                       .HasColumnType("INTEGER");
                   b.Property<System.DateTime?>("LastModified")
                       .HasColumnType("TEXT");
                   b.Property<long>("Out")
                       .HasColumnType("INTEGER");
                   b.Property<System.DateTime>("Timestamp")
                       .HasColumnType("TEXT");
                   b.Property<int>("UserId")
                       .HasColumnType("INTEGER");
                   b.HasKey("Id");
                   // UserId is indexed for the relationship below.
                   b.HasIndex("UserId");
                   b.ToTable("UserTransferStats");
               });

            // The relationship is declared in its own block after all the entity types.
            modelBuilder.Entity("Dalveza.Server.Models.UserTransferStat", b =>
               {
                   // Cascade delete removes a user's transfer stats along with the user, and
                   // IsRequired keeps UserId non-null.
                   b.HasOne("Dalveza.Server.Models.UserModel", "User")
                       .WithMany()
                       .HasForeignKey("UserId")
                       .OnDelete(DeleteBehavior.Cascade)
                       .IsRequired();
               });
        }
    }
}
