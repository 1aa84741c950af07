// Stand-in de la PKI pública: una CA creada al arrancar firma, para cada nombre SNI pedido
// (query1.finance.yahoo.com, api.resend.com, …), un certificado de servidor que los clientes
// aceptan porque with-standins.sh añade esta CA a SSL_CERT_FILE.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandIn;

public sealed class CertificateAuthority
{
    private readonly X509Certificate2 _ca;
    private readonly ConcurrentDictionary<string, X509Certificate2> _leaves = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike a public CA, a new one is made at every start, so clients trust it only through the
    /// PEM written for that run.
    /// </summary>
    public CertificateAuthority()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=CYSAREN StandIn CA", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        _ca = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
    }

    /// <summary>La CA en PEM, para el fichero que lee with-standins.sh.</summary>
    public string CaPem => _ca.ExportCertificatePem();

    /// <summary>Certificado de servidor para el host pedido (uno por nombre, guardado).</summary>
    public X509Certificate2 For(string host) => _leaves.GetOrAdd(host, Create);

    private X509Certificate2 Create(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));

        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var now = DateTimeOffset.UtcNow;
        using var cert = request.Create(_ca, now.AddDays(-1), now.AddMonths(6), serial);
        using var withKey = cert.CopyWithPrivateKey(key);
        // Se recarga desde PFX para que SslStream tenga una clave persistible en cualquier plataforma.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }
}
