/*
 * Entity Framework context for the master database, holding Contribuyente and FielCentral rows.
 * Their table mapping comes from the two configuration classes applied in OnModelCreating.
 */
using Microsoft.EntityFrameworkCore;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public class MasterDbContext : DbContext
{
    public MasterDbContext(DbContextOptions<MasterDbContext> options) : base(options)
    {
    }

    public DbSet<Contribuyente> Contribuyentes => Set<Contribuyente>();
    public DbSet<FielCentral> FielsCentrales => Set<FielCentral>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        
        modelBuilder.ApplyConfiguration(new Configurations.ContribuyenteConfiguration());
        modelBuilder.ApplyConfiguration(new Configurations.FielCentralConfiguration());
    }
}
