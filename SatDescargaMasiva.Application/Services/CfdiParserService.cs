/*
 * Turns the text of one CFDI (version 3.3 or 4.0) into a CfdiMetadata object and, from that, into
 * a CfdiDescargado entity with its tax rows. ParsearMetadata parses the XML and resolves the CFDI,
 * Pagos and Nómina namespaces. It then fills the metadata in a fixed order: header attributes,
 * Emisor, Receptor, related CFDIs, concepts, comprobante-level taxes and finally the Complemento
 * children. The order matters because the tax step falls back on the concepts already read, and
 * the Pagos step adds its IVA and IEPS on top of the totals the tax step left. Parsear then
 * requires both RFCs and the UUID before building the entity, and ParsearMultiples runs Parsear
 * over a sequence and keeps the results that succeed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// Parsea XML de CFDI (versión 3.3 y 4.0) y extrae metadatos necesarios.
/// Soporta: Ingreso (I), Egreso (E), Pago (P), Nómina (N), Traslado (T).
/// </summary>
public class CfdiParserService : ICfdiParserService
{
    // Namespaces de CFDI
    private static readonly XNamespace CfdiNs4 = "http://www.sat.gob.mx/cfd/4";
    /// <summary>
    /// Version 3 URI, accepted alongside version 4 when the Comprobante namespace is resolved;
    /// CfdiNs4 is returned when neither is found on the root.
    /// </summary>
    private static readonly XNamespace CfdiNs3 = "http://www.sat.gob.mx/cfd/3";
    private static readonly XNamespace TimbreNs = "http://www.sat.gob.mx/TimbreFiscalDigital";
    /// <summary>
    /// Default Pagos namespace, used only when neither a root declaration nor a Pagos element in
    /// the document supplies one.
    /// </summary>
    private static readonly XNamespace PagosNs20 = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace PagosNs10 = "http://www.sat.gob.mx/Pagos";
    /// <summary>
    /// Default Nómina namespace, used only when neither a root declaration nor a Nomina element in
    /// the document supplies one.
    /// </summary>
    private static readonly XNamespace NominaNs12 = "http://www.sat.gob.mx/nomina12";

    // Mapeo de TipoDeComprobante a Efecto legible
    private static readonly Dictionary<string, string> TipoEfecto = new()
    {
        ["I"] = "Ingreso",
        ["E"] = "Egreso",
        ["P"] = "Pago",
        ["N"] = "Nómina",
        ["T"] = "Traslado"
    };

    /// <summary>
    /// Runs both stages in sequence. ParsearMetadata can fail on bad XML or a missing
    /// TipoDeComprobante, and MapToEntity can fail on a blank RFC or UUID, so a returned entity
    /// always has non-blank RfcEmisor, RfcReceptor and Uuid.
    /// </summary>
    public CfdiDescargado Parsear(string xmlContent)
    {
        var meta = ParsearMetadata(xmlContent);
        return MapToEntity(meta);
    }

    /// <summary>
    /// Parsea el XML y retorna metadatos detallados.
    /// </summary>
    public CfdiMetadata ParsearMetadata(string xmlContent)
    {
        // A null argument raises ArgumentNullException, not CfdiParseException, so
        // ParsearMultiples does not catch it. Whitespace-only text is rejected before any parsing.
        // A leading byte-order mark is then removed, so the parser sees the declaration or root
        // element first.
        ArgumentNullException.ThrowIfNull(xmlContent);

        if (string.IsNullOrWhiteSpace(xmlContent))
            throw new CfdiParseException("El contenido XML está vacío.");

        // Detectar y remover BOM si existe
        if (xmlContent.Length > 0 && xmlContent[0] == '\uFEFF')
            xmlContent = xmlContent[1..];

        XDocument doc;
        try
        {
            // Any exception from the XML parser is wrapped with its message and kept as the inner
            // exception, so malformed text reaches callers as a CfdiParseException.
            doc = XDocument.Parse(xmlContent);
        }
        catch (Exception ex)
        {
            throw new CfdiParseException($"El archivo no contiene un XML válido: {ex.Message}", ex);
        }

        var comprobante = doc.Root
            ?? throw new CfdiParseException("El XML no contiene un elemento raíz.");

        // Resolver namespace CFDI dinámicamente desde el documento
        var cfdiNs = ResolveCfdiNamespace(comprobante);
        var tfdNs = ResolveTfdNamespace(doc);
        // Pagos and Nómina namespaces are resolved once for the whole document and handed down, so
        // their child elements are looked up in the URI the document declares, not only in the
        // constants above.
        var pagosNs = ResolvePagosNamespace(doc);
        var nominaNs = ResolveNominaNamespace(doc);

        // Tipo de comprobante (requerido)
        var tipo = GetAttributeValue(comprobante, "TipoDeComprobante", cfdiNs);
        // GetAttributeValue returns an empty string, never null, when the attribute is missing,
        // and this check rejects it. TipoDeComprobante is the only header attribute required here;
        // other missing ones end up as empty strings in the metadata.
        if (string.IsNullOrWhiteSpace(tipo))
            throw new CfdiParseException("No se encontró el atributo TipoDeComprobante.", "TipoDeComprobante");

        // Defaults at work: a missing Version becomes "4.0", and a code outside the table, such as
        // "X", gives the effect "Desconocido". Subtotal first tries "Subtotal"; if that is
        // missing, the empty string parses to null and "SubTotal" is used. A blank Moneda becomes
        // "MXN". Total stays null when absent or unparsable.
        var meta = new CfdiMetadata
        {
            Tipo = tipo,
            Version = GetAttributeValue(comprobante, "Version", cfdiNs) is { Length: > 0 } version ? version : "4.0",
            EfectoComprobante = TipoEfecto.GetValueOrDefault(tipo, "Desconocido"),
            Serie = GetAttributeValue(comprobante, "Serie", cfdiNs),
            Folio = GetAttributeValue(comprobante, "Folio", cfdiNs),
            Fecha = ParseDateTime(GetAttributeValue(comprobante, "Fecha", cfdiNs)),
            Subtotal = ParseDecimal(GetAttributeValue(comprobante, "Subtotal", cfdiNs)) 
                      ?? ParseDecimal(GetAttributeValue(comprobante, "SubTotal", cfdiNs)),
            Total = ParseDecimal(GetAttributeValue(comprobante, "Total", cfdiNs)),
            Moneda = string.IsNullOrWhiteSpace(GetAttributeValue(comprobante, "Moneda", cfdiNs)) ? "MXN" : GetAttributeValue(comprobante, "Moneda", cfdiNs),
            FormaPago = GetAttributeValue(comprobante, "FormaPago", cfdiNs),
            MetodoPago = GetAttributeValue(comprobante, "MetodoPago", cfdiNs),
            TipoCambio = GetAttributeValue(comprobante, "TipoCambio", cfdiNs),
            LugarExpedicion = GetAttributeValue(comprobante, "LugarExpedicion", cfdiNs),
            Exportacion = GetAttributeValue(comprobante, "Exportacion", cfdiNs),
            Descuento = GetAttributeValue(comprobante, "Descuento", cfdiNs),
        };

        // Emisor
        ParseEmisor(comprobante, cfdiNs, meta);

        // Receptor (incluye UsoCFDI y RegimenFiscalReceptor en CFDI 4.0)
        ParseReceptor(comprobante, cfdiNs, meta);

        // CfdiRelacionados
        ParseCfdiRelacionados(comprobante, cfdiNs, meta);

        // Conceptos
        ParseConceptos(comprobante, cfdiNs, meta);

        // Impuestos (nivel comprobante)
        ParseImpuestos(comprobante, cfdiNs, meta);

        // Complemento
        ParseComplementos(doc, comprobante, cfdiNs, tfdNs, pagosNs, nominaNs, meta);

        // The metadata is returned without the checks MapToEntity applies, so a caller of this
        // method can receive null RFCs or an empty Uuid.
        return meta;
    }

    /// <summary>
    /// Parsea múltiples XML y retorna una lista de entidades.
    /// </summary>
    public List<CfdiDescargado> ParsearMultiples(IEnumerable<string> xmlContents)
    {
        // Parses each input independently and collects the successes in input order. An empty
        // sequence returns an empty list.
        ArgumentNullException.ThrowIfNull(xmlContents);

        var results = new List<CfdiDescargado>();
        // Failures are recorded only to build the message when nothing at all could be parsed.
        var errors = new List<(int Index, string Error)>();

        int index = 0;
        foreach (var xml in xmlContents)
        {
            // Only CfdiParseException is caught. Any other exception, such as
            // ArgumentNullException for a null element, ends the loop and propagates, and the
            // results gathered so far are lost.
            try
            {
                results.Add(Parsear(xml));
            }
            catch (CfdiParseException ex)
            {
                errors.Add((index, ex.Message));
            }
            // The index advances for successes and failures alike, so "#n" in the error message is
            // the position in the input sequence.
            index++;
        }

        // Si hubo errores y no se parseó ninguno, lanzar excepción
        if (errors.Count > 0 && results.Count == 0)
        {
            // Example: with three inputs that all fail, the message reads "#0: …; #1: …; #2: …".
            // If input #1 had succeeded, a one-item list would be returned and the other two
            // errors would be dropped without report.
            var msg = string.Join("; ", errors.Select(e => $"#{e.Index}: {e.Error}"));
            throw new CfdiParseException($"No se pudo parsear ningún CFDI. Errores: {msg}");
        }

        return results;
    }

    #region Parse Methods

    /// <summary>
    /// Checks the fields the entity requires in a fixed order (issuer RFC, receiver RFC, UUID) and
    /// reports the first blank one, passing that field name to the exception. Missing names become
    /// empty strings.
    /// </summary>
    private CfdiDescargado MapToEntity(CfdiMetadata meta)
    {
        // Validaciones de campos requeridos
        if (string.IsNullOrWhiteSpace(meta.RfcEmisor))
            throw new CfdiParseException("No se encontró el RFC del emisor en el CFDI.", "RfcEmisor");
        if (string.IsNullOrWhiteSpace(meta.RfcReceptor))
            throw new CfdiParseException("No se encontró el RFC del receptor en el CFDI.", "RfcReceptor");
        if (string.IsNullOrWhiteSpace(meta.Uuid))
            throw new CfdiParseException("No se encontró el UUID (TimbreFiscalDigital) en el CFDI.", "UUID");

        // Only the UUIDs of related CFDIs are kept, joined with ", ". For example, A and B give
        // "A, B", and no relations give null. TipoRelacion is not carried to the entity.
        var relacionadosStr = meta.Relaciones.Count > 0
            ? string.Join(", ", meta.Relaciones.Select(r => r.Uuid))
            : null;

        // Moneda gets the "MXN" default again because this entity can be built from metadata not
        // produced by ParsearMetadata. Whatever Id the new entity holds right after construction
        // becomes the CfdiDescargadoId of every tax row built below.
        var entity = new CfdiDescargado
        {
            Uuid = meta.Uuid,
            RfcEmisor = meta.RfcEmisor,
            NombreEmisor = meta.NombreEmisor ?? string.Empty,
            RfcReceptor = meta.RfcReceptor,
            NombreReceptor = meta.NombreReceptor ?? string.Empty,
            Total = meta.Total,
            Subtotal = meta.Subtotal,
            Iva = meta.Iva,
            Ieps = meta.Ieps,
            IsrRetenido = meta.IsrRetenido,
            IvaRetenido = meta.IvaRetenido,
            Fecha = meta.Fecha,
            FormaPago = meta.FormaPago,
            Moneda = string.IsNullOrWhiteSpace(meta.Moneda) ? "MXN" : meta.Moneda,
            EstadoSat = meta.EstadoSat,
            FechaCancelacion = meta.FechaCancelacion,
            TipoCfdi = meta.Tipo,
            VersionCfdi = meta.Version,
            EfectoComprobante = meta.EfectoComprobante,
            UsoCFDI = meta.UsoCFDI,
            MetodoPago = meta.MetodoPago,
            EstadoCancelacion = meta.EstadoCancelacion,
            CfdiRelacionadosUuids = relacionadosStr,
            Serie = meta.Serie,
            Folio = meta.Folio,
            RegimenFiscalEmisor = meta.RegimenFiscalEmisor,
            RegimenFiscalReceptor = meta.RegimenFiscalReceptor
        };

        // Mapear impuestos
        entity.Impuestos = BuildImpuestos(meta, entity.Id);

        return entity;
    }

    /// <summary>
    /// Builds tax rows from one level only, so the same tax is not stored twice. Comprobante-level
    /// lists win whenever either one has entries; the per-concept lists are used only when both are
    /// empty.
    /// </summary>
    private static List<CfdIImpuesto> BuildImpuestos(CfdiMetadata meta, Guid cfdiId)
    {
        var impuestos = new List<CfdIImpuesto>();

        // Example: two concepts, each with an IVA transfer, and one comprobante-level IVA transfer
        // give one row, not three.
        if (meta.Traslados.Count > 0 || meta.Retenciones.Count > 0)
        {
            foreach (var t in meta.Traslados)
                impuestos.Add(MapImpuestoToEntity(t, "Traslado", cfdiId));
            foreach (var r in meta.Retenciones)
                impuestos.Add(MapImpuestoToEntity(r, "Retencion", cfdiId));
        }
        else if (meta.Conceptos.Count > 0)
        {
            // Each concept contributes its transfers and then its withholdings, in document order.
            foreach (var c in meta.Conceptos)
            {
                foreach (var t in c.Traslados)
                    impuestos.Add(MapImpuestoToEntity(t, "Traslado", cfdiId));
                foreach (var r in c.Retenciones)
                    impuestos.Add(MapImpuestoToEntity(r, "Retencion", cfdiId));
            }
        }

        // Empty when the CFDI carries no tax elements at either level.
        return impuestos;
    }

    /// <summary>
    /// Maps one parsed tax to a row labelled "Traslado" or "Retencion" with a fresh Id. A missing
    /// Base or Importe is stored as 0, while TasaOCuota may stay null.
    /// </summary>
    private static CfdIImpuesto MapImpuestoToEntity(CfdiImpuesto imp, string tipo, Guid cfdiId)
    {
        return new CfdIImpuesto
        {
            Id = Guid.NewGuid(),
            CfdiDescargadoId = cfdiId,
            Tipo = tipo,
            Impuesto = imp.Impuesto,
            TipoFactor = imp.TipoFactor,
            TasaOCuota = imp.TasaOCuota,
            Base = imp.Base ?? 0m,
            Importe = imp.Importe ?? 0m
        };
    }

    /// <summary>
    /// Uses the root's default namespace if it is the version 3 or 4 URI. Otherwise it returns the
    /// value of the first root attribute equal to either URI, which covers a prefixed declaration
    /// such as xmlns:cfdi. If neither is found, it falls back to the version 4 URI.
    /// </summary>
    private static XNamespace ResolveCfdiNamespace(XElement comprobante)
    {
        // Buscar el namespace por defecto del elemento raíz
        var defaultNs = comprobante.GetDefaultNamespace();
        if (defaultNs != XNamespace.None)
        {
            if (defaultNs.NamespaceName == CfdiNs4.NamespaceName ||
                defaultNs.NamespaceName == CfdiNs3.NamespaceName)
                return defaultNs;
        }

        // Fallback: buscar en atributos
        var nsAttr = comprobante.Attributes().FirstOrDefault(a =>
            a.Value == CfdiNs4.NamespaceName || a.Value == CfdiNs3.NamespaceName);

        // If a document declares both URIs on the root, the one whose attribute appears first is
        // used.
        return nsAttr != null ? XNamespace.Get(nsAttr.Value) : CfdiNs4;
    }

    /// <summary>
    /// Looks on the root for an attribute whose value equals the Timbre URI and returns it; without
    /// one, it returns the constant.
    /// </summary>
    private static XNamespace ResolveTfdNamespace(XDocument doc)
    {
        // TFD puede estar anidado en Complemento/TimbreFiscalDigital
        var tfdAttr = doc.Root?.Attributes().FirstOrDefault(a =>
            a.Value == TimbreNs.NamespaceName);
        return tfdAttr != null ? XNamespace.Get(tfdAttr.Value) : TimbreNs;
    }

    /// <summary>
    /// Returns the first root attribute value that starts with the Pagos prefix, using a
    /// current-culture comparison. Both "…/Pagos" and "…/Pagos20" match, so with both declared, the
    /// one declared first wins.
    /// </summary>
    private static XNamespace ResolvePagosNamespace(XDocument doc)
    {
        foreach (var attr in doc.Root?.Attributes() ?? Enumerable.Empty<XAttribute>())
        {
            if (attr.Value.StartsWith("http://www.sat.gob.mx/Pagos"))
                return XNamespace.Get(attr.Value);
        }
        // Declared on the complement itself: take the Pagos element's own namespace.
        return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Pagos")?.Name.Namespace ?? PagosNs20;
    }

    private static XNamespace ResolveNominaNamespace(XDocument doc)
    {
        foreach (var attr in doc.Root?.Attributes() ?? Enumerable.Empty<XAttribute>())
        {
            // Same prefix rule as for Pagos, ignoring case (the standard URIs are lowercase): the
            // first root declaration starting with this text is used.
            if (attr.Value.StartsWith("http://www.sat.gob.mx/nomina", StringComparison.OrdinalIgnoreCase))
                return XNamespace.Get(attr.Value);
        }
        // When the root declares nothing matching, the namespace of the first element named Nomina
        // anywhere in the document is used, and the constant only if there is none.
        return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Nomina")?.Name.Namespace ?? NominaNs12;
    }

    /// <summary>
    /// Emisor is looked up only as a direct child in the CFDI namespace, and its attributes are
    /// read unqualified. A missing Emisor leaves every field null, which MapToEntity then rejects
    /// for the RFC.
    /// </summary>
    private static void ParseEmisor(XElement comprobante, XNamespace ns, CfdiMetadata meta)
    {
        var emisor = comprobante.Element(ns + "Emisor");
        meta.RfcEmisor = emisor?.Attribute("Rfc")?.Value;
        meta.NombreEmisor = emisor?.Attribute("Nombre")?.Value;
        // RegimenFiscal is preferred; RegimenFiscalEmisor is read only when that attribute is
        // absent.
        meta.RegimenFiscalEmisor = emisor?.Attribute("RegimenFiscal")?.Value 
                                  ?? emisor?.Attribute("RegimenFiscalEmisor")?.Value;
    }

    /// <summary>
    /// Same lookup rules as ParseEmisor. UsoCFDI and RegimenFiscalReceptor stay null when absent.
    /// </summary>
    private static void ParseReceptor(XElement comprobante, XNamespace ns, CfdiMetadata meta)
    {
        var receptor = comprobante.Element(ns + "Receptor");
        meta.RfcReceptor = receptor?.Attribute("Rfc")?.Value;
        meta.NombreReceptor = receptor?.Attribute("Nombre")?.Value;
        meta.UsoCFDI = receptor?.Attribute("UsoCFDI")?.Value;
        meta.RegimenFiscalReceptor = receptor?.Attribute("RegimenFiscalReceptor")?.Value;
    }

    /// <summary>
    /// Every CfdiRelacionados group is read, and each related UUID keeps the TipoRelacion of its
    /// own group. A missing TipoRelacion becomes "Desconocido".
    /// </summary>
    private static void ParseCfdiRelacionados(XElement comprobante, XNamespace ns, CfdiMetadata meta)
    {
        foreach (var cfdiRel in comprobante.Elements(ns + "CfdiRelacionados"))
        {
            var tipoRelacion = cfdiRel.Attribute("TipoRelacion")?.Value ?? "Desconocido";
            foreach (var uuidEl in cfdiRel.Elements(ns + "CfdiRelacionado"))
            {
                // UUIDs are trimmed and upper-cased so they compare equal to the Uuid taken from
                // the timbre. Blank or missing ones are skipped, while duplicates are kept.
                var uuid = uuidEl.Attribute("UUID")?.Value?.Trim().ToUpperInvariant();
                if (!string.IsNullOrWhiteSpace(uuid))
                {
                    meta.Relaciones.Add(new CfdiRelacionado
                    {
                        TipoRelacion = tipoRelacion,
                        Uuid = uuid
                    });
                }
            }
        }
    }

    /// <summary>
    /// Only a Conceptos element directly under the Comprobante is read. Without it, meta.Conceptos
    /// stays empty.
    /// </summary>
    private static void ParseConceptos(XElement comprobante, XNamespace ns, CfdiMetadata meta)
    {
        var conceptosEl = comprobante.Element(ns + "Conceptos");
        if (conceptosEl == null) return;

        foreach (var conceptoEl in conceptosEl.Elements(ns + "Concepto"))
        {
            // Missing or unparsable Cantidad, ValorUnitario and Importe become 0, and missing text
            // codes become empty strings. Descuento, NoIdentificacion, Unidad and ObjetoImp stay
            // null when absent.
            var concepto = new CfdiConcepto
            {
                ClaveProdServ = conceptoEl.Attribute("ClaveProdServ")?.Value ?? string.Empty,
                NoIdentificacion = conceptoEl.Attribute("NoIdentificacion")?.Value,
                Descripcion = conceptoEl.Attribute("Descripcion")?.Value ?? string.Empty,
                Cantidad = ParseDecimal(conceptoEl.Attribute("Cantidad")?.Value) ?? 0,
                ClaveUnidad = conceptoEl.Attribute("ClaveUnidad")?.Value ?? string.Empty,
                Unidad = conceptoEl.Attribute("Unidad")?.Value,
                ValorUnitario = ParseDecimal(conceptoEl.Attribute("ValorUnitario")?.Value) ?? 0,
                Importe = ParseDecimal(conceptoEl.Attribute("Importe")?.Value) ?? 0,
                Descuento = ParseDecimal(conceptoEl.Attribute("Descuento")?.Value),
                ObjetoImp = conceptoEl.Attribute("ObjetoImp")?.Value
            };

            // Concept taxes must sit under Impuestos/Traslados or Impuestos/Retenciones in the
            // CFDI namespace. Any other layout leaves the concept's lists empty.
            var impuestosEl = conceptoEl.Element(ns + "Impuestos");
            if (impuestosEl != null)
            {
                var trasladosEl = impuestosEl.Element(ns + "Traslados");
                if (trasladosEl != null)
                {
                    foreach (var t in trasladosEl.Elements(ns + "Traslado"))
                        concepto.Traslados.Add(ParseImpuesto(t, ns));
                }

                var retencionesEl = impuestosEl.Element(ns + "Retenciones");
                if (retencionesEl != null)
                {
                    foreach (var r in retencionesEl.Elements(ns + "Retencion"))
                        concepto.Retenciones.Add(ParseImpuesto(r, ns));
                }
            }

            // Concepts are kept in document order, and this list is what
            // ApplyConceptLevelTaxFallback and BuildImpuestos read later.
            meta.Conceptos.Add(concepto);
        }
    }

    /// <summary>
    /// Reads comprobante-level taxes into Traslados and Retenciones and derives Iva, Ieps,
    /// IvaRetenido and IsrRetenido. It must run after ParseConceptos, because a CFDI without a
    /// comprobante-level Impuestos element takes its totals from the concepts instead.
    /// </summary>
    private static void ParseImpuestos(XElement comprobante, XNamespace ns, CfdiMetadata meta)
    {
        var impEl = comprobante.Element(ns + "Impuestos");
        if (impEl == null)
        {
            ApplyConceptLevelTaxFallback(meta);
            return;
        }

        // These totals are used only when the matching child list is absent or empty, as the
        // assignments at the end show.
        decimal? totalTraslados = ParseDecimal(impEl.Attribute("TotalImpuestosTrasladados")?.Value);
        decimal? totalRetenidos = ParseDecimal(impEl.Attribute("TotalImpuestosRetenidos")?.Value);

        decimal? iva = null, ieps = null, ivaRetenido = null, isrRetenido = null;
        // These flags note whether any child was seen, even one without Importe. That is why a
        // list whose entries carry no amounts still blocks the fallback to the total.
        bool hasTraslados = false;
        bool hasRetenciones = false;

        var trasladosEl = impEl.Element(ns + "Traslados");
        if (trasladosEl != null)
        {
            foreach (var t in trasladosEl.Elements(ns + "Traslado"))
            {
                hasTraslados = true;
                var imp = ParseImpuesto(t, ns);
                meta.Traslados.Add(imp);

                // Entries without Importe are stored but not summed. Transfers other than IVA or
                // IEPS, and withholdings other than IVA or ISR, are stored without affecting the
                // totals.
                if (imp.Importe.HasValue)
                {
                    if (IsIva(imp.Impuesto))
                        iva = (iva ?? 0m) + imp.Importe.Value;
                    else if (IsIeps(imp.Impuesto))
                        ieps = (ieps ?? 0m) + imp.Importe.Value;
                }
            }
        }

        var retencionesEl = impEl.Element(ns + "Retenciones");
        if (retencionesEl != null)
        {
            foreach (var r in retencionesEl.Elements(ns + "Retencion"))
            {
                hasRetenciones = true;
                var imp = ParseImpuesto(r, ns);
                meta.Retenciones.Add(imp);

                if (imp.Importe.HasValue)
                {
                    if (IsIva(imp.Impuesto))
                        ivaRetenido = (ivaRetenido ?? 0m) + imp.Importe.Value;
                    else if (IsIsr(imp.Impuesto))
                        isrRetenido = (isrRetenido ?? 0m) + imp.Importe.Value;
                }
            }
        }

        // Siempre favorecer los conceptos de taxes de promoción a nivel detalle en lugar de solo sumar los totales superiores
        meta.Iva = iva ?? (hasTraslados ? null : totalTraslados);
        // IEPS and withheld IVA come only from itemised entries; unlike Iva and IsrRetenido, they
        // never take the total attributes. Example: TotalImpuestosTrasladados="160" with no
        // Traslado children gives Iva 160. A single IEPS transfer of 10 gives Iva null and Ieps
        // 10.
        meta.Ieps = ieps;
        meta.IvaRetenido = ivaRetenido;
        meta.IsrRetenido = isrRetenido ?? (hasRetenciones ? null : totalRetenidos);
    }

    /// <summary>
    /// Sums concept-level taxes when the Comprobante has no Impuestos element. Each total stays
    /// null unless at least one matching entry had an Importe. Example: two concepts with IVA 16
    /// and 8 give Iva 24.
    /// </summary>
    private static void ApplyConceptLevelTaxFallback(CfdiMetadata meta)
    {
        decimal? iva = null, ieps = null, ivaRetenido = null, isrRetenido = null;

        foreach (var c in meta.Conceptos)
        {
            foreach (var t in c.Traslados)
            {
                if (t.Importe.HasValue)
                {
                    if (IsIva(t.Impuesto)) iva = (iva ?? 0m) + t.Importe.Value;
                    else if (IsIeps(t.Impuesto)) ieps = (ieps ?? 0m) + t.Importe.Value;
                }
            }
            foreach (var r in c.Retenciones)
            {
                if (r.Importe.HasValue)
                {
                    if (IsIva(r.Impuesto)) ivaRetenido = (ivaRetenido ?? 0m) + r.Importe.Value;
                    else if (IsIsr(r.Impuesto)) isrRetenido = (isrRetenido ?? 0m) + r.Importe.Value;
                }
            }
        }

        meta.Iva = iva;
        meta.Ieps = ieps;
        meta.IvaRetenido = ivaRetenido;
        meta.IsrRetenido = isrRetenido;
    }

    /// <summary>
    /// Codes are compared exactly and case-sensitively; "002", "2" and "IVA" match, while "iva" or
    /// a padded value does not. The same applies to the IEPS and ISR helpers.
    /// </summary>
    private static bool IsIva(string impuesto) =>
        impuesto == "002" || impuesto == "2" || impuesto == "IVA";
    private static bool IsIeps(string impuesto) =>
        impuesto == "003" || impuesto == "3" || impuesto == "IEPS";
    private static bool IsIsr(string impuesto) =>
        impuesto == "001" || impuesto == "1" || impuesto == "ISR";

    /// <summary>
    /// Tax attributes are read unqualified. A missing Impuesto or TipoFactor becomes an empty
    /// string, which none of the Is… helpers match.
    /// </summary>
    private static CfdiImpuesto ParseImpuesto(XElement element, XNamespace ns)
    {
        return new CfdiImpuesto
        {
            Impuesto = element.Attribute("Impuesto")?.Value ?? string.Empty,
            TipoFactor = element.Attribute("TipoFactor")?.Value ?? string.Empty,
            TasaOCuota = ParseDecimal(element.Attribute("TasaOCuota")?.Value),
            Importe = ParseDecimal(element.Attribute("Importe")?.Value),
            Base = ParseDecimal(element.Attribute("Base")?.Value)
        };
    }

    /// <summary>
    /// Reads only the Complemento directly under the Comprobante. Each of its children is
    /// dispatched by local name alone, whatever its namespace.
    /// </summary>
    private static void ParseComplementos(XDocument doc, XElement comprobante, XNamespace ns,
        XNamespace tfdNs, XNamespace pagosNs, XNamespace nominaNs, CfdiMetadata meta)
    {
        // Buscar Complemento directamente bajo Comprobante
        var complementoEl = comprobante.Element(ns + "Complemento");
        if (complementoEl == null) return;

        foreach (var child in complementoEl.Elements())
        {
            var childName = child.Name.LocalName;
            // Every child's local name is recorded, including those with no parser below.
            meta.Complementos.Add(childName);

            // If a name occurs more than once, each occurrence is processed. A later timbre
            // overwrites the Uuid, and a later Pagos replaces PagoInfo while its IVA and IEPS add
            // to the totals again.
            switch (childName)
            {
                case "TimbreFiscalDigital":
                    ParseTimbreFiscalDigital(child, meta);
                    break;

                case "Pagos":
                    ParsePagos(child, pagosNs, meta);
                    break;

                case "Nomina":
                    ParseNomina(child, nominaNs, meta);
                    break;
            }
        }
    }

    /// <summary>
    /// Prefers "UUID" over "uuid". When neither attribute exists, Uuid becomes an empty string,
    /// which MapToEntity reports as a missing UUID.
    /// </summary>
    private static void ParseTimbreFiscalDigital(XElement timbre, CfdiMetadata meta)
    {
        // UUID es atributo sin namespace en TFD — siempre normalizar a MAYÚSCULAS
        meta.Uuid = timbre.Attribute("UUID")?.Value?.Trim().ToUpperInvariant()
                    ?? timbre.Attribute("uuid")?.Value?.Trim().ToUpperInvariant()
                    ?? string.Empty;
    }

    /// <summary>
    /// Receives the Pagos element itself. A nested Pagos child in the resolved namespace is used if
    /// one exists; otherwise the element is read directly. Child lookups use the resolved
    /// namespace, so a mismatch yields no Pago entries.
    /// </summary>
    private static void ParsePagos(XElement pagosNode, XNamespace pagosNs, CfdiMetadata meta)
    {
        // El nodo Pagos puede contener múltiples <pago:Pagos> con versiones distintas
        // Buscar el primer disponible
        var pagosEl = pagosNode.Element(pagosNs + "Pagos") ?? pagosNode;
        
        // MontoTotalPagos tries, in turn, the Totales child, the element's own MontoTotalPagos
        // attribute, and a Total attribute. It is null when none of them is present or the found
        // value does not parse.
        var pagoInfo = new CfdiPagoInfo
        {
            // Pagos 2.0 keeps the total on its Totales child.
            MontoTotalPagos = ParseDecimal(pagosEl.Element(pagosNs + "Totales")?.Attribute("MontoTotalPagos")?.Value
                            ?? pagosEl.Attribute("MontoTotalPagos")?.Value
                            ?? pagosEl.Attribute("Total")?.Value)
        };

        foreach (var pago in pagosEl.Elements(pagosNs + "Pago"))
        {
            // A missing MonedaP defaults to "MXN", and a missing or unparsable Monto becomes 0.
            var pagoDoc = new CfdiPago
            {
                FechaPago = ParseDateTime(pago.Attribute("FechaPago")?.Value),
                FormaDePagoP = pago.Attribute("FormaDePagoP")?.Value ?? string.Empty,
                MonedaP = pago.Attribute("MonedaP")?.Value ?? "MXN",
                Monto = ParseDecimal(pago.Attribute("Monto")?.Value) ?? 0,
                NumOperacion = pago.Attribute("NumOperacion")?.Value,
                RfcEmisorCtaBen = pago.Attribute("RfcEmisorCtaBen")?.Value,
                CtaBeneficiario = pago.Attribute("CtaBeneficiario")?.Value,
                RfcEmisorCtaOrd = pago.Attribute("RfcEmisorCtaOrd")?.Value,
                CtaOrdenante = pago.Attribute("CtaOrdenante")?.Value,
                TipoCambioP = pago.Attribute("TipoCambioP")?.Value,
            };

            foreach (var docRel in pago.Elements(pagosNs + "DoctoRelacionado"))
            {
                // NumParcialidad becomes 0 when absent or not an integer. The three balance
                // amounts become 0 when missing, while EquivalenciaDR stays null.
                var docto = new CfdiDoctoRelacionado
                {
                    IdDocumento = docRel.Attribute("IdDocumento")?.Value ?? string.Empty,
                    Serie = docRel.Attribute("Serie")?.Value,
                    Folio = docRel.Attribute("Folio")?.Value,
                    MonedaDR = docRel.Attribute("MonedaDR")?.Value ?? "MXN",
                    EquivalenciaDR = ParseDecimal(docRel.Attribute("EquivalenciaDR")?.Value),
                    NumParcialidad = int.TryParse(docRel.Attribute("NumParcialidad")?.Value, out var np) ? np : 0,
                    ImpSaldoAnt = ParseDecimal(docRel.Attribute("ImpSaldoAnt")?.Value) ?? 0,
                    ImpPagado = ParseDecimal(docRel.Attribute("ImpPagado")?.Value) ?? 0,
                    ImpSaldoInsoluto = ParseDecimal(docRel.Attribute("ImpSaldoInsoluto")?.Value) ?? 0,
                    ObjetoImpDR = docRel.Attribute("ObjetoImpDR")?.Value,
                };

                // ImpuestosDR (desglose de impuestos por doc relacionado en CFDI 4.0)
                var impuestosDr = docRel.Element(pagosNs + "ImpuestosDR");
                if (impuestosDr != null)
                {
                    // Traslados
                    var trasladosDr = impuestosDr.Element(pagosNs + "TrasladosDR");
                    if (trasladosDr != null)
                    {
                        foreach (var td in trasladosDr.Elements(pagosNs + "TrasladoDR"))
                        {
                            var impuestoDr = td.Attribute("ImpuestoDR")?.Value;
                            var importeDr = ParseDecimal(td.Attribute("ImporteDR")?.Value);
                            // Transferred IVA and IEPS of every related document are added to the
                            // CFDI-wide Iva and Ieps, on top of any value ParseImpuestos already
                            // set. Example: two documents with IVA 16 each add 32.
                            if (importeDr.HasValue)
                            {
                                if (impuestoDr == "002" || impuestoDr == "2" || impuestoDr == "IVA")
                                {
                                    meta.Iva = (meta.Iva ?? 0) + importeDr.Value;
                                }
                                else if (impuestoDr == "003" || impuestoDr == "3" || impuestoDr == "IEPS")
                                {
                                    meta.Ieps = (meta.Ieps ?? 0) + importeDr.Value;
                                }
                            }
                            // BaseDR is added for every transfer but IEPS, so a base carrying
                            // both IVA and IEPS is counted once in Subtotal.
                            if (!(impuestoDr == "003" || impuestoDr == "3" || impuestoDr == "IEPS"))
                                docto.Subtotal += ParseDecimal(td.Attribute("BaseDR")?.Value) ?? 0;
                            // The document's own IVA total ignores entries without ImporteDR,
                            // adding 0 for them.
                            if (impuestoDr == "002" || impuestoDr == "2" || impuestoDr == "IVA")
                                docto.IvaTrasladado += importeDr ?? 0;
                        }
                    }

                    // Retenciones
                    var retencionesDr = impuestosDr.Element(pagosNs + "RetencionesDR");
                    // A missing RetencionesDR element gives an empty sequence. Withholdings are
                    // kept per related document and never added to meta.IvaRetenido or
                    // meta.IsrRetenido.
                    foreach (var rd in retencionesDr?.Elements(pagosNs + "RetencionDR") ?? Enumerable.Empty<XElement>())
                    {
                        var impuestoDr = rd.Attribute("ImpuestoDR")?.Value;
                        // A missing ImporteDR counts as 0. Taxes other than IVA or ISR are
                        // skipped.
                        var importeDr = ParseDecimal(rd.Attribute("ImporteDR")?.Value) ?? 0;
                        if (impuestoDr == "002" || impuestoDr == "2" || impuestoDr == "IVA")
                            docto.IvaRetenido += importeDr;
                        else if (impuestoDr == "001" || impuestoDr == "1" || impuestoDr == "ISR")
                            docto.IsrRetenido += importeDr;
                    }
                }

                pagoDoc.DoctosRelacionados.Add(docto);
            }

            pagoInfo.Pagos.Add(pagoDoc);
        }

        // Set once per Pagos element, replacing any earlier PagoInfo.
        meta.PagoInfo = pagoInfo;
    }

    /// <summary>
    /// Reads header attributes unqualified from the Nomina element, then looks up Emisor, Receptor,
    /// Percepciones, Deducciones and OtrosPagos in the resolved Nómina namespace. If that namespace
    /// does not match, those sections stay empty while the header is still filled.
    /// </summary>
    private static void ParseNomina(XElement nominaNode, XNamespace nominaNs, CfdiMetadata meta)
    {
        var nomina = new CfdiNominaInfo
        {
            Version = nominaNode.Attribute("Version")?.Value ?? string.Empty,
            TipoNomina = nominaNode.Attribute("TipoNomina")?.Value ?? string.Empty,
            FechaPago = ParseDateTime(nominaNode.Attribute("FechaPago")?.Value),
            FechaInicialPago = ParseDateTime(nominaNode.Attribute("FechaInicialPago")?.Value),
            FechaFinalPago = ParseDateTime(nominaNode.Attribute("FechaFinalPago")?.Value),
            NumDiasPagados = ParseDecimal(nominaNode.Attribute("NumDiasPagados")?.Value),
            TotalPercepciones = ParseDecimal(nominaNode.Attribute("TotalPercepciones")?.Value),
            TotalDeducciones = ParseDecimal(nominaNode.Attribute("TotalDeducciones")?.Value),
            TotalOtrosPagos = ParseDecimal(nominaNode.Attribute("TotalOtrosPagos")?.Value),
            RegistroPatronal = nominaNode.Attribute("RegistroPatronal")?.Value,
        };

        // Emisor (nómina)
        var emisor = nominaNode.Element(nominaNs + "Emisor");
        if (emisor != null)
        {
            // RegistroPatronal on the Nomina element wins; the Emisor's attribute is used only
            // when the first is absent.
            nomina.RegistroPatronal ??= emisor.Attribute("RegistroPatronal")?.Value;
            // CURP del emisor (alternativo)
            nomina.CurpEmisor = emisor.Attribute("Curp")?.Value;
        }

        // Receptor (datos del empleado)
        var receptor = nominaNode.Element(nominaNs + "Receptor");
        if (receptor != null)
        {
            nomina.CurpReceptor = receptor.Attribute("Curp")?.Value;
            nomina.NumSeguridadSocial = receptor.Attribute("NumSeguridadSocial")?.Value;
            nomina.NumEmpleado = receptor.Attribute("NumEmpleado")?.Value;
            nomina.TipoContrato = receptor.Attribute("TipoContrato")?.Value;
            nomina.TipoJornada = receptor.Attribute("TipoJornada")?.Value;
            nomina.TipoRegimen = receptor.Attribute("TipoRegimen")?.Value;
            nomina.PeriodicidadPago = receptor.Attribute("PeriodicidadPago")?.Value;
            nomina.Puesto = receptor.Attribute("Puesto")?.Value;
            nomina.Departamento = receptor.Attribute("Departamento")?.Value;
            nomina.RiesgoPuesto = receptor.Attribute("RiesgoPuesto")?.Value;
            nomina.SalarioBaseCotApor = ParseDecimal(receptor.Attribute("SalarioBaseCotApor")?.Value);
            nomina.SalarioDiarioIntegrado = ParseDecimal(receptor.Attribute("SalarioDiarioIntegrado")?.Value);
            nomina.ClaveEntFed = receptor.Attribute("ClaveEntFed")?.Value;
            // The attribute name must match exactly, including the diaeresis.
            nomina.Antiguedad = receptor.Attribute("Antigüedad")?.Value;
            nomina.FechaInicioRelLaboral = receptor.Attribute("FechaInicioRelLaboral")?.Value;
        }

        // Percepciones
        var percepcionesEl = nominaNode.Element(nominaNs + "Percepciones");
        if (percepcionesEl != null)
        {
            // TotalPercepciones is taken from TotalSueldos, then TotalGravado, only when the
            // Nomina element had no parsable TotalPercepciones of its own.
            nomina.TotalPercepciones ??= ParseDecimal(
                percepcionesEl.Attribute("TotalSueldos")?.Value ?? 
                percepcionesEl.Attribute("TotalGravado")?.Value);

            foreach (var p in percepcionesEl.Elements(nominaNs + "Percepcion"))
            {
                nomina.Percepciones.Add(new CfdiNominaDetalle
                {
                    Tipo = p.Attribute("TipoPercepcion")?.Value ?? string.Empty,
                    Clave = p.Attribute("Clave")?.Value ?? string.Empty,
                    Concepto = p.Attribute("Concepto")?.Value ?? string.Empty,
                    ImporteGravado = ParseDecimal(p.Attribute("ImporteGravado")?.Value) ?? 0,
                    ImporteExento = ParseDecimal(p.Attribute("ImporteExento")?.Value) ?? 0,
                });
            }
        }

        // Deducciones
        var deduccionesEl = nominaNode.Element(nominaNs + "Deducciones");
        if (deduccionesEl != null)
        {
            foreach (var d in deduccionesEl.Elements(nominaNs + "Deduccion"))
            {
                // Deductions reuse the detail type: Importe is stored in ImporteGravado, and
                // ImporteExento is read from an attribute of that name, 0 when absent.
                nomina.Deducciones.Add(new CfdiNominaDetalle
                {
                    Tipo = d.Attribute("TipoDeduccion")?.Value ?? string.Empty,
                    Clave = d.Attribute("Clave")?.Value ?? string.Empty,
                    Concepto = d.Attribute("Concepto")?.Value ?? string.Empty,
                    ImporteGravado = ParseDecimal(d.Attribute("Importe")?.Value) ?? 0,
                    ImporteExento = ParseDecimal(d.Attribute("ImporteExento")?.Value) ?? 0,
                });
            }
        }

        // OtrosPagos
        var otrosPagosEl = nominaNode.Element(nominaNs + "OtrosPagos");
        if (otrosPagosEl != null)
        {
            foreach (var op in otrosPagosEl.Elements(nominaNs + "OtroPago"))
            {
                // Other payments store Importe in ImporteGravado and always have ImporteExento 0.
                nomina.OtrosPagos.Add(new CfdiNominaDetalle
                {
                    Tipo = op.Attribute("TipoOtroPago")?.Value ?? string.Empty,
                    Clave = op.Attribute("Clave")?.Value ?? string.Empty,
                    Concepto = op.Attribute("Concepto")?.Value ?? string.Empty,
                    ImporteGravado = ParseDecimal(op.Attribute("Importe")?.Value) ?? 0,
                    ImporteExento = 0,
                });
            }
        }

        meta.NominaInfo = nomina;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Tries the unqualified attribute first, then one in the given namespace. It returns an empty
    /// string, never null, when neither exists, which is why callers test for blank values rather
    /// than null.
    /// </summary>
    private static string? GetAttributeValue(XElement element, string attributeName, XNamespace ns)
    {
        return element.Attribute(attributeName)?.Value
            ?? element.Attribute(ns + attributeName)?.Value
            ?? string.Empty;
    }

    /// <summary>
    /// Returns null for blank or unparsable text, so callers choose their own default with "??".
    /// NumberStyles.Any accepts signs, group separators, parentheses, exponents and currency
    /// symbols.
    /// </summary>
    private static decimal? ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The invariant culture is tried first. For example, "1,234.50" gives 1234.50, with the
        // comma read as a group separator.
        if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            return result;
        // Intentar con cultura mexicana
        if (decimal.TryParse(value, NumberStyles.Any, new CultureInfo("es-MX"), out result))
            return result;
        // Reached only when neither culture accepts the text; for instance, the invariant culture
        // rejects a value carrying the es-MX currency symbol, which the es-MX attempt accepts.
        return null;
    }

    private static DateTime? ParseDateTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Parsing is culture-independent. The result's Kind is set to Local while its clock value
        // stays as parsed, and unparsable text returns null.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            return DateTime.SpecifyKind(result, DateTimeKind.Local);
        return null;
    }

    #endregion
}
