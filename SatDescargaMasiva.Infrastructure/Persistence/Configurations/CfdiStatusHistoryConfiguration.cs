using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Persistence.Configurations;

/// <summary>
/// Log of invoice status changes, linked to the taxpayer and to the UUID as text, not to the
/// invoice row.
/// </summary>
public class CfdiStatusHistoryConfiguration : IEntityTypeConfiguration<CfdiStatusHistory>
{
    public void Configure(EntityTypeBuilder<CfdiStatusHistory> builder)
    {
        builder.ToTable("CfdiStatusHistories");

        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id);

        builder.Property(e => e.Uuid).HasMaxLength(36).IsRequired();
        builder.Property(e => e.EstadoAnterior).HasMaxLength(20);
        builder.Property(e => e.EstadoNuevo).HasMaxLength(20);
        builder.Property(e => e.FechaCambio);
        builder.Property(e => e.MetodoDeteccion).HasMaxLength(50);

        // The taxpayers live in the master database, not in the taxpayer's own database where
        // this table is, so ContribuyenteId carries no foreign key here.
        builder.Ignore(e => e.Contribuyente);

        // Not unique, because one invoice can change status several times.
        builder.HasIndex(e => new { e.ContribuyenteId, e.Uuid }).HasDatabaseName("IX_CfdiStatusHistory_ContribuyenteId_Uuid");
    }
}
