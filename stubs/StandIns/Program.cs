// Command line of the stand-ins for what lies outside the program (see README.md).
namespace StandIns;

internal static class Program
{
    private static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "kavita-db" when args.Length >= 2:
                return KavitaDbCommand(args);
            case "mangabaka-db" when args.Length >= 2:
                return MangaBakaDb.Command(args);
            case "cvdump-db" or "comicsorg-db" when args.Length >= 2:
                return ComicDumps.Command(args);
            case "serve":
                Serve.Run(args[1..]);
                return 0;
            default:
                Console.Error.WriteLine("usage: kavita-db <file> --admin NAME:PASSWORD [--user NAME:PASSWORD]... [--oidc-user NAME:SUBJECT]... [--sql FILE]...");
                Console.Error.WriteLine("       mangabaka-db <file> [--sql FILE]");
                Console.Error.WriteLine("       cvdump-db|comicsorg-db <file> [--sql FILE]");
                Console.Error.WriteLine("       serve --urls http://127.0.0.1:PORT [--oidc-subject SUB] [--oidc-email ADDRESS] [--oidc-email-verified false] [--oidc-username NAME] [--oidc-client-secret SECRET]");
                Console.Error.WriteLine("             [--mangabaka-db FILE] [--update-manifest FILE]");
                return 2;
        }
    }

    private static int KavitaDbCommand(string[] args)
    {
        var accounts = new List<KavitaAccount>();
        string? sql = null;
        for (var i = 2; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--admin":
                case "--user":
                    var parts = args[i + 1].Split(':', 2);
                    accounts.Add(new KavitaAccount(parts[0], parts.Length > 1 ? parts[1] : "", args[i] == "--admin"));
                    break;
                case "--oidc-user":
                    var oidcParts = args[i + 1].Split(':', 2);
                    accounts.Add(new KavitaAccount(oidcParts[0], "", OidcSubject: oidcParts.Length > 1 ? oidcParts[1] : oidcParts[0]));
                    break;
                case "--sql":
                    sql += File.ReadAllText(args[i + 1]) + "\n";
                    break;
            }
        }

        KavitaDb.Create(args[1], accounts, sql);
        Console.WriteLine($"Wrote {Path.GetFullPath(args[1])} with {accounts.Count} user(s).");
        return 0;
    }
}
