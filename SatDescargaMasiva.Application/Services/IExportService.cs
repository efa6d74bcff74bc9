/*
 * Contract that serializes a read-only list of downloaded CFDIs into one byte array.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services
{
    public interface IExportService
    {
        byte[] Exportar(IReadOnlyList<CfdiDescargado> cfdIs);
    }
}
