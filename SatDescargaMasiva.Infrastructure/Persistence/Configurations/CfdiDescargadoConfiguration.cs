/*
 * Maps the downloaded-CFDI entity to the CfdIsDescargados table with the Entity Framework Core
 * fluent API. It sets column lengths, decimal precision, a currency default, lookup indexes and
 * the link to the download request each row came from. EF Core runs Configure while building the
 * model, so these rules shape the schema that migrations create.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Persistence.Configurations;

public class CfdiDescargadoConfiguration : IEntityTypeConfiguration<CfdiDescargado>
{
    public void Configure(EntityTypeBuilder<CfdiDescargado> builder)
    {
        builder.ToTable("CfdIsDescargados");

        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id);

        // 36 characters fits a UUID in hyphenated text form (32 hex digits plus 4 hyphens), and
        // IsRequired makes the column non-nullable.
        builder.Property(e => e.Uuid).HasMaxLength(36).IsRequired();

        // Index unique compuesto: mismo CFDI solo una vez por contribuyente
        builder.HasIndex(e => new { e.ContribuyenteId, e.Uuid })
            .IsUnique()
            .HasDatabaseName("IX_CfdiDescargado_ContribuyenteId_Uuid");

        builder.Property(e => e.RfcEmisor).HasMaxLength(13);
        builder.Property(e => e.NombreEmisor).HasMaxLength(300);
        builder.Property(e => e.RfcReceptor).HasMaxLength(13);
        builder.Property(e => e.NombreReceptor).HasMaxLength(300);
        // Precision 18, 2 keeps 16 digits before the point and 2 after, so the largest amount is
        // 9999999999999999.99.
        builder.Property(e => e.Total).HasPrecision(18, 2);
        builder.Property(e => e.Subtotal).HasPrecision(18, 2);
        builder.Property(e => e.Iva).HasPrecision(18, 2);
        builder.Property(e => e.FormaPago).HasMaxLength(50);
        // EF leaves the column out of the insert while Moneda is null, so the database default
        // fills in MXN.
        builder.Property(e => e.Moneda).HasMaxLength(5).HasDefaultValue("MXN");

        builder.Property(e => e.RutaXml).HasMaxLength(500);
        builder.Property(e => e.FechaDescarga);
        builder.Property(e => e.RutaAcuse).HasMaxLength(500);
        builder.Property(e => e.RutaPdf).HasMaxLength(500);
        // Both columns stay nullable, so a row can be stored before any status or cancellation
        // date is known.
        builder.Property(c => c.EstadoSat).IsRequired(false);
        builder.Property(c => c.FechaCancelacion).IsRequired(false);
        builder.Property(e => e.UltimaVerificacion);

        builder.Property(e => e.TipoCfdi).HasMaxLength(5);
        builder.Property(e => e.VersionCfdi).HasMaxLength(10);
        builder.Property(e => e.EfectoComprobante).HasMaxLength(30);
        builder.Property(e => e.UsoCFDI).HasMaxLength(10);
        builder.Property(e => e.MetodoPago).HasMaxLength(10);
        builder.Property(e => e.EstadoCancelacion).HasMaxLength(30);
        builder.Property(e => e.CfdiRelacionadosUuids).HasMaxLength(500);
        builder.Property(e => e.Serie).HasMaxLength(30);
        builder.Property(e => e.Folio).HasMaxLength(30);
        builder.Property(e => e.RegimenFiscalEmisor).HasMaxLength(10);
        builder.Property(e => e.RegimenFiscalReceptor).HasMaxLength(10);
        builder.Property(e => e.Ieps).HasPrecision(18, 2);
        builder.Property(e => e.IsrRetenido).HasPrecision(18, 2);
        builder.Property(e => e.IvaRetenido).HasPrecision(18, 2);
        builder.Property(e => e.Bandeja).HasMaxLength(1);

        builder.HasIndex(e => e.Fecha).HasDatabaseName("IX_CfdiDescargado_Fecha");
        builder.HasIndex(e => e.RfcEmisor).HasDatabaseName("IX_CfdiDescargado_RfcEmisor");
        builder.HasIndex(e => e.TipoCfdi).HasDatabaseName("IX_CfdiDescargado_TipoCfdi");
        builder.HasIndex(e => e.ContribuyenteId).HasDatabaseName("IX_CfdiDescargado_ContribuyenteId");

        // With Restrict, deleting a SolicitudDescarga does not remove its CFDI rows, and the
        // delete fails while any row still points to it.
        builder.HasOne(e => e.Solicitud)
            .WithMany(s => s.CfdIs)
            .HasForeignKey(e => e.SolicitudId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
