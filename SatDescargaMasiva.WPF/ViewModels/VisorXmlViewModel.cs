/*
 * Backs an XML viewer. SetRutaXml stores the path and UUID and resets the displayed state. The
 * Cargar command then reads the file through the store's LoadDecrypted, pretty-prints the text
 * when it parses as XML, and reports any failure through MensajeError and HasError. SetRutaXml
 * must run before Cargar, or the empty-path message is shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class VisorXmlViewModel : ObservableObject
{
    private readonly IXmlFileStore _xmlFileStore;
    [ObservableProperty] private string _uuid = string.Empty;
    [ObservableProperty] private string _contenidoXml = string.Empty;
    [ObservableProperty] private string _mensajeError = string.Empty;
    [ObservableProperty] private bool _hasError;
    private string _rutaXml;

    public VisorXmlViewModel(IXmlFileStore xmlFileStore)
    {
        _xmlFileStore = xmlFileStore;
    }

    public void SetRutaXml(string rutaXml, string uuid)
    {
        // Clearing the old content and error here means a new selection never shows the previous
        // file's XML until Cargar runs.
        _rutaXml = rutaXml;
        Uuid = uuid;
        ContenidoXml = string.Empty;
        MensajeError = string.Empty;
        HasError = false;
    }

    [RelayCommand]
    private void Cargar()
    {
        if (string.IsNullOrWhiteSpace(_rutaXml))
        {
            MensajeError = "No hay un CFDI seleccionado. Seleccione un CFDI de la lista.";
            HasError = true;
            return;
        }

        if (!File.Exists(_rutaXml))
        {
            MensajeError = $"XML file not found at {_rutaXml}";
            HasError = true;
            return;
        }

        try
        {
            var xml = _xmlFileStore.LoadDecrypted(_rutaXml);

            // Formatear (Opcional: para que se vea bonito)
            // Si el XML está en una sola línea, XDocument lo ordenará visualmente
            try
            {
                var doc = XDocument.Parse(xml);
                // ToString indents the elements, so single-line XML is shown one element per line.
                xml = doc.ToString(SaveOptions.OmitDuplicateNamespaces);
            }catch { /* Si no es XML válido, solo muestra el texto plano */ }

            ContenidoXml = xml;
            HasError = false;
            MensajeError = string.Empty;
        }
        catch (CryptographicException)
        {
            MensajeError = "El archivo XML está cifrado con DPAPI pero no se puede descifrar en este equipo. Esto ocurre cuando los archivos se copian desde otra máquina o cuando el perfil de usuario ha cambiado.";
            HasError = true;
        }
        catch (Exception ex)
        {
            MensajeError = $"Error al leer el archivo XML: {ex.Message}";
            HasError = true;
        }
    }
}
