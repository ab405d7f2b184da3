// Stand-in for the GalroDex webmail server (which can't be had here): `mono MailServer.exe PORT [mail.json]`
// serves its JSON API on http://127.0.0.1:PORT/app/api until stopped.
namespace GalroDex.Stubs.MailServer;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: MailServer.exe PORT [mail.json]");
            return 2;
        }
        var server = new MailServer(args.Length > 1 ? args[1] : MailServer.DataFile);
        server.Start(port);
        Console.WriteLine($"GalroDex stand-in webmail server on {server.Url}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
