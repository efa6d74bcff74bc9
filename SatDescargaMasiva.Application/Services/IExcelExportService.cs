/*
 * Extends IExportService for XLSX output, with default extension and spreadsheet content type,
 * plus byte-array exports of a CfdiDescargado list and a titled LibroIvaReport.
 */
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Application.Services;

public interface IExcelExportService : IExportService
{
    string FileExtension => ".xlsx";
    string ContentType => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    byte[] ExportarReporte(IReadOnlyList<CfdiDescargado> items);
    byte[] ExportarLibroIva(LibroIvaReport report, string titulo);
}
