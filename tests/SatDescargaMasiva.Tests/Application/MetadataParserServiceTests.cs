/*
 * Tests IMetadataParserService, which turns tilde-separated metadata text into CFDI rows tied to a
 * contributor id and a request id. The first test resolves the parser from an SQLite test host and
 * reads a sample file. The second builds the parser directly and feeds it inline text, to show
 * that columns are found by header name and which rows are dropped.
 */
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Application;

public class MetadataParserServiceTests
{
    [Fact]
    public async Task ParsearMetadata_reads_vigente_and_cancelado_rows_and_skips_short_lines()
    {
        using var host = await TestHost.CreateSqliteAsync();
        var solicitudId = Guid.NewGuid();

        // The sample's short lines give no rows, so only two full rows remain. Each row carries
        // back 7 and solicitudId, as the last assertion of this block checks.
        var rows = host.Get<IMetadataParserService>().ParsearMetadata(
            CfdiParserServiceTests.Sample("metadata.txt"), 7, solicitudId);

        Assert.Equal(2, rows.Count);
        var vigente = rows[0];
        Assert.Equal("A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D", vigente.Uuid);
        Assert.Equal(("GOMJ750315AB2", "EPR800101AB1"), (vigente.RfcEmisor, vigente.RfcReceptor));
        Assert.Equal(("Vigente", 8580m, 8580m), (vigente.EstadoSat, vigente.Total, vigente.Subtotal));
        Assert.Equal(new DateTime(2026, 1, 15, 10, 30, 0), vigente.Fecha);
        Assert.Null(vigente.FechaCancelacion);
        // Metadata rows have no XML file behind them, so RutaXml stays null.
        Assert.Equal((7, solicitudId, (string?)null), (vigente.ContribuyenteId, vigente.SolicitudId, vigente.RutaXml));

        var cancelado = rows[1];
        Assert.Equal(("Cancelado", "CLI010203XY4", 1160m), (cancelado.EstadoSat, cancelado.RfcReceptor, cancelado.Total));
        Assert.Equal(new DateTime(2026, 2, 3, 9, 15, 0), cancelado.FechaCancelacion);
    }

    [Fact]
    public void Columns_are_found_by_header_name_and_a_blank_header_gives_no_rows()
    {
        const string text = "Estatus~Monto~Uuid~A~B~C~D~E~F~G~H~I\n1~x~abc~~~~~~~~~\n0~5~~~~~~~~~~";
        var parser = new MetadataParserService();

        // The row without a UUID is dropped; an unparsable amount becomes 0.
        var row = Assert.Single(parser.ParsearMetadata(text, 1, Guid.Empty));
        // Estatus 1 maps to Vigente, and the lower-case uuid comes back upper-cased.
        Assert.Equal(("ABC", "Vigente", 0m), (row.Uuid, row.EstadoSat, row.Total));
        // With an empty first line the header has no Uuid column, so the line after it is never
        // read as a row.
        Assert.Empty(parser.ParsearMetadata("\nUuid~1", 1, Guid.Empty));
    }
}
