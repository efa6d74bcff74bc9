/*
 * Checks CfdiTipoValidator's type codes and its ValidarEstructura rules. The parsed samples serve
 * as the passing case and hand-built CfdiMetadata objects as the failing ones. ValidarEstructura
 * returns a list of messages that is empty when no rule fails.
 */
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Tests.Application;

public class CfdiTipoValidatorTests
{
    private readonly CfdiTipoValidator _validator = new();

    /// <summary>
    /// Codes match only in upper case, so "p" is unknown. An unknown code maps to "Desconocido" for
    /// both the type and the effect.
    /// </summary>
    [Theory]
    [InlineData("P", true, "P", "Pago")]
    [InlineData("N", true, "N", "Nómina")]
    [InlineData("p", false, "Desconocido", "Desconocido")]
    [InlineData("X", false, "Desconocido", "Desconocido")]
    public void Known_types_are_matched_case_sensitively(string tipo, bool valido, string detectado, string efecto)
    {
        Assert.Equal(valido, _validator.EsTipoValido(tipo));
        Assert.Equal(detectado, _validator.DetectarTipo(tipo));
        Assert.Equal(efecto, _validator.ObtenerEfecto(tipo));
    }

    [Theory]
    [InlineData("ingreso.xml")]
    [InlineData("pago.xml")]
    [InlineData("nomina.xml")]
    public void Parsed_samples_have_a_valid_structure(string sample)
    {
        var meta = new CfdiParserService().ParsearMetadata(CfdiParserServiceTests.Sample(sample));

        Assert.Empty(_validator.ValidarEstructura(meta));
    }

    [Fact]
    public void Every_failed_rule_of_the_type_is_reported()
    {
        var egreso = new CfdiMetadata { Tipo = "E", RfcEmisor = "EPR800101AB1", Total = 116m };
        Assert.Equal(4, _validator.ValidarEstructura(egreso).Count); // relacionados, receptor, conceptos, total > 0

        var nomina = new CfdiMetadata { Tipo = "N", RfcEmisor = "EPR800101AB1", RfcReceptor = "PERJ850612KL7", Moneda = "USD",
            NominaInfo = new(), Conceptos = [new()] };
        Assert.Equal(["Moneda debe ser MXN para CFDI de Nómina"], _validator.ValidarEstructura(nomina));

        // A payment fails exactly one rule whether PagoInfo is missing or present but empty. An
        // unknown type such as Z has no rules, so nothing is reported for it.
        Assert.Single(_validator.ValidarEstructura(new CfdiMetadata { Tipo = "P" }));
        Assert.Single(_validator.ValidarEstructura(new CfdiMetadata { Tipo = "P", PagoInfo = new() }));
        Assert.Empty(_validator.ValidarEstructura(new CfdiMetadata { Tipo = "Z" }));
    }
}
