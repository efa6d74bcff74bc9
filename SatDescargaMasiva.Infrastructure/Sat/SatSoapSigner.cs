/*
 * Builds an XML-signed SOAP envelope for one download-service operation. The operation's
 * attributes are filtered, sorted and serialized once. A canonical copy of the wrapper and request
 * elements is SHA-1 digested, and the digest goes into a SignedInfo block that is signed with
 * RSA-SHA1 through BouncyCastle. The body then reuses the same attribute text, so the emitted
 * request matches what was digested.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace SatDescargaMasiva.Infrastructure.Sat;

public static class SatSoapSigner
{
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string DesNs = "http://DescargaMasivaTerceros.sat.gob.mx";
    private const string DsNs = "http://www.w3.org/2000/09/xmldsig#";
    private const string XmlDeclaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

    public static string BuildOperationEnvelope(
        string wrapperName,
        string solicitudName,
        Dictionary<string, string> attributes,
        string certBase64,
        string issuerName,
        string serialNumber,
        AsymmetricKeyParameter privateKey)
    {
        // Empty or null values are dropped and keys sorted ordinally, matching canonical XML
        // attribute order; {"b":"1","a":"","c":"2"} yields b="1" c="2".
        var sortedAttrs = attributes
            .Where(kvp => !string.IsNullOrEmpty(kvp.Value))
            .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
            .ToList();

        // Values are escaped as canonical XML writes attribute values, so the body stays well formed
        // and its canonical form is exactly the digested text (an RFC may hold '&', for example).
        var attrStr = string.Join(" ", sortedAttrs.Select(kvp => $"{kvp.Key}=\"{EscapeAttribute(kvp.Value)}\""));

        // The digested form declares the des namespace on the wrapper, writes the request as a
        // start/end pair and omits the Signature element, as the enveloped-signature transform
        // excludes it.
        string canonical =
            $"<des:{wrapperName} xmlns:des=\"{DesNs}\">" +
            $"<des:{solicitudName} {attrStr}>" +
            $"</des:{solicitudName}>" +
            $"</des:{wrapperName}>";

        string digest;
        using (var sha1 = SHA1.Create())
        {
            var digestBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            digest = Convert.ToBase64String(digestBytes);
        }

        // These exact bytes are signed and then embedded verbatim in the envelope, so any edit
        // here changes both together.
        string signedInfo = $"<SignedInfo xmlns=\"{DsNs}\"><CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\"></CanonicalizationMethod><SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\"></SignatureMethod><Reference URI=\"\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\"></Transform></Transforms><DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\"></DigestMethod><DigestValue>{digest}</DigestValue></Reference></SignedInfo>";

        // Init(true, ...) selects signing, and privateKey must be an RSA private key for this
        // algorithm.
        var signer = SignerUtilities.GetSigner("SHA1WithRSA");
        signer.Init(true, privateKey);

        var signedInfoBytes = Encoding.UTF8.GetBytes(signedInfo);
        signer.BlockUpdate(signedInfoBytes, 0, signedInfoBytes.Length);
        string signatureValue = Convert.ToBase64String(signer.GenerateSignature());

        // Issuer and serial are escaped as element text, while certBase64 is inserted unchanged.
        return XmlDeclaration +
            $"<s:Envelope xmlns:s=\"{SoapNs}\" xmlns:des=\"{DesNs}\" xmlns:xd=\"{DsNs}\">" +
            "<s:Header/>" +
            "<s:Body>" +
            $"<des:{wrapperName}>" +
            $"<des:{solicitudName} {attrStr}>" +
            "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">" +
            signedInfo +
            $"<SignatureValue>{signatureValue}</SignatureValue>" +
            $"<KeyInfo><X509Data><X509IssuerSerial><X509IssuerName>{EncodeXml(issuerName)}</X509IssuerName><X509SerialNumber>{EncodeXml(serialNumber)}</X509SerialNumber></X509IssuerSerial><X509Certificate>{certBase64}</X509Certificate></X509Data></KeyInfo>" +
            "</Signature>" +
            $"</des:{solicitudName}>" +
            $"</des:{wrapperName}>" +
            "</s:Body>" +
            "</s:Envelope>";
    }

    private static string EncodeXml(string text) => SecurityElement.Escape(text) ?? text;

    /// <summary>
    /// The ampersand is replaced first so the entities added later are not escaped twice; "A&amp;B"
    /// becomes "A&amp;amp;B", while '&gt;' and apostrophes stay as they are.
    /// </summary>
    private static string EscapeAttribute(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;")
        .Replace("\"", "&quot;").Replace("\t", "&#x9;").Replace("\n", "&#xA;").Replace("\r", "&#xD;");
}
