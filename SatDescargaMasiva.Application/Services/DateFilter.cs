/*
 * Carries a start and end date plus query options, defaulting Tipo to "recibidas" and
 * TipoSolicitudSat to "CFDI".
 */
using System;

namespace SatDescargaMasiva.Application.Services
{
    public class DateFilter
    {
        public DateTime FechaInicio { get; set; }
        public DateTime FechaFin { get; set; }
        public string Tipo { get; set; } = "recibidas";
        /// <summary>
        /// Nullable and left unset by default.
        /// </summary>
        public string? TipoCfdi { get; set; }
        public string TipoSolicitudSat { get; set; } = "CFDI";
    }
}
