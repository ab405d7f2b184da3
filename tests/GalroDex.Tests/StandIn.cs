/*
 * Starts a MailServer on a free loopback port and hands out MailApi clients pointed at its Url;
 * Dispose stops the server.
 */
using System.Net;
using System.Net.Sockets;
using GalroDex.Core.Api;
using GalroDex.Stubs.MailServer;

namespace GalroDex.Tests;

/// <summary>A fresh stand-in server on a free port, and MailApi clients for it.</summary>
sealed class StandIn : IDisposable
{
    public const string Owner = "ana@galrodex.test", Password = "ana-pass-2026";
    public MailServer Server { get; }

    public StandIn()
    {
        Server = new MailServer(MailServer.DataFile);
        // Binding port 0 lets the OS choose a free port, and the probe is stopped first so the
        // server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server.Start(port);
    }

    public Store Store => Server.Store;

    /// <summary>
    /// With cookies off and a new MemorySession for each client, every client keeps its own
    /// sign-in.
    /// </summary>
    public MailApi Api() => new(new HttpClient(new HttpClientHandler { UseCookies = false }), new MemorySession(), "tests", host: Server.Url);

    public async Task<MailApi> SignedInAsync()
    {
        var api = Api();
        await api.LoginAsync(Owner, Password);
        return api;
    }

    public void Dispose() => Server.Dispose();
}
