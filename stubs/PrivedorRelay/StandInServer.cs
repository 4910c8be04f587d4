// Stand-in for Privedor's relay and accounts servers: starts both with one self-signed certificate.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Privedor.Core.Accounts;
using Privedor.Core.Networking;

namespace PrivedorRelay;

/// <summary>The relay and the accounts API, started together with one self-signed certificate.</summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly Relay _relay;
    private readonly Microsoft.AspNetCore.Builder.WebApplication _accounts;

    private StandInServer(string bind, Relay relay, Microsoft.AspNetCore.Builder.WebApplication accounts, string fingerprint)
    {
        Bind = bind;
        _relay = relay;
        _accounts = accounts;
        Fingerprint = fingerprint;
    }

    public string Bind { get; }
    public string Fingerprint { get; }
    public int RelayPort => _relay.Port;
    public int AccountsPort => new Uri(_accounts.Urls.First()).Port;

    /// <summary>Port 0 picks free ports; a token, when given, is required from every device.</summary>
    public static async Task<StandInServer> StartAsync(string bind, int relayPort, int accountsPort, string? token,
        ServerConfig config, Action<string> log)
    {
        var certificate = CreateCertificate();
        var relay = Relay.Start(IPAddress.Parse(bind), relayPort, certificate, token, log);
        var accounts = AccountsApi.Build(IPAddress.Parse(bind), accountsPort, certificate, config, log);
        await accounts.StartAsync();
        return new StandInServer(bind, relay, accounts, RelayTrust.Fingerprint(certificate));
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=relay.example", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("relay.example");
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync()
    {
        _relay.Dispose();
        await _accounts.StopAsync();
        await _accounts.DisposeAsync();
    }
}
