using System.Xml.Linq;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Application.Logging;

namespace SatDescargaMasiva.Application.Services;

public class LibroIvaService : ILibroIvaService
{
    private readonly ICfdiRepository _cfdiRepo;
    private readonly IXmlFileStore _xmlFileStore;

    public LibroIvaService(ICfdiRepository cfdiRepo, IXmlFileStore xmlFileStore)
    {
        _cfdiRepo = cfdiRepo;
        _xmlFileStore = xmlFileStore;
    }

    public async Task<LibroIvaReport> GenerarAsync(int anio, int mes, string tipoCfdi, int contribuyenteId, bool incluirCancelados = false)
    {
        var inicio = new DateTime(anio, mes, 1);
        // The range runs from day 1 at 00:00:00 to the last day of the month at 23:59:59. For mes
        // 4, inicio is day 1 and fin is day 30 at 23:59:59. AddMonths(1).AddDays(-1) handles
        // months of 28 to 31 days without a table.
        var fin = inicio.AddMonths(1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59);

        // Obtener TODOS los CFDIs del período (con metodoPago y cfdiRelacionados del repositorio nuevo)
        var allCfdIs = await _cfdiRepo.GetCfdIsByDateRangeAsync(inicio, fin);

        // Retroactive backfill for CFDIs persisted before tax-level persistence existed
        // (empty Impuestos). Reparses the XML once and persists the details so subsequent reports
        // already have per-tax-rate detail (needed for the IVA-by-rate desglose).
        await BackfillImpuestosAsync(allCfdIs);

        // CFDIs cancelados se excluyen por defecto de cálculos y secciones del reporte
        // (no afectan el cálculo de IVA). Solo se muestran si el usuario lo solicita explícitamente.
        if (!incluirCancelados)
        {
            allCfdIs = allCfdIs
                .Where(c => !string.Equals(c.EstadoSat, "Cancelado", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Backfill Iva for complementos de pago (tipo P) whose parser could not recover
        // the tax because it lives in Pagos.Pago.DoctoRelacionado.ImpuestosDR.TrasladosDR. Re-parse
        // the CFDI's XML in that case and sum TrasladoDR.ImporteDR where ImpuestoDR == "002" (IVA).
        foreach (var cfdi in allCfdIs.Where(c => c.TipoCfdi == "P" && (c.Iva == null || c.Iva == 0) && !string.IsNullOrEmpty(c.RutaXml)))
        {
            // This step runs after the cancelled filter, so cancelled P CFDIs are re-parsed only
            // when incluirCancelados is true. The recovered Iva is set on the in-memory object
            // only and is not persisted.
            if (!File.Exists(cfdi.RutaXml)) continue;
            try
            {
                var xmlContent = _xmlFileStore.LoadDecrypted(cfdi.RutaXml);
                var doc = XDocument.Parse(xmlContent);
                var pagosNs = (XNamespace)"http://www.sat.gob.mx/Pagos20";
                decimal ivaTotal = 0m;
                foreach (var pagoEl in doc.Descendants(pagosNs + "Pago"))
                {
                    foreach (var doctoEl in pagoEl.Elements(pagosNs + "DoctoRelacionado"))
                    {
                        var trasladosDr = doctoEl.Element(pagosNs + "ImpuestosDR")?.Element(pagosNs + "TrasladosDR");
                        if (trasladosDr == null) continue;
                        foreach (var tr in trasladosDr.Elements(pagosNs + "TrasladoDR"))
                        {
                            var impuestoDr = tr.Attribute("ImpuestoDR")?.Value;
                            var importeDr = tr.Attribute("ImporteDR")?.Value;
                            // Only IVA (code "002") is summed. Amounts are parsed with the
                            // invariant culture because the XML always uses a dot as the decimal
                            // separator. Unparsable amounts are skipped.
                            if (impuestoDr == "002" && decimal.TryParse(importeDr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var imp))
                            {
                                ivaTotal += imp;
                            }
                        }
                    }
                }
                // An existing Iva is overwritten only when a positive total was found. A zero
                // result leaves the original value, null or 0, unchanged.
                if (ivaTotal > 0) cfdi.Iva = ivaTotal;
            }
            catch { /* best-effort backfill */ }
        }

        // Filtrar por tipo solicitado (IVA trasladado = Ingreso y Egreso, excluyendo Nóminas)
        var validTypes = new[] { "I", "E", "P" };
        // A CFDI with Iva equal to zero is excluded from every section, PPD pending lists
        // included. A P CFDI passes with Iva null, but not with Iva 0.
        var cfdIsFiltered = allCfdIs.Where(c =>
            c.TipoCfdi != null && validTypes.Contains(c.TipoCfdi) &&
            // Require a non-zero Iva; P CFDIs are included even if Iva is null (defensive)
            ((c.Iva != null && c.Iva != 0) || (c.Iva == null && c.TipoCfdi == "P"))
        ).ToList();

        // El frontend envía tipoCfdi como "I" (Ingreso), "E" (Egreso), o puede venir vacío/TODOS
        // Si viene un tipo específico, filtramos; si no, usamos ambos
        if (!string.IsNullOrEmpty(tipoCfdi) && tipoCfdi != "Todos")
        {
            // "I" also keeps payment complements. "IE" and any other unrecognised value keep I, E
            // and P.
            if (tipoCfdi == "I")
                cfdIsFiltered = cfdIsFiltered.Where(c => c.TipoCfdi == "I" || c.TipoCfdi == "P").ToList();
            else if (tipoCfdi == "E")
                cfdIsFiltered = cfdIsFiltered.Where(c => c.TipoCfdi == "E").ToList();
            else if (tipoCfdi == "IE")
                { /* default — ya está filtrado por validTypes */ }
        }
        // Si tipoCfdi = "TODOS" o vacío, se mantiene el filtro por validTypes (I, E y P)

        // Separar PPD (solo mostrar en pendientes, no calcular IVA) vs demás
        // CFDIs tipo 'P' (Complemento de Pago) siempre cuentan para IVA, independientemente de su MetodoPago.
        var ppdPendientes = cfdIsFiltered.Where(c => c.TipoCfdi != "P" && c.MetodoPago == "PPD").ToList();
        // These two lists split cfdIsFiltered exactly. A non-P CFDI with MetodoPago "PPD" goes
        // only to ppdPendientes; everything else, including P CFDIs marked PPD, counts toward IVA.
        var ivaCfdIs = cfdIsFiltered.Where(c => c.TipoCfdi == "P" || c.MetodoPago != "PPD").ToList();

        // Emitidos tipo Ingreso (I) y tipo Egreso (E) — PUE + Complementos de pago
        var emitidos = ivaCfdIs.Where(c =>
            c.Bandeja == "E" && (c.TipoCfdi == "I" || c.TipoCfdi == "E" || c.TipoCfdi == "P")
        ).ToList();

        // Recibidos tipo Ingreso (I) y tipo Egreso (E) — PUE + Complementos de pago
        var recibidos = ivaCfdIs.Where(c =>
            c.Bandeja == "R" && validTypes.Contains(c.TipoCfdi ?? "")
        ).ToList();

        // Agrupar por RFC y generar filas agregadas de IVA Trasladado (emitidos)
        var trasladadoRows = BuildGroupedRows(emitidos, "E");

        // Detalle por CFDI Emitido (Trasladado, CFD y complementos) — para que el usuario
        // pueda ver cada factura, su método de pago, monto subtotal e IVA trasladado
        var detalleTrasladado = BuildDetailRows(emitidos, "E");

        // Agrupar por RFC y generar filas agregadas de IVA Acreditable (recibidos)
        var acreditableRows = BuildGroupedRows(recibidos, "R");

        // Detalle por CFDI Recibido
        var detalleAcreditable = BuildDetailRows(recibidos, "R");

        // Desglose IVA por tasa (nativo desde CfdIImpuesto.TasaOCuota)
        var desglosePorTasa = BuildDesglosePorTasa(emitidos.Concat(recibidos));

        // Resumen de PPD pendientes agrupado por RFC de la contraparte
        var ppdRows = ppdPendientes.GroupBy(c => c.Bandeja == "E" ? c.RfcReceptor : c.RfcEmisor)
            .Select(g => {
                // The counterparty name comes from the first CFDI in the group. Other CFDIs with
                // the same RFC but a different name are not reflected.
                var first = g.First();
                var nombreContraparte = first.Bandeja == "E" ? first.NombreReceptor : first.NombreEmisor;
                var tiposPpd = g.Select(c => c.TipoCfdi ?? "").Distinct().ToList();
                return new LibroIvaRow {
                    Rfc = g.Key ?? "S/RFC",
                    RfcDisplay = (g.Key ?? "S/RFC") + " — " + nombreContraparte,
                    Cantidad = g.Count(),
                    Subtotal = g.Sum(c => c.Subtotal ?? 0),
                    Iva = g.Sum(c => c.TipoCfdi == "E" ? -(c.Iva ?? 0) : (c.Iva ?? 0)),
                    IvaRetenido = g.Sum(c => c.IvaRetenido ?? 0),
                    MetodoPago = "PPD",
                    TipoCfdi = tiposPpd.Count == 1 ? tiposPpd[0] : "Varios"
                };
            })
            .OrderByDescending(r => r.Iva)
            .ToList();

        // Detalle por CFDI PPD pendiente (pagos diferidos) — para que el usuario pueda
        // identificar cada factura PPD y cruzar contra el CP cuando lo reciba
        var detallePpdRows = ppdPendientes.Select(c => new LibroIvaDetalleRow {
            Rfc = c.Bandeja == "E" ? (c.RfcReceptor ?? "") : (c.RfcEmisor ?? ""),
            Uuid = c.Uuid,
            Subtotal = c.Subtotal ?? 0,
            Iva = c.TipoCfdi == "E" ? -(c.Iva ?? 0) : (c.Iva ?? 0),
            IvaRetenido = c.IvaRetenido ?? 0,
            MetodoPago = c.MetodoPago ?? "",
            TipoCfdi = c.TipoCfdi ?? "",
            CfdiRelacionadosUuids = c.CfdiRelacionadosUuids,
            Bandeja = c.Bandeja,
            Fecha = c.Fecha ?? DateTime.MinValue
        }).OrderByDescending(r => r.Fecha).ToList();

        // Complementos de pago (CFDI tipo "P") con IVA diferido — agrupados por pago
        var complementosPago = BuildComplementosPagoRows(cfdIsFiltered.Where(c => c.TipoCfdi == "P"));

        // Resumen — IVA Trasladado y Acreditable (CFDIs tipo P agregados via ivaCfdIs)
        // Cálculo de IVA: sumar Ingresos (I) + restar Egresos (E).
        var totalTrasladado = trasladadoRows.Sum(r => r.Iva);
        // The totals come from the signed grouped rows, so credit notes already reduce them.
        // Retentions are summed without sign.
        var totalAcreditable = acreditableRows.Sum(r => r.Iva);
        var totalRetenidoTrasladado = emitidos.Sum(c => c.IvaRetenido ?? 0);
        var totalRetenidoAcreditable = recibidos.Sum(c => c.IvaRetenido ?? 0);
        // PPD pending CFDIs are not included in this count.
        var totalCfdIs = emitidos.Count + recibidos.Count;

        var resumen = new LibroIvaResumen
        {
            TotalTrasladado = totalTrasladado,
            TotalAcreditable = totalAcreditable,
            TotalCfdIs = totalCfdIs,
            TotalIvaRetenidoTrasladado = totalRetenidoTrasladado,
            TotalIvaRetenidoAcreditable = totalRetenidoAcreditable,
            TotalPpdPendientes = ppdPendientes.Count,
            TotalIvaPpdPendiente = ppdRows.Sum(r => r.Iva)
        };

        // Resumen por tipo de CFDI
        var tiposIncluidos = new List<ReportTypeSummary>
        {
            new ReportTypeSummary {
                Tipo = "I", Descripcion = "Ingresos",
                Emitidos = emitidos.Count(c => c.TipoCfdi == "I"),
                Recibidos = recibidos.Count(c => c.TipoCfdi == "I"),
                IvaEmitido = emitidos.Where(c => c.TipoCfdi == "I").Sum(c => c.Iva ?? 0),
                IvaRecibido = recibidos.Where(c => c.TipoCfdi == "I").Sum(c => c.Iva ?? 0)
            },
            new ReportTypeSummary {
                Tipo = "E", Descripcion = "Notas de crédito (restan)",
                Emitidos = emitidos.Count(c => c.TipoCfdi == "E"),
                Recibidos = recibidos.Count(c => c.TipoCfdi == "E"),
                IvaEmitido = emitidos.Where(c => c.TipoCfdi == "E").Sum(c => -(c.Iva ?? 0)),
                IvaRecibido = recibidos.Where(c => c.TipoCfdi == "E").Sum(c => -(c.Iva ?? 0))
            },
            new ReportTypeSummary {
                Tipo = "P", Descripcion = "Complementos de pago",
                Emitidos = emitidos.Count(c => c.TipoCfdi == "P"),
                Recibidos = recibidos.Count(c => c.TipoCfdi == "P"),
                IvaEmitido = emitidos.Where(c => c.TipoCfdi == "P").Sum(c => c.Iva ?? 0),
                IvaRecibido = recibidos.Where(c => c.TipoCfdi == "P").Sum(c => c.Iva ?? 0)
            }
        };

        // SOLO Emitidos y Recibidos — Nóminas NO incluidas
        // Aviso cuando la suma del detalle por tasa no cuadra con el total (p. ej. CFDIs históricos
        // sin Impuestos detallados o complementos cuyo IVA no se declara en el nodo de impuestos)
        var desgloseNota = BuildDesgloseNota(desglosePorTasa, resumen);

        // DesgloseNota is null when the rate breakdown matches the totals within tolerance.
        return new LibroIvaReport
        {
            Anio = anio,
            Mes = mes,
            TrasladadoRows = trasladadoRows,
            AcreditableRows = acreditableRows,
            DetalleTrasladado = detalleTrasladado,
            DetalleAcreditable = detalleAcreditable,
            PpdPendientesRows = ppdRows,
            DetallePpdPendientes = detallePpdRows,
            ComplementosPago = complementosPago,
            DesglosePorTasa = desglosePorTasa,
            DesgloseNota = desgloseNota,
            Resumen = resumen,
            TiposIncluidos = tiposIncluidos,
            Notas = BuildNotas()
        };
    }

    /// <summary>
    /// Tolerancia (en MXN) para comparar la suma del desglose por tasa contra el total del reporte.
    /// </summary>
    private static readonly decimal DesgloseToleranciaMxn = 0.50m;

    /// <summary>
    /// Genera un aviso cuando la suma del desglose por tasa no cuadra con el total del reporte.
    /// La comparación es por grupo: el importe de los traslados de Emitidas se compara contra
    /// el total Trasladado y el de Recibidas contra el total Acreditable, con tolerancia.
    /// Devuelve null si ambos cuadran.
    /// </summary>
    private static string? BuildDesgloseNota(List<DesglosePorTasaRow> desglose, LibroIvaResumen resumen)
    {
        // Only Traslado rows are compared. Retention rows in the breakdown never affect the
        // warning.
        var sumEmitidas = desglose.Where(d => d.Tipo == "Traslado"   && d.Bandeja == "E").Sum(d => d.ImporteAcumulado);
        var sumRecibidas = desglose.Where(d => d.Tipo == "Traslado"  && d.Bandeja == "R").Sum(d => d.ImporteAcumulado);

        var difEmitidas  = Math.Abs(sumEmitidas  - resumen.TotalTrasladado);
        var difRecibidas = Math.Abs(sumRecibidas - resumen.TotalAcreditable);

        // Both groups must be within 0.50 MXN of their totals. For example, Emitidas 1,000.30
        // against Trasladado 1,000.00 differs by 0.30 and passes; a 0.60 difference in either
        // group produces the note.
        if (difEmitidas <= DesgloseToleranciaMxn && difRecibidas <= DesgloseToleranciaMxn)
            return null; // Desglose consistente con el total — no mostrar banner

        return $"Discrepancia detectada: la suma del detalle por tasa "
             + $"(Emitidas: ${sumEmitidas:N2}, Recibidas: ${sumRecibidas:N2}) "
             + $"difiere del total del reporte (Trasladado: ${resumen.TotalTrasladado:N2}, "
             + $"Acreditable: ${resumen.TotalAcreditable:N2}). "
             + "Puede deberse a complementos de pago (su IVA se declara en ImpuestosDR, no en el desglose por tasa) o a CFDI históricos sin detalle de impuestos.";
    }

    /// <summary>
    /// Construye el desglose nativo de impuestos por tasa a partir de los CfdIImpuesto persistidos
    /// por el parser tipado. Suma la base y el importe (el importe con el signo del Tipo de comprobante;
    /// Egreso resta) y cuenta los CFDIs distintos que tocan cada combinación (Bandeja+Tipo+Impuesto+TipoFactor+Tasa).
    /// </summary>
    private static List<DesglosePorTasaRow> BuildDesglosePorTasa(IEnumerable<CfdiDescargado> cfdIs)
    {
        var rows = new List<DesglosePorTasaRow>();
        // CFDIs distintos por llave, para contar cantidad sin duplicar factores del mismo comprobante
        var cfdiSetPorLlave = new Dictionary<(string Bandeja, string Tipo, string Impuesto, string TipoFactor, decimal? Tasa), HashSet<Guid>>();

        foreach (var cfdi in cfdIs)
        {
            // Egreso (credit note) amounts are subtracted. Only Importe takes the sign;
            // BaseAcumulada is always added as stored.
            var signo = cfdi.TipoCfdi == "E" ? -1 : 1;
            foreach (var imp in cfdi.Impuestos)
            {
                // Omitir impuestos sin código de impuesto identificable
                if (string.IsNullOrWhiteSpace(imp.Impuesto)) continue;

                // The skip test uses the Impuesto code, but the grouping key uses
                // ImpuestoDescripcion. Two codes with the same description fall into one row.
                var llave = (Bandeja: cfdi.Bandeja ?? string.Empty, Tipo: imp.Tipo, Impuesto: imp.ImpuestoDescripcion, TipoFactor: imp.TipoFactor, Tasa: imp.TasaOCuota);
                // Rows are found by a linear search on the same five fields as the key. The
                // dictionary keeps only the per-key CFDI sets.
                var row = rows.FirstOrDefault(r =>
                    r.Bandeja == llave.Bandeja && r.Tipo == llave.Tipo && r.Impuesto == llave.Impuesto &&
                    r.TipoFactor == llave.TipoFactor && r.TasaOCuota == llave.Tasa);
                if (row == null)
                {
                    row = new DesglosePorTasaRow { Bandeja = llave.Bandeja, Tipo = llave.Tipo, Impuesto = llave.Impuesto, TipoFactor = llave.TipoFactor, TasaOCuota = llave.Tasa };
                    rows.Add(row);
                }
                row.BaseAcumulada += imp.Base;
                row.ImporteAcumulado += imp.Importe * signo;

                if (!cfdiSetPorLlave.TryGetValue(llave, out var cfdiSet))
                {
                    cfdiSet = new HashSet<Guid>();
                    cfdiSetPorLlave[llave] = cfdiSet;
                }
                // A CFDI is counted once per key even when several of its tax lines share the key.
                // For example, two 16% traslado lines of 160.00 and 80.00 add 240.00 to
                // ImporteAcumulado but only 1 to CantidadCfdis.
                if (cfdiSet.Add(cfdi.Id)) row.CantidadCfdis++;
            }
        }

        // Rows are ordered Emitidas before Recibidas, Traslado before other types, then by tax
        // name, then by highest rate first.
        return rows.OrderBy(r => r.Bandeja == "E" ? 0 : 1)
            .ThenBy(r => r.Tipo == "Traslado" ? 0 : 1)
            .ThenBy(r => r.Impuesto)
            .ThenByDescending(r => r.TasaOCuota)
            .ToList();
    }

    /// <summary>
    /// Retroactive backfill: reparses the local XML of CFDIs whose Impuestos detail is empty
    /// (persisted before the typed parser stored it) and persists it, so reports and the
    /// IVA-by-rate desglose are correct for historical documents. Best-effort: skips CFDIs without
    /// an XML on disk (no re-download). Safe to call when empty.
    /// </summary>
    private async Task BackfillImpuestosAsync(List<CfdiDescargado> cfdIs)
    {
        // Only CFDIs with no tax detail and a recorded XML path are candidates. A CFDI whose XML
        // yields no taxes stays empty, so it is re-parsed on every report.
        var needing = cfdIs.Where(c => c.Impuestos.Count == 0 && !string.IsNullOrWhiteSpace(c.RutaXml)).ToList();
        if (needing.Count == 0) return;

        var parser = new CfdiParserService();
        var backfilled = 0;

        foreach (var cfdi in needing)
        {
            try
            {
                if (!File.Exists(cfdi.RutaXml)) continue;
                var xmlContent = _xmlFileStore.LoadDecrypted(cfdi.RutaXml);
                var parsed = parser.Parsear(xmlContent);
                // Nothing is persisted when the parse yields no taxes, so a CFDI is never given an
                // empty replacement.
                if (parsed.Impuestos.Count == 0) continue;

                // The in-memory list is updated before persisting so that BuildDesglosePorTasa,
                // later in the same call, sees the detail without reloading.
                cfdi.Impuestos = parsed.Impuestos; // keep in-memory copy consistent
                // Each tax row is linked to its parent Id before ReplaceImpuestosAsync. The rows
                // come from a fresh parse and carry no owner.
                foreach (var imp in parsed.Impuestos) imp.CfdiDescargadoId = cfdi.Id;
                await _cfdiRepo.ReplaceImpuestosAsync(cfdi.Id, parsed.Impuestos.ToList());
                backfilled++;
            }
            catch (Exception ex)
            {
                // Best-effort: one bad XML must not break the report, but never swallow silently
                AppLogger.Debug($"BackfillImpuestos: UUID {cfdi.Uuid} no se pudo reprocesar: {ex.Message}");
            }
        }

        if (backfilled > 0)
            AppLogger.Info($"BackfillImpuestos: {backfilled} CFDI(s) con impuestos detallados persistidos.");
    }

    private List<ComplementoPagoDetalleRow> BuildComplementosPagoRows(IEnumerable<CfdiDescargado> cfdIs)
    {
        var rows = new List<ComplementoPagoDetalleRow>();
        foreach (var cfdi in cfdIs)
        {
            // CFDIs without a readable XML produce no rows. Read or parse failures are skipped the
            // same way.
            if (string.IsNullOrWhiteSpace(cfdi.RutaXml) || !File.Exists(cfdi.RutaXml)) continue;
            try
            {
                // One row is produced per related document, not per payment. MontoPago repeats on
                // each row of the same payment, so summing it over rows counts the payment more
                // than once.
                var meta = new CfdiParserService().ParsearMetadata(_xmlFileStore.LoadDecrypted(cfdi.RutaXml));
                var pagos = meta.PagoInfo?.Pagos ?? Enumerable.Empty<CfdiPago>();
                foreach (var pago in pagos)
                {
                    foreach (var docto in pago.DoctosRelacionados)
                    {
                        rows.Add(new ComplementoPagoDetalleRow
                        {
                            Rfc = cfdi.Bandeja == "E" ? (cfdi.RfcReceptor ?? string.Empty) : (cfdi.RfcEmisor ?? string.Empty),
                            Uuid = cfdi.Uuid,
                            IdDocumento = docto.IdDocumento,
                            FechaPago = pago.FechaPago,
                            Subtotal = docto.Subtotal,
                            IvaTrasladado = docto.IvaTrasladado,
                            IvaRetenido = docto.IvaRetenido,
                            IsrRetenido = docto.IsrRetenido,
                            ImportePagado = docto.ImpPagado,
                            MontoPago = pago.Monto
                        });
                    }
                }
            }
            catch { /* best-effort; skip CFDI on XML read/parse failure */ }
        }
        return rows;
    }

    /// <summary>
    /// The bandeja argument, not each CFDI's own Bandeja, decides which RFC is the counterparty. A
    /// null RFC groups under the key "S/RFC".
    /// </summary>
    private List<LibroIvaRow> BuildGroupedRows(List<CfdiDescargado> cfdIs, string bandeja)
    {
        // bandeja = la bandeja DESDE la que se jalaron los CFDIs (DescargasEmitidas o
        // DescargasRecibidas). El RFC que se agrupa/muestra es el contraparte:
        //   - bandeja "E" (Emitidas/trasladado) → se agrupa por RFC del receptor;
        //   - bandeja "R" (Recibidas/acreditable) → se agrupa por RFC del emisor.
        return cfdIs
            .GroupBy(c => bandeja == "E" ? c.RfcReceptor : c.RfcEmisor)
            .Select(g => {
                var tiposInGroup = g.Select(c => c.TipoCfdi ?? "").Distinct().ToList();
                var metodosInGroup = g.Select(c => c.MetodoPago ?? "").Distinct().ToList();
                // The display name is taken from the first CFDI in the group.
                var nombreContraparte = bandeja == "E" ? g.First().NombreReceptor : g.First().NombreEmisor;
                return new LibroIvaRow
                {
                    Rfc = g.Key ?? "S/RFC",
                    RfcDisplay = (g.Key ?? "S/RFC") + " — " + nombreContraparte,
                    Cantidad = g.Count(),
                    Subtotal = g.Sum(c => c.Subtotal ?? 0),
                    Iva = g.Sum(c => c.TipoCfdi == "E" ? -(c.Iva ?? 0) : (c.Iva ?? 0)),
                    IvaRetenido = g.Sum(c => c.IvaRetenido ?? 0),
                    MetodoPago = metodosInGroup.Count == 1 ? (g.First().MetodoPago ?? "") : "Varios",
                    TipoCfdi = tiposInGroup.Count == 1 ? tiposInGroup[0] : "Varios"
                };
            })
            .OrderByDescending(r => r.Iva)
            .ToList();
    }

    private List<LibroIvaDetalleRow> BuildDetailRows(List<CfdiDescargado> cfdIs, string bandeja)
    {
        // A null Fecha becomes DateTime.MinValue, so those rows sort last in the descending order.
        return cfdIs.Select(c => new LibroIvaDetalleRow
        {
            Rfc = bandeja == "E" ? c.RfcReceptor ?? "" : c.RfcEmisor ?? "",
            Uuid = c.Uuid,
            Subtotal = c.Subtotal ?? 0,
            // En Egreso (nota de crédito) el IVA se resta; en Ingreso se suma
            Iva = c.TipoCfdi == "E" ? -(c.Iva ?? 0) : (c.Iva ?? 0),
            IvaRetenido = c.IvaRetenido ?? 0,
            MetodoPago = c.MetodoPago ?? "",
            TipoCfdi = c.TipoCfdi ?? "",
            CfdiRelacionadosUuids = c.CfdiRelacionadosUuids,
            Bandeja = bandeja,
            Fecha = c.Fecha ?? DateTime.MinValue
        }).OrderByDescending(r => r.Fecha).ToList();
    }

    private string BuildNotas()
    {
        // Texto explicativo de referencia incluido en el reporte (seccion Notas)
        return "CRITERIOS DEL REPORTE:\n" +
               "• IVA Trasladado: CFDIs Emitidos tipo Ingreso (I) y Egreso (E).\n" +
               "  - Ingreso (I): IVA se suma (positivo)\n" +
               "  - Egreso (E/nota de crédito): IVA se resta (negativo, reversa el IVA del CFDI original)\n" +
               "• IVA Acreditable: CFDIs Recibidos tipo Ingreso (I) y Egreso (E).\n" +
               "  - Ingreso (I): IVA se suma (positivo)\n" +
               "  - Egreso (E/nota de crédito): IVA se resta (negativo, reversa el gasto)\n" +
               "• PUE: IVA devengado en la fecha del CFDI.\n" +
               "• PPD (Pago en Parcialidades): facturas PPD sin complemento de pago. Excluidas del cálculo fiscal; " +
               "el IVA se devenga cuando se emite el Complemento de Pago, no en la fecha de la factura. " +
               "Se muestran en 'Pendientes de Pago' como referencia.\n" +
               "• Complemento de Pago (tipo P): Siempre incluido en el cálculo fiscal, independientemente de su Método de Pago. Representa el pago real y el IVA se devenga en su fecha.\n" +
               "• CFDIs Cancelados: excluidos por defecto del cálculo. Puede incluirlos marcando 'Incluir cancelados'.\n" +
               "• Nómina (N), Traslado (T): excluidos (no generan IVA trasladado/acreditable).\n" +
               "• Determinación: IVA Trasladado − IVA Acreditable = IVA a Pagar (+) / Saldo a Favor (-).";
    }
}
