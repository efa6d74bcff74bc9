/*
 * Maps download requests to the SolicitudesDescarga table, holding the request type, local state,
 * the SAT request id, the SAT status fields and the package ids.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Persistence.Configurations;

public class SolicitudDescargaConfiguration : IEntityTypeConfiguration<SolicitudDescarga>
{
    public void Configure(EntityTypeBuilder<SolicitudDescarga> builder)
    {
        builder.ToTable("SolicitudesDescarga");

        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id);

        builder.Property(e => e.Tipo).HasMaxLength(20).IsRequired();
        builder.Property(s => s.TipoSolicitudSat).HasMaxLength(10).IsRequired();
        // New rows start as pendiente, and EsDiferido starts as false, when the insert leaves
        // those columns out.
        builder.Property(e => e.Estado).HasMaxLength(20).HasDefaultValue("pendiente");
        builder.Property(e => e.IdSolicitudSat).HasMaxLength(50);
        builder.Property(e => e.MensajeError).HasMaxLength(500);
        builder.Property(e => e.Creado);
        builder.Property(s => s.EsDiferido).HasDefaultValue(false);

        builder.Property(e => e.UltimaVerificacion);
        builder.Property(e => e.EstadoSat).HasMaxLength(20);
        builder.Property(e => e.CodigoEstadoSat).HasMaxLength(10);
        // All package ids of one request share this single column, so together they must fit in
        // 1000 characters.
        builder.Property(e => e.PaquetesIds).HasMaxLength(1000);

        builder.HasIndex(e => e.ContribuyenteId).HasDatabaseName("IX_SolicitudesDescarga_ContribuyenteId");
    }
}
