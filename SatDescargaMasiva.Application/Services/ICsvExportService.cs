/*
 * Marks the CSV exporter, giving IExportService a default .csv extension and text/csv content
 * type.
 */
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Application.Services;

public interface ICsvExportService : IExportService
{
    string FileExtension => ".csv";
    string ContentType => "text/csv";
}
