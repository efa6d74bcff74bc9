/*
 * Result of VerificarEstadoAsync: status text, codes, message and package ids. StatusCode 5 reads
 * as ready and 6 as error; any other value is neither.
 */
namespace SatDescargaMasiva.Application.Services
{
    public class VerificarResult
    {
        public int StatusCode { get; set; }
        public bool IsReady => StatusCode == 5;
        public bool IsError => StatusCode == 6;
        public string EstadoSolicitud { get; set; } = string.Empty;
        public string Codigo { get; set; } = string.Empty;
        public string CodEstatus { get; set; } = string.Empty;
        public string Mensaje { get; set; } = string.Empty;
        public List<string> PaquetesIds { get; set; } = new();
    }
}
