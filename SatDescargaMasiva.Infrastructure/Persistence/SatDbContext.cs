/*
 * Entity Framework context for one RFC's own database, holding SolicitudDescarga, CfdiDescargado,
 * CfdiStatusHistory and CfdIImpuesto rows, each mapped by a configuration class in
 * OnModelCreating. PostgreSqlInitializer builds each RFC database's schema from this model.
 */
using Microsoft.EntityFrameworkCore;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Persistence;

public class SatDbContext : DbContext
{
    public SatDbContext(DbContextOptions<SatDbContext> options) : base(options)
    {
    }

    public DbSet<SolicitudDescarga> SolicitudesDescarga => Set<SolicitudDescarga>();
    public DbSet<CfdiDescargado> CfdIsDescargados => Set<CfdiDescargado>();
    public DbSet<CfdiStatusHistory> CfdiStatusHistories => Set<CfdiStatusHistory>();
    public DbSet<CfdIImpuesto> CfdIImpuestos => Set<CfdIImpuesto>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.ApplyConfiguration(new Configurations.SolicitudDescargaConfiguration());
        modelBuilder.ApplyConfiguration(new Configurations.CfdiDescargadoConfiguration());
        modelBuilder.ApplyConfiguration(new Configurations.CfdiStatusHistoryConfiguration());
        modelBuilder.ApplyConfiguration(new Configurations.CfdiImpuestoConfiguration());
    }
}
