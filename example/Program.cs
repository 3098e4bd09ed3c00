// The start: `dotnet run --project example -- SCRIPT` (or the script on standard input).
using System;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        var host = new ScriptHost(System.Console.Out);
        host.Start();
        using (TextReader script = args.Length > 0 ? File.OpenText(args[0]) : System.Console.In) host.Run(script);
        return 0;
    }
}
