// Stands in for the maker's web services, which can't be reached from here; every answer is computed from a data folder.
// Usage: dotnet run --project stubs/OmtServer -- <dataFolder> [port]
using System;
using System.Threading;
using Stubs;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: OmtServer <dataFolder> [port]");
    return 1;
}

using var server = new OmtServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
server.Start();
Console.WriteLine(server.BaseUrl);

// Runs until Enter, or until killed when there is no console input.
if (Console.ReadLine() == null)
{
    Thread.Sleep(Timeout.Infinite);
}

return 0;
