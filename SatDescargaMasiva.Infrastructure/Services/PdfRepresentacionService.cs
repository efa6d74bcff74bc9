/*
 * Turns a CFDI invoice XML string into a one-page, letter-size PDF laid out like the SAT printed
 * representation, and returns the PDF bytes. GenerarPdf parses the XML once and reads every value
 * it needs into local strings and lists through small helpers (Attr, GetRegimen*, ParseConceptos,
 * ParseImpuestosGroup). It then builds the verification QR image and only after that declares the
 * QuestPDF document. The section builders take those plain values and append rows to one shared
 * column in a fixed top-to-bottom order. The label switches turn catalogue codes into text, and
 * the Format helpers turn numeric attribute strings into display text through ParseDecimal.
 */
using System.Xml.Linq;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SatDescargaMasiva.Application.Services;

namespace SatDescargaMasiva.Infrastructure.Services;

public class PdfRepresentacionService : IPdfRepresentacionService
{
    /// <summary>
    /// These URIs are compared as plain strings against the document's declarations, and CFDI 4 and
    /// 3 are the only main namespaces ResolveNamespace accepts.
    /// </summary>
    private static readonly XNamespace CfdiNs4 = "http://www.sat.gob.mx/cfd/4";
    private static readonly XNamespace CfdiNs3 = "http://www.sat.gob.mx/cfd/3";
    private static readonly XNamespace TimbreNs = "http://www.sat.gob.mx/TimbreFiscalDigital";

    /// <summary>
    /// Page geometry is in points: 612 x 792 is 8.5 x 11 inches at 72 points per inch. The margins
    /// of 31.18 and 19.85 points are about 11 mm and 7 mm (31.18 / 72 * 25.4 = 11.0).
    /// </summary>
    private const float PageWidth = 612f;
    private const float PageHeight = 792f;
    private const float MarginLeftRight = 31.18f;
    private const float MarginBottom = 31.18f;
    private const float MarginTop = 19.85f;
    /// <summary>
    /// This is applied as the page default, but most builders below set their own FontSize
    /// explicitly, so changing it alone affects little text.
    /// </summary>
    private const float DefaultFontSize = 7f;

    // Colores representación impresa del SAT
    private static readonly string HeaderBg = "#CFCFCF";
    /// <summary>
    /// HeaderBg shades the main section bars and the concept column headings. The lighter
    /// InnerHeaderBg shades the sub-headings inside sections and the tax sub-table heading.
    /// </summary>
    private static readonly string InnerHeaderBg = "#D7D7D7";

    /// <summary>
    /// Expects a non-null string of well-formed XML: a null argument throws at the Length check,
    /// and malformed text makes XDocument.Parse throw, so no PDF is produced. The uuid argument is
    /// used only as a fallback for the folio fiscal.
    /// </summary>
    public byte[] GenerarPdf(string xmlContent, string uuid)
    {
        // Set on the global QuestPDF settings on every call, before any document is built.
        QuestPDF.Settings.License = LicenseType.Professional;

        // Eliminar BOM si existe
        if (xmlContent.Length > 0 && xmlContent[0] == '\uFEFF')
        {
            xmlContent = xmlContent.Substring(1);
        }

        // Parsing keeps the namespaces as declared, so elements below must be looked up with the
        // resolved namespace. A successful parse always has a root element, which is what the
        // null-forgiving operator relies on.
        var doc = XDocument.Parse(xmlContent);
        var comprobante = doc.Root!;

        // Detectar namespace desde el CFDI: primero intenta el default, luego busca cfd en atributos xmlns:*
        XNamespace ns = ResolveNamespace(comprobante);
        ResolveTfdNamespace(doc);

        // These are direct children in the resolved namespace. If the document uses neither the
        // version 3 nor the version 4 URI, lookups fall back to version 4, return null, and every
        // field read through Attr becomes an empty string.
        var emisor = comprobante.Element(ns + "Emisor");
        var receptor = comprobante.Element(ns + "Receptor");
        var conceptos = comprobante.Element(ns + "Conceptos");
        var impuestos = comprobante.Element(ns + "Impuestos");
        // The stamp is found by local name anywhere in the tree, regardless of its namespace or
        // prefix, so it is picked up inside Complemento without resolving TimbreNs. If several
        // exist, the first in document order wins.
        var complemento = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "TimbreFiscalDigital");

        string emisorRfc = Attr(emisor, "Rfc");
        string emisorNombre = Attr(emisor, "Nombre");
        string regimenFiscal = GetRegimenFiscal(emisor, ns);
        string lugarExpedicion = Attr(comprobante, "LugarExpedicion");
        string fechaEmision = Attr(comprobante, "Fecha");
        string serie = Attr(comprobante, "Serie");
        string folio = Attr(comprobante, "Folio");
        string tipoComprobante = Attr(comprobante, "TipoDeComprobante");
        string exportacion = Attr(comprobante, "Exportacion");
        string moneda = Attr(comprobante, "Moneda");
        string formaPago = Attr(comprobante, "FormaPago");
        string metodoPago = Attr(comprobante, "MetodoPago");
        string noCertificado = Attr(comprobante, "NoCertificado");
        string subtotal = Attr(comprobante, "SubTotal");
        string total = Attr(comprobante, "Total");
        string selloCfd = Attr(comprobante, "Sello");

        string receptorRfc = Attr(receptor, "Rfc");
        string receptorNombre = Attr(receptor, "Nombre");
        string receptorCp = Attr(receptor, "DomicilioFiscalReceptor");
        string regimenReceptor = GetRegimenReceptor(receptor, ns);
        string usoCfdi = Attr(receptor, "UsoCFDI");

        // The stamp's UUID takes priority. The caller's uuid is used only when the stamp element
        // or its UUID attribute is missing, and in that case the other stamp fields below are
        // empty strings.
        string cfdiUuid = complemento?.Attribute("UUID")?.Value ?? uuid;
        string noCertificadoSat = complemento?.Attribute("NoCertificadoSAT")?.Value ?? "";
        string fechaTimbrado = complemento?.Attribute("FechaTimbrado")?.Value ?? "";
        string rfcProvCertif = complemento?.Attribute("RfcProvCertif")?.Value ?? "";
        string selloSat = complemento?.Attribute("SelloSAT")?.Value ?? "";
        // Cadena original del TFD: ||Version|UUID|FechaTimbrado|RfcProvCertif|Leyenda|SelloCFD|NoCertificadoSAT||,
        // leaving out the attributes that are absent.
        string cadenaOriginal = complemento == null ? "" : "||" + string.Join("|",
            new[] { "Version", "UUID", "FechaTimbrado", "RfcProvCertif", "Leyenda", "SelloCFD", "NoCertificadoSAT" }
                .Select(a => complemento.Attribute(a)?.Value).Where(v => !string.IsNullOrEmpty(v))) + "||";

        // The QR is built before the layout because HeaderSection takes only finished PNG bytes.
        string qrUrl = BuildQrUrl(cfdiUuid, emisorRfc, receptorRfc, total, selloCfd);
        byte[] qrBytes = GenerateQrCode(qrUrl);

        // Concepts come from the Conceptos node, while the global tax lists come from the
        // Impuestos node that is a direct child of Comprobante, never a per-concept one. Both
        // helpers return empty lists instead of null when a node is missing.
        var conceptosItems = ParseConceptos(conceptos, ns);
        var globalTraslados = ParseImpuestosGroup(impuestos, "Traslados", "Traslado");
        var globalRetenciones = ParseImpuestosGroup(impuestos, "Retenciones", "Retencion");
        var totalImpuestosTrasladados = impuestos?.Attribute("TotalImpuestosTrasladados")?.Value;
        var totalImpuestosRetenidos = impuestos?.Attribute("TotalImpuestosRetenidos")?.Value;

        var document = Document.Create(container =>
        {
            container.Page(p =>
            {
                p.Size(new PageSize(PageWidth, PageHeight, Unit.Point));
                p.MarginTop(MarginTop, Unit.Point);
                p.MarginLeft(MarginLeftRight, Unit.Point);
                p.MarginRight(MarginLeftRight, Unit.Point);
                p.MarginBottom(MarginBottom, Unit.Point);
                // Arial at 7 pt is the fallback style for any text that does not set its own size.
                p.DefaultTextStyle(x => x.FontSize(DefaultFontSize).FontFamily("Arial"));

                p.Content().Column(col =>
                {
                    // With zero spacing, every gap between blocks comes from the padded empty
                    // items and from the paddings inside each builder. The calls below run in page
                    // order, so moving a call moves its block on the page.
                    col.Spacing(0);

                    // Datos del Emisor (encabezado con QR a la derecha)
                    HeaderSection(col, "Datos del Emisor", qrBytes);

                    // Cuerpo: Emisor y receptor a la izquierda, comprobante a la derecha
                    TopInfoSection(col, emisorRfc, emisorNombre, folio, serie, cfdiUuid,
                        noCertificado, regimenFiscal, lugarExpedicion, fechaEmision,
                        tipoComprobante, exportacion,
                        receptorRfc, receptorNombre, receptorCp, regimenReceptor, usoCfdi);

                    // Conceptos
                    col.Item().PaddingTop(6);
                    // The padded empty item just above acts as a 6-point spacer between the header
                    // block and this bar.
                    HeaderLabel(col, "Conceptos");
                    // When there are no concepts the table is skipped, but this heading still
                    // prints.
                    ConceptosTable(col, conceptosItems);

                    // Información de pago y totales
                    PagoInfoSection(col, moneda, formaPago, metodoPago);
                    // Amounts are printed as given in the XML. Nothing here is recomputed from, or
                    // checked against, the concept lines.
                    TotalesSection(col, subtotal, total, globalTraslados, globalRetenciones,
                        totalImpuestosTrasladados, totalImpuestosRetenidos, moneda);

                    // Sellos digitales - sección de sellos
                    col.Item().PaddingTop(4);
                    HeaderLabel(col, "Sellos Digitales");

                    // Sello del CFDI
                    SellosSection(col, selloCfd, selloSat, cadenaOriginal);

                    // Timbre Fiscal Digital
                    col.Item().PaddingTop(4);
                    HeaderLabel(col, "Timbre Fiscal Digital");
                    // The emitter RFC and folio fiscal appear a second time here, repeating values
                    // already shown in the top section.
                    TfdSection(col, rfcProvCertif, noCertificadoSat, fechaTimbrado, emisorRfc, cfdiUuid);

                    // Footer
                    FooterSection(col);
                });
            });
        });

        // Returns the finished PDF as a byte array held entirely in memory.
        return document.GeneratePdf();
    }

    /// <summary>
    /// Two-column header: the relative left column takes whatever width is left after the fixed 90
    /// x 90 point QR box on the right.
    /// </summary>
    private static void HeaderSection(ColumnDescriptor col, string title, byte[] qrBytes)
    {
        col.Item().Row(row =>
        {
            // Izquierda: título y nombre de sección
            row.RelativeItem(1).Column(left =>
            {
                // The 4-point top padding moves the title down, away from the top edge of the QR
                // image beside it.
                left.Item().PaddingTop(4).Text("Representación Impresa de CFDI").FontSize(10).Bold();
                left.Item().Text(title).FontSize(8);
            });

            // Derecha: QR code (90x90 pt)
            row.ConstantItem(90).Height(90).Image(qrBytes);
        });
    }

    /// <summary>
    /// Full-width grey bar used for the main section titles. All bars share this padding and 8 pt
    /// bold text so they line up.
    /// </summary>
    private static void HeaderLabel(ColumnDescriptor col, string text)
    {
        col.Item().Background(HeaderBg).PaddingHorizontal(4).PaddingVertical(2)
            .Text(text).FontSize(8).Bold();
    }

    /// <summary>
    /// Builds two equal-width columns (both RelativeItem(1)): emitter and receiver on the left,
    /// voucher data on the right. RFC, Nombre, Folio fiscal and the date always get a row even when
    /// empty. Optional fields are skipped when empty, so no bare labels appear.
    /// </summary>
    private static void TopInfoSection(ColumnDescriptor col,
        string emisorRfc, string emisorNombre, string folio, string serie, string cfdiUuid,
        string noCertificado, string regimenFiscal, string lugarExpedicion, string fechaEmision,
        string tipoComprobante, string exportacion,
        string receptorRfc, string receptorNombre, string receptorCp, string regimenReceptor,
        string usoCfdi)
    {
        col.Item().PaddingTop(4).Row(row =>
        {
            // Columna izquierda: Emisor + Receptor
            row.RelativeItem(1).Column(left =>
            {
                left.Spacing(0);
                left.Item().Background(InnerHeaderBg).PaddingHorizontal(4).PaddingVertical(1)
                    .Text("Emisor").FontSize(7).Bold();
                FieldRow(left, "RFC:", emisorRfc);
                FieldRow(left, "Nombre:", emisorNombre);
                if (!string.IsNullOrEmpty(regimenFiscal)) FieldRow(left, "Régimen fiscal:", regimenFiscal);
                if (!string.IsNullOrEmpty(lugarExpedicion)) FieldRow(left, "Lugar de expedición:", lugarExpedicion);

                left.Item().PaddingTop(2).Background(InnerHeaderBg).PaddingHorizontal(4).PaddingVertical(1)
                    .Text("Receptor").FontSize(7).Bold();
                FieldRow(left, "RFC:", receptorRfc);
                FieldRow(left, "Nombre:", receptorNombre);
                if (!string.IsNullOrEmpty(receptorCp)) FieldRow(left, "Código postal:", receptorCp);
                if (!string.IsNullOrEmpty(regimenReceptor)) FieldRow(left, "Régimen fiscal receptor:", regimenReceptor);
                // The code is shown through UsoCfdiLabel, so an unknown code prints as the raw
                // code.
                if (!string.IsNullOrEmpty(usoCfdi)) FieldRow(left, "Uso CFDI:", UsoCfdiLabel(usoCfdi));
            });

            // Columna derecha: Comprobante
            row.RelativeItem(1).Column(right =>
            {
                right.Spacing(0);
                right.Item().Background(InnerHeaderBg).PaddingHorizontal(4).PaddingVertical(1)
                    .Text("Comprobante").FontSize(7).Bold();
                FieldRow(right, "Folio fiscal:", cfdiUuid);
                if (!string.IsNullOrEmpty(noCertificado)) FieldRow(right, "No. serie CSD:", noCertificado);
                if (!string.IsNullOrEmpty(serie)) FieldRow(right, "Serie:", serie);
                if (!string.IsNullOrEmpty(folio)) FieldRow(right, "Folio:", folio);
                // Prefixes the place of issue to the date. For example, LugarExpedicion 64000 with
                // Fecha F gives "64000 F"; with no place, only the date remains.
                var dateStr = string.IsNullOrEmpty(lugarExpedicion) ? fechaEmision : lugarExpedicion + " " + fechaEmision;
                // The long label is split over two lines to keep the label column narrow.
                FieldsRow(right, "Fecha y hora de", "emisión:", dateStr);
                if (!string.IsNullOrEmpty(tipoComprobante)) FieldRow(right, "Efecto:", TipoLabel(tipoComprobante));
                if (!string.IsNullOrEmpty(exportacion)) FieldRow(right, "Exportación:", ExportacionLabel(exportacion));
            });
        });
    }

    /// <summary>
    /// The label takes its natural width through AutoItem, and the value gets the remaining width
    /// after a 4-point gap, so long values wrap inside their own column.
    /// </summary>
    private static void FieldRow(ColumnDescriptor col, string label, string value)
    {
        col.Item().Row(r =>
        {
            r.AutoItem().Text(label).FontSize(7);
            r.RelativeItem(1).PaddingLeft(4).Text(value).FontSize(7);
        });
    }

    /// <summary>
    /// Same layout as FieldRow, but with two label lines stacked in the auto-width column next to a
    /// single value.
    /// </summary>
    private static void FieldsRow(ColumnDescriptor col, string label1, string label2, string value)
    {
        col.Item().Row(r =>
        {
            r.AutoItem().Column(c =>
            {
                c.Item().Text(label1).FontSize(7);
                c.Item().Text(label2).FontSize(7);
            });
            r.RelativeItem(1).PaddingLeft(4).Text(value).FontSize(7);
        });
    }

    /// <summary>
    /// Items are the anonymous objects from ParseConceptos, read through dynamic. Property names
    /// here are resolved at run time, so a name that differs from ParseConceptos compiles but
    /// throws when the row is drawn. Every concept adds exactly nine cells before any full-width
    /// rows, which keeps the grid aligned.
    /// </summary>
    private static void ConceptosTable(ColumnDescriptor col, List<dynamic> items)
    {
        // Returns before adding any item, so an empty or missing Conceptos node leaves only the
        // caller's heading.
        if (items.Count == 0) return;

        // Agregar espacio superior antes de la tabla
        col.Item().PaddingTop(2);

        col.Item().Table(table =>
        {
            var borderColor = Colors.Grey.Lighten2;

            // The nine weights sum to 9.0, so each column gets weight / 9 of the width. For
            // example, 1.6 is about 18% and 0.6 about 7%.
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(1.6f); // ClaveProdServ
                c.RelativeColumn(1.4f); // No.Identificación
                c.RelativeColumn(0.7f); // Cantidad
                c.RelativeColumn(1.2f); // ClaveUnidad
                c.RelativeColumn(0.6f); // Unidad
                c.RelativeColumn(1f);  // ValorUnitario
                c.RelativeColumn(0.8f); // Importe
                c.RelativeColumn(0.7f); // Descuento
                c.RelativeColumn(1f);   // ObjetoImp
            });

            // Encabezados en 2 líneas
            void Cell(string[] lines)
            {
                // Heading cells are ordinary cells added first, so they fill the first grid row
                // once instead of forming a table header section.
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).Background(HeaderBg).PaddingVertical(1).PaddingHorizontal(2).Column(c =>
                {
                    foreach (var line in lines)
                        c.Item().Text(line).FontSize(6);
                });
            }

            // These headings must stay in the same order as ColumnsDefinition and as the nine data
            // cells written for each concept.
            Cell(new[] { "Clave del producto", "y/o servicio" });
            Cell(new[] { "No.", "identificación" });
            Cell(new[] { "Cantidad" });
            Cell(new[] { "Clave", "unidad" });
            Cell(new[] { "Unidad" });
            Cell(new[] { "Valor", "unitario" });
            Cell(new[] { "Importe" });
            Cell(new[] { "Descuento" });
            Cell(new[] { "Objeto", "impuesto" });

            // Filas de datos - Cantidad y Unidad centradas, importes a la derecha, descripción a todo lo ancho
            foreach (var item in items)
            {
                // Dynamic values are copied into string locals, and the others are cast inline,
                // because extension methods such as Text cannot be called with dynamic arguments.
                string desc = item.Descripcion;
                string objImp = item.ObjetoImp;
                // Cantidad is printed exactly as written in the XML, unlike the amount columns,
                // which go through the Format helpers.
                string cantidad = item.Cantidad;
                string valorUnit = item.ValorUnitario;
                string importe = item.Importe;
                // An empty Descuento or ObjetoImp prints a blank cell instead of 0 or the raw
                // code. ValorUnitario keeps two decimals, while Importe and Descuento drop a
                // trailing .00.
                string descuento = item.Descuento;

                // Col 0: ClaveProdServ - left
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .Text((string)item.ClaveProdServ).FontSize(5.5f);

                // Col 1: No. Identificación - left
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .Text((string)item.NoIdentificacion).FontSize(5.5f);

                // Col 2: Cantidad - centered
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .AlignCenter().Text(cantidad).FontSize(5.5f);

                // Col 3: ClaveUnidad - left
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .Text((string)item.ClaveUnidad).FontSize(5.5f);

                // Col 4: Unidad - centered
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .AlignCenter().Text((string)item.Unidad).FontSize(5.5f);

                // Col 5: ValorUnitario - RIGHT (igual que SAT)
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .AlignRight().Text(FormatValorUnit(valorUnit)).FontSize(5.5f);

                // Col 6: Importe - RIGHT
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .AlignRight().Text(FormatImporte(importe)).FontSize(5.5f);

                // Col 7: Descuento - RIGHT
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .AlignRight().Text(string.IsNullOrEmpty(descuento) ? "" : FormatImporte(descuento)).FontSize(5.5f);

                // Col 8: ObjetoImp - left
                table.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                  .Text(string.IsNullOrEmpty(objImp) ? "" : ObjetoImpLabel(objImp)).FontSize(5.5f);

                // Fila de descripción completa ABAJO como el SAT (una fila por concepto)
                if (!string.IsNullOrEmpty(desc))
                {
                    // Descripción ocupando las 9 columnas
                    table.Cell().ColumnSpan(9).BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f).Row(r =>
                    {
                        // This row, and the optional rows after it, sit inside the Descripcion
                        // check. A concept without a description therefore never shows its taxes,
                        // pedimento or cuenta predial.
                        r.AutoItem().Text("Descripción:").FontSize(6).Bold();
                        r.RelativeItem(1).PaddingLeft(4).Text(desc).FontSize(6);
                    });

                    // Sub-tabla Impuestos del concepto (como el SAT muestra traslados/retenciones)
                    List<Dictionary<string, string>>? traslados = item.Traslados;
                    List<Dictionary<string, string>>? retenciones = item.Retenciones;
                    // ParseImpuestosGroup returns a list even when the node is absent, so Count is
                    // read directly. The sub-table is added only when the concept has at least one
                    // transfer or withholding.
                    if (traslados.Count > 0 || retenciones.Count > 0)
                    {
                        // Padding(0) lets the nested table fill the full-width cell edge to edge.
                        table.Cell().ColumnSpan(9).BorderVertical(0.3f).BorderColor(borderColor).Padding(0).Element(
                            c => ImpuestosSubTable(c, traslados, retenciones));
                    }

                    // Cuenta predial + Información aduanera
                    string pedimento = item.Pedimento;
                    string cuentaPredial = item.CuentaPredial;
                    // One shared full-width row holds whichever of the two identifiers is present.
                    if (!string.IsNullOrEmpty(pedimento) || !string.IsNullOrEmpty(cuentaPredial))
                    {
                        table.Cell().ColumnSpan(9).BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f)
                          .Row(r =>
                          {
                              if (!string.IsNullOrEmpty(pedimento))
                                  r.AutoItem().Text("Pedimento: " + pedimento).FontSize(6);
                              if (!string.IsNullOrEmpty(cuentaPredial))
                              {
                                  // The padded empty item is a 12-point spacer, added only when
                                  // both values are printed.
                                  if (!string.IsNullOrEmpty(pedimento))
                                      r.AutoItem().PaddingLeft(12);
                                  r.AutoItem().Text("Cuenta predial: " + cuentaPredial).FontSize(6);
                              }
                          });
                    }
                }
            }
        });
    }

    /// <summary>
    /// Six-column table with a shaded heading row, listing the concept's transfers first and then
    /// its withholdings, one row each.
    /// </summary>
    private static void ImpuestosSubTable(IContainer container,
        List<Dictionary<string, string>> traslados,
        List<Dictionary<string, string>> retenciones)
    {
        var borderColor = Colors.Grey.Lighten2;
        container.Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                c.RelativeColumn(1f); // Impuesto
                c.RelativeColumn(0.8f); // Tipo
                c.RelativeColumn(1.2f); // Base
                c.RelativeColumn(1f); // Factor
                c.RelativeColumn(1.2f); // Tasa/Cuota
                c.RelativeColumn(1f); // Importe
            });

            void HCell(string text)
            {
                t.Cell().BorderVertical(0.3f).BorderColor(borderColor).Background(InnerHeaderBg)
                    .PaddingHorizontal(2).PaddingVertical(0.5f)
                    .Text(text).FontSize(6);
            }

            HCell("Impuesto");
            HCell("Tipo");
            HCell("Base");
            HCell("Factor");
            HCell("Tasa/Cuota");
            HCell("Importe");

            foreach (var impuesto in traslados.Concat(retenciones))
            {
                // The type is decided by membership in the transfer list. List.Contains compares
                // these dictionaries by reference, and each row is a distinct object, so entries
                // from retenciones always get Retención.
                string tipo = impuesto == traslados.FirstOrDefault() || traslados.Contains(impuesto) ? "Traslado" : "Retención";
                // The keys must match those set in ParseImpuestosGroup, where Importe is stored as
                // ImporteImp. A key absent from the dictionary would throw KeyNotFoundException.
                t.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f).Text(ImpuestoLabel(impuesto["Impuesto"])).FontSize(6);
                t.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f).Text(tipo).FontSize(6);
                // Base is shown with six decimals, for example 1000 becomes 1,000.000000. The tax
                // amount in the last cell drops a .00 ending through FormatImporte.
                t.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f).AlignRight().Text(FormatBase(impuesto["Base"])).FontSize(6);
                t.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f).Text(impuesto["TipoFactor"]).FontSize(6);
                t.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f).AlignRight().Text(FormatTasa(impuesto["TasaOCuota"])).FontSize(6);
                t.Cell().BorderVertical(0.3f).BorderColor(borderColor).PaddingHorizontal(2).PaddingVertical(0.5f).AlignRight().Text(FormatImporte(impuesto["ImporteImp"])).FontSize(6);
            }
        });
    }

    /// <summary>
    /// Adds a sub-heading and three label/value rows. Each code goes through its label switch, so
    /// unknown or empty codes print as given.
    /// </summary>
    private static void PagoInfoSection(ColumnDescriptor col,
        string moneda, string formaPago, string metodoPago)
    {
        col.Item().PaddingTop(4);
        col.Item().Background(InnerHeaderBg).PaddingHorizontal(4).PaddingVertical(1)
            .Text("Información de Pago").FontSize(7).Bold();
        FieldRow(col, "Moneda:", MonedaLabel(moneda));
        FieldRow(col, "Forma de pago:", FormaPagoLabel(formaPago));
        FieldRow(col, "Método de pago:", MetodoPagoLabel(metodoPago));
    }

    /// <summary>
    /// Right-aligned stack of label/amount rows: the subtotal, one row per global transfer with its
    /// rate, one per withholding in parentheses, a rule line, then the bold total.
    /// </summary>
    private static void TotalesSection(ColumnDescriptor col,
        string subtotal, string total,
        List<Dictionary<string, string>> globalTraslados,
        List<Dictionary<string, string>> globalRetenciones,
        string? totalImpuestosTrasladados, string? totalImpuestosRetenidos,
        string moneda)
    {
        col.Item().PaddingTop(4).AlignRight().Column(c =>
        {
            c.Spacing(0);
            AddTotalRow(c, "Subtotal", FormatMoneyShort(subtotal, moneda), false);

            if (globalTraslados != null && globalTraslados.Count > 0)
            {
                foreach (var t in globalTraslados)
                {
                    string label = ImpuestoLabel(t["Impuesto"]);
                    string tasa = FormatTasa(t["TasaOCuota"]);
                    // The rate is appended only when FormatTasa returns text. A transfer with
                    // TipoFactor Exento and no TasaOCuota is labelled just IVA, while 0.160000
                    // adds the percentage.
                    if (!string.IsNullOrEmpty(tasa)) label += " " + tasa;
                    AddTotalRow(c, label, FormatMoneyShort(t["ImporteImp"], moneda), false);
                }
            }

            if (globalRetenciones != null && globalRetenciones.Count > 0)
            {
                foreach (var r in globalRetenciones)
                    AddTotalRow(c, "Retención " + ImpuestoLabel(r["Impuesto"]), "(" + FormatMoneyShort(r["ImporteImp"], moneda) + ")", false);
            }

            c.Item().PaddingTop(1).LineHorizontal(0.5f).LineColor(Colors.Black);
            // The total row is the only bold amount, drawn under the 0.5-point rule line.
            AddTotalRow(c, "Total", FormatMoneyShort(total, moneda), true);
        });
    }

    /// <summary>
    /// The value box is fixed at 90 points, so amounts right-align in one column across all rows.
    /// The label takes the remaining width, right-aligned against the value.
    /// </summary>
    private static void AddTotalRow(ColumnDescriptor col, string label, string value, bool isBold = false)
    {
        col.Item().Row(r =>
        {
            r.RelativeItem().AlignRight().Text(label).FontSize(7);
            var text = r.ConstantItem(90).AlignRight().Text(value).FontSize(7);
            if (isBold) text.Bold();
        });
    }

    /// <summary>
    /// Each seal and the cadena original are printed in full as one text block, so long strings
    /// wrap over as many lines as they need.
    /// </summary>
    private static void SellosSection(ColumnDescriptor col,
        string selloCfd, string selloSat, string cadenaOriginal)
    {
        col.Item().PaddingTop(2);
        col.Item().Text("Sello digital del CFDI:").FontSize(7);
        col.Item().PaddingLeft(4).Text(selloCfd).FontSize(7);
        col.Item().PaddingTop(2);
        col.Item().Text("Sello digital del SAT:").FontSize(7);
        col.Item().PaddingLeft(4).Text(selloSat).FontSize(7);
        col.Item().PaddingTop(2);
        col.Item().PaddingLeft(4).Text("Cadena original del complemento de certificación digital del SAT:").FontSize(7);
        col.Item().PaddingLeft(4).Text(cadenaOriginal).FontSize(7);
    }

    /// <summary>
    /// The RelativeItem before the certification date absorbs the free space, which keeps its label
    /// right after the certifier RFC and pushes the date to the right edge.
    /// </summary>
    private static void TfdSection(ColumnDescriptor col,
        string rfcProvCertif, string noCertificadoSat, string fechaTimbrado,
        string emisorRfc, string cfdiUuid)
    {
        col.Item().PaddingTop(2);
        col.Item().Row(r =>
        {
            r.AutoItem().Text("RFC proveedor certificación:").FontSize(7);
            r.AutoItem().PaddingLeft(4).Text(rfcProvCertif).FontSize(7);
            r.RelativeItem(1).PaddingLeft(8).Text("Fecha certificación:").FontSize(7);
            r.AutoItem().PaddingLeft(4).Text(fechaTimbrado).FontSize(7);
        });
        col.Item().Row(r =>
        {
            r.AutoItem().Text("No. serie certificado SAT:").FontSize(7);
            r.AutoItem().PaddingLeft(4).Text(noCertificadoSat).FontSize(7);
        });
        col.Item().Row(r =>
        {
            r.AutoItem().Text("RFC emisor: " + emisorRfc).FontSize(7);
            r.AutoItem().PaddingLeft(8).Text("Folio fiscal: " + cfdiUuid).FontSize(7);
        });
    }

    /// <summary>
    /// Thin grey rule followed by a centred notice, with the page text in a fixed 100-point
    /// right-aligned box.
    /// </summary>
    private static void FooterSection(ColumnDescriptor col)
    {
        col.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
        col.Item().PaddingTop(2).Row(r =>
        {
            r.RelativeItem().AlignCenter().Text("Este documento es una representación impresa de un CFDI").FontSize(7);
            r.ConstantItem(100).AlignRight().Text("Página 1 de 1").FontSize(7);
        });
    }

    /// <summary>
    /// Looks first for a RegimenFiscal child element's Regimen attribute, then for a RegimenFiscal
    /// attribute on Emisor itself. If the child exists but lacks Regimen, the result is empty and
    /// the attribute is not tried.
    /// </summary>
    private static string GetRegimenFiscal(XElement? emisor, XNamespace ns)
    {
        if (emisor == null) return string.Empty;
        // Buscar RegimenFiscal en namespace cfd
        var rf = emisor.Element(ns + "RegimenFiscal");
        if (rf != null) return rf.Attribute("Regimen")?.Value ?? string.Empty;
        // O en algunos casos en el atributo directo del Emisor (versión antigua)
        return emisor.Attribute("RegimenFiscal")?.Value ?? string.Empty;
    }

    /// <summary>
    /// Same lookup order as GetRegimenFiscal, using the receiver's element and attribute names.
    /// </summary>
    private static string GetRegimenReceptor(XElement? receptor, XNamespace ns)
    {
        if (receptor == null) return string.Empty;
        var rf = receptor.Element(ns + "RegimenFiscalReceptor");
        if (rf != null) return rf.Attribute("Regimen")?.Value ?? string.Empty;
        return receptor.Attribute("RegimenFiscalReceptor")?.Value ?? string.Empty;
    }

    /// <summary>
    /// Like the other label switches below, an unmatched code is returned unchanged, so an empty
    /// value prints empty.
    /// </summary>
    private static string ObjetoImpLabel(string clave) => clave switch
    {
        "01" => "No objeto de impuesto.",
        "02" => "Sí objeto de impuesto.",
        "03" => "Sí objeto del impuesto y no obligado al desglose",
        _ => clave
    };

    private static string ExportacionLabel(string clave) => clave switch
    {
        "01" => "No aplica",
        "02" => "Definitiva",
        "03" => "Temporal",
        _ => clave
    };

    /// <summary>
    /// Only three currency codes get names; any other code prints as written.
    /// </summary>
    private static string MonedaLabel(string moneda) => moneda switch
    {
        "MXN" => "Peso Mexicano",
        "USD" => "Dólar Americano",
        "EUR" => "Euro",
        _ => moneda
    };

    /// <summary>
    /// Codes must match exactly, including the leading zero, so "1" is not treated as "01".
    /// </summary>
    private static string FormaPagoLabel(string fp) => fp switch
    {
        "01" => "Efectivo",
        "02" => "Cheque nominativo",
        "03" => "Transferencia electrónica de fondos (incluye SPEI)",
        "04" => "Tarjeta de crédito",
        "05" => "Monedero electrónico",
        "06" => "Dinero electrónico",
        "08" => "Vales de despensa",
        "12" => "Dación en pago",
        "13" => "Pago por subrogación",
        "14" => "Pago por consignación",
        "15" => "Condonación",
        "17" => "Compensación",
        "23" => "Novación",
        "24" => "Confusión",
        "25" => "Remisión de deuda",
        "26" => "Prescripción o caducidad",
        "27" => "A satisfacción del acreedor",
        "28" => "Tarjeta de débito",
        "29" => "Tarjeta de servicios",
        "30" => "Aplicación de anticipos",
        "31" => "Intermediario pagos",
        "99" => "Por definir",
        _ => fp
    };

    private static string MetodoPagoLabel(string mp) => mp switch
    {
        "PUE" => "Pago en una sola exhibición",
        "PPD" => "Pago en parcialidades o diferido",
        _ => mp
    };

    /// <summary>
    /// Unlike the other switches, an unknown code is prefixed, so an empty Impuesto prints
    /// "Impuesto " with a trailing space.
    /// </summary>
    private static string ImpuestoLabel(string imp) => imp switch
    {
        "001" => "ISR",
        "002" => "IVA",
        "003" => "IEPS",
        _ => "Impuesto " + imp
    };

    /// <summary>
    /// The comments group the codes only for readability; the order of the arms does not affect the
    /// result.
    /// </summary>
    private static string UsoCfdiLabel(string uso) => uso switch
    {
        // Gastos
        "G01" => "Adquisición de mercancías",
        "G02" => "Devoluciones, descuentos o bonificaciones",
        "G03" => "Gastos en general",
        // Inversiones
        "I01" => "Construcciones",
        "I02" => "Mobiliario y equipo de oficina",
        "I03" => "Equipo de transporte",
        "I04" => "Equipo de cómputo y accesorios",
        "I05" => "Dados, troqueles, moldes, matrices y herramental",
        "I06" => "Comunicaciones telefónicas",
        "I07" => "Comunicaciones satelitales",
        "I08" => "Otra maquinaria y equipo",
        // Deducciones personales
        "D01" => "Honorarios médicos, dentales y gastos hospitalarios",
        "D02" => "Gastos médicos por incapacidad o discapacidad",
        "D03" => "Gastos funerales",
        "D04" => "Donativos",
        "D05" => "Intereses reales efectivamente pagados por créditos hipotecarios",
        "D06" => "Aportaciones voluntarias al SAR",
        "D07" => "Primas por seguros de gastos médicos",
        "D08" => "Gastos de transportación escolar obligatoria",
        "D09" => "Depósitos en cuentas para el ahorro",
        "D10" => "Pagos por servicios educativos (colegiaturas)",
        // Otros
        "S01" => "Sin efectos fiscales",
        "CP01" => "Pagos",
        "CN01" => "Nómina",
        _ => uso
    };

    private static string TipoLabel(string tipo) => tipo switch
    {
        "I" => "Ingreso",
        "E" => "Egreso",
        "T" => "Traslado",
        "P" => "Pago",
        "N" => "Nómina",
        _ => tipo
    };

    /// <summary>
    /// Adds a "$ " prefix to the value with two decimals and grouping in the current culture. For
    /// example, 1234.5 becomes $ 1,234.50 where comma grouping applies, and empty or unparseable
    /// input gives $ 0.00.
    /// </summary>
    private static string FormatMoneyShort(string value, string moneda)
    {
        var amount = ParseDecimal(value);
        if (amount == null) return "$ 0.00";
        return $"$ {amount:N2}";
    }

    /// <summary>
    /// Formats with two decimals and grouping, then removes the decimals only when they are exactly
    /// 00. For example, 1500 becomes 1,500.00 and then 1,500, while 12.5 stays 12.50. Missing input
    /// becomes 0.00 and so 0.
    /// </summary>
    private static string FormatImporte(string value)
    {
        var amount = ParseDecimal(value);
        string formatted = amount != null ? $"{amount:N2}" : "0.00";
        // SAT elimina ".00" de los importes de conceptos (mostrando solo el entero si no hay decimales significativos)
        int dot = formatted.IndexOf('.');
        if (dot > 0)
        {
            var intPart = formatted.Substring(0, dot);
            var decimalPart = formatted.Substring(dot + 1);
            if (decimalPart == "00") return intPart;
        }
        return formatted;
    }

    /// <summary>
    /// N2 rounds to two places: 0.5 becomes 0.50, 1234.567 becomes 1,234.57, and empty input gives
    /// 0.00.
    /// </summary>
    private static string FormatValorUnit(string value)
    {
        // Valor unitario siempre 2 decimales en el SAT
        var amount = ParseDecimal(value);
        if (amount == null) return "0.00";
        return $"{amount:N2}";
    }

    /// <summary>
    /// Six decimals with grouping; a missing or unparseable base gives the literal zero string.
    /// </summary>
    private static string FormatBase(string value)
    {
        var amount = ParseDecimal(value);
        if (amount == null) return "0.000000";
        return $"{amount:N6}";
    }

    /// <summary>
    /// Empty input returns empty so callers can skip appending a rate, and unparseable text is
    /// returned as written. Exactly 1 takes the N2 branch, giving 1.00%.
    /// </summary>
    private static string FormatTasa(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out decimal tasa))
        {
            // SAT format: 0.16 -> "16.00%"; 0.080000 -> "8.00%"; 1.7 -> "1.70%"
            if (tasa < 1m) return $"{tasa:P2}";  // "16.00%" si 0.16
            return $"{tasa:N2}%";               // "8.00%" si 8
        }
        return value;
    }

    /// <summary>
    /// Tries the invariant culture first, then es-MX. NumberStyles.Any also accepts signs,
    /// grouping, exponents and currency symbols. Null, empty or whitespace-only input returns null
    /// without attempting a parse.
    /// </summary>
    private static decimal? ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out decimal d))
            return d;
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
            new System.Globalization.CultureInfo("es-MX"), out d))
            return d;
        return null;
    }

    /// <summary>
    /// Prefers the element's default namespace when it is the CFDI 3 or 4 URI. Otherwise it takes
    /// the first attribute on the root whose value equals either URI, which covers prefixed
    /// declarations such as xmlns:cfdi. Only the root's own attributes are checked, and version 4
    /// is assumed when nothing matches.
    /// </summary>
    private static XNamespace ResolveNamespace(XElement comprobante)
    {
        // Intentar el namespace por defecto del elemento Comprobante
        var defaultNs = comprobante.GetDefaultNamespace();
        if (defaultNs != XNamespace.None)
        {
            if (defaultNs.NamespaceName == CfdiNs4.NamespaceName ||
                defaultNs.NamespaceName == CfdiNs3.NamespaceName)
            {
                return defaultNs;
            }
        }

        // Buscar en los atributos xmlns:* del documento completo
        var attrNs = comprobante.Attributes()
            .FirstOrDefault(a => a.Value == CfdiNs4.NamespaceName || a.Value == CfdiNs3.NamespaceName);

        if (attrNs != null) return XNamespace.Get(attrNs.Value);

        // Fallback
        return CfdiNs4;
    }

    /// <summary>
    /// Only the root's attributes are searched for the stamp URI, so a declaration placed on a
    /// nested element is not seen and the constant is returned instead.
    /// </summary>
    private static XNamespace ResolveTfdNamespace(XDocument doc)
    {
        // Buscar el namespace del TFD directamente en el XML
        var comprobante = doc.Root;
        var attrNs = comprobante?.Attributes()
            .FirstOrDefault(a => a.Value == TimbreNs.NamespaceName);
        if (attrNs != null) return XNamespace.Get(attrNs.Value);
        return TimbreNs;
    }

    /// <summary>
    /// Builds the SAT verification query with the id, re, rr, tt and fe parameters. fe is the last
    /// eight characters of the CFDI seal, or the whole seal when shorter. tt has six decimals, for
    /// example 1160.5 becomes 1160.500000, and an unparseable total formats as an empty string.
    /// </summary>
    private static string BuildQrUrl(string uuid, string emisorRfc, string receptorRfc, string total, string selloCfd)
    {
        string trimmed = selloCfd.Length >= 8 ? selloCfd.Substring(selloCfd.Length - 8) : selloCfd;
        var totalDec = ParseDecimal(total);
        return $"https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id={uuid}&re={emisorRfc}&rr={receptorRfc}&tt={totalDec:F6}&fe={trimmed}";
    }

    /// <summary>
    /// Uses error-correction level Q and 20 pixels per module in the PNG; the image is scaled into
    /// the 90-point box when drawn. The using declarations dispose the QR objects when the method
    /// returns.
    /// </summary>
    private static byte[] GenerateQrCode(string url)
    {
        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrCodeData);
        return qrCode.GetGraphic(20);
    }

    /// <summary>
    /// Returns an empty string for a null element or a missing attribute, so callers never receive
    /// null.
    /// </summary>
    private static string Attr(XElement? el, string name) =>
        el?.Attribute(name)?.Value ?? string.Empty;

    /// <summary>
    /// Takes the first child whose local name is groupLocal, ignoring its namespace, and reads each
    /// matching item into a dictionary with fixed keys; absent attributes become empty strings. A
    /// null parent or missing group gives an empty list, never null.
    /// </summary>
    private static List<Dictionary<string, string>> ParseImpuestosGroup(XElement? parent, string groupLocal, string itemLocal)
    {
        var result = new List<Dictionary<string, string>>();
        var group = parent?.Elements().FirstOrDefault(e => e.Name.LocalName == groupLocal);
        if (group == null) return result;

        foreach (var item in group.Elements().Where(e => e.Name.LocalName == itemLocal))
        {
            result.Add(new Dictionary<string, string>
            {
                ["Base"] = item.Attribute("Base")?.Value ?? "",
                ["Impuesto"] = item.Attribute("Impuesto")?.Value ?? "",
                ["TipoFactor"] = item.Attribute("TipoFactor")?.Value ?? "",
                ["TasaOCuota"] = item.Attribute("TasaOCuota")?.Value ?? "",
                ["ImporteImp"] = item.Attribute("Importe")?.Value ?? ""
            });
        }
        return result;
    }

    /// <summary>
    /// Concept elements are matched in the resolved CFDI namespace, while their tax groups, cuenta
    /// predial and customs data are matched by local name only. Only the first CuentaPredial and
    /// the first InformacionAduanera child are read. Property names here must match those read in
    /// ConceptosTable.
    /// </summary>
    private static List<dynamic> ParseConceptos(XElement? conceptosEl, XNamespace ns)
    {
        var items = new List<dynamic>();
        if (conceptosEl == null) return items;

        foreach (var c in conceptosEl.Elements(ns + "Concepto"))
        {
            // This is the concept-level Impuestos node. When it is null, both tax lists below come
            // back empty.
            var impuestos = c.Element(ns + "Impuestos");
            items.Add(new
            {
                ClaveProdServ = Attr(c, "ClaveProdServ"),
                NoIdentificacion = Attr(c, "NoIdentificacion"),
                Cantidad = Attr(c, "Cantidad"),
                ClaveUnidad = Attr(c, "ClaveUnidad"),
                Unidad = Attr(c, "Unidad"),
                Descripcion = Attr(c, "Descripcion"),
                ValorUnitario = Attr(c, "ValorUnitario"),
                Importe = Attr(c, "Importe"),
                Descuento = Attr(c, "Descuento"),
                ObjetoImp = Attr(c, "ObjetoImp"),
                CuentaPredial = c.Elements().FirstOrDefault(e => e.Name.LocalName == "CuentaPredial")?.Attribute("Numero")?.Value ?? "",
                Pedimento = c.Elements().FirstOrDefault(e => e.Name.LocalName == "InformacionAduanera")?.Attribute("NumeroPedimento")?.Value ?? "",
                Traslados = ParseImpuestosGroup(impuestos, "Traslados", "Traslado"),
                Retenciones = ParseImpuestosGroup(impuestos, "Retenciones", "Retencion")
            });
        }
        return items;
    }
}
