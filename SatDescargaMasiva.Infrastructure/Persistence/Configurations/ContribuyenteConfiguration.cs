/*
 * Maps taxpayers to the Contribuyentes table, with a required, unique RFC and the authentication
 * method stored as text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Infrastructure.Persistence.Configurations;

public class ContribuyenteConfiguration : IEntityTypeConfiguration<Contribuyente>
{
    public void Configure(EntityTypeBuilder<Contribuyente> builder)
    {
        builder.ToTable("Contribuyentes");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.Rfc).HasMaxLength(13).IsRequired();
        // A second taxpayer with the same RFC fails on save.
        builder.HasIndex(e => e.Rfc).IsUnique();
        builder.Property(e => e.Nombre).HasMaxLength(200).IsRequired();
        builder.Property(e => e.CertificadoPath).HasMaxLength(500);
        builder.Property(e => e.KeyPath).HasMaxLength(500);
        // HasConversion<string> stores the enum member's name rather than its number. Names must
        // therefore fit in 20 characters, and renaming a member stops existing rows from reading
        // back.
        builder.Property(e => e.MetodoAutenticacion).HasDefaultValue(MetodoAutenticacion.Fiel).HasMaxLength(20)
            .HasConversion<string>();
        builder.Property(e => e.KeyPasswordEncrypted);
        builder.Property(e => e.RutaXml).HasMaxLength(500);
        builder.Property(e => e.Activo).HasDefaultValue(true);
        builder.Property(e => e.Creado);
    }
}
