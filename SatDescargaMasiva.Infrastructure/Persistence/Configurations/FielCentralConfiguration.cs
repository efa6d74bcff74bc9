/*
 * Maps each taxpayer's stored certificate, encrypted key and encrypted password to the
 * FielsCentrales table, one row per Contribuyente.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Persistence.Configurations;

public class FielCentralConfiguration : IEntityTypeConfiguration<FielCentral>
{
    public void Configure(EntityTypeBuilder<FielCentral> builder)
    {
        builder.ToTable("FielsCentrales");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.ContribuyenteId).IsRequired();

        builder.Property(e => e.CertificadoData).IsRequired();
        builder.Property(e => e.KeyEncrypted).IsRequired();
        builder.Property(e => e.PasswordEncrypted).IsRequired();
        builder.Property(e => e.Creado);
        builder.Property(e => e.Actualizado);

        // The foreign key sits on FielCentral, and Cascade removes this row when its Contribuyente
        // is deleted.
        builder.HasOne(e => e.Contribuyente)
            .WithOne(c => c.FielCentral)
            .HasForeignKey<FielCentral>(e => e.ContribuyenteId)
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired(false);

        // The unique index keeps the relationship one-to-one in the database, so a second row for
        // the same taxpayer fails on save.
        builder.HasIndex(e => e.ContribuyenteId).IsUnique();
    }
}
