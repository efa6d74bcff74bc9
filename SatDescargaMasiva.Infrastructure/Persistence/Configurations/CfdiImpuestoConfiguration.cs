/*
 * Maps CFDI tax lines to the CfdIImpuestos table, where each row belongs to one CfdiDescargado
 * through CfdiDescargadoId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Persistence.Configurations;

public class CfdiImpuestoConfiguration : IEntityTypeConfiguration<CfdIImpuesto>
{
    public void Configure(EntityTypeBuilder<CfdIImpuesto> builder)
    {
        builder.ToTable("CfdIImpuestos");

        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id);

        builder.Property(e => e.Tipo).HasMaxLength(10);
        builder.Property(e => e.Impuesto).HasMaxLength(10);
        builder.Property(e => e.TipoFactor).HasMaxLength(10);
        // Six decimal places keep values such as 0.123456 unrounded, which is finer than the two
        // places used for the CFDI totals.
        builder.Property(e => e.TasaOCuota).HasPrecision(18, 6);
        builder.Property(e => e.Base).HasPrecision(18, 6);
        builder.Property(e => e.Importe).HasPrecision(18, 6);

        builder.HasIndex(e => e.CfdiDescargadoId).HasDatabaseName("IX_CfdIImpuesto_CfdiDescargadoId");

        // Cascade deletes a CFDI's tax rows together with the CFDI.
        builder.HasOne(e => e.CfdiDescargado)
            .WithMany(c => c.Impuestos)
            .HasForeignKey(e => e.CfdiDescargadoId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
