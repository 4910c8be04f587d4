// Stand-in for Privedor's relay and accounts servers, which this repo does not have. One process:
// the relay over TLS/TCP (signalling, pairing, then piping) with UDP media forwarding on the same
// port number, and the accounts REST API over HTTPS, both with one self-signed certificate made at
// start. Sign-up e-mail is not sent: the verification code is printed here.
//
//   dotnet run --project stubs/PrivedorRelay -- [--bind 127.0.0.1] [--port 5000]
//       [--accounts-port 5443] [--token T] [--require-verification]
using Privedor.Core.Accounts;
using PrivedorRelay;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var config = new ServerConfig(args.Contains("--require-verification"), false, false,
    new SmtpSettings("", 0, false, "", "", ""));
await using var server = await StandInServer.StartAsync(Arg("--bind", "127.0.0.1"), int.Parse(Arg("--port", "5000")),
    int.Parse(Arg("--accounts-port", "5443")), args.Contains("--token") ? Arg("--token", "") : null, config, Console.WriteLine);
Console.WriteLine($"Relay on {server.RelayPort} (TCP+UDP), accounts on https://{server.Bind}:{server.AccountsPort}");
Console.WriteLine($"Fingerprint (--trust): {server.Fingerprint}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
