/*
 * Entity Framework Core context over a SQLite file in Core.DataDirectory that exposes the users
 * and three statistic tables. OnConfiguring sets that path for every instance, including ones
 * built with injected options. OnModelCreating gives Username and Email separate unique indexes.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Dalveza.Server.Models;

namespace Dalveza.Server.Models
{
    public class DalvezaContext : DbContext
    {
        public DalvezaContext() { }

        public DalvezaContext(DbContextOptions<DalvezaContext> options) : base(options) { }

        public DbSet<UserModel> Users { get; set; }

        public DbSet<ConnectedUsersStat> ConnectedUsersStats { get; set; }

        public DbSet<DataTransferStat> DataTransferStats { get; set; }

        public DbSet<UserTransferStat> UserTransferStats { get; set; }
        
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            optionsBuilder.UseSqlite("Data Source=" + Path.Combine(Core.DataDirectory, "qstvpn.db"));
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder) {
            modelBuilder.Entity<UserModel>().HasIndex(b => b.Username).IsUnique();
            modelBuilder.Entity<UserModel>().HasIndex(b => b.Email).IsUnique();
        }
    }
}
