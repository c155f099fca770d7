// Stand-in for the QUASANIX loyalty service: start it on 127.0.0.1:<port> and run until Ctrl+C.
using System;
using Microsoft.Extensions.Hosting;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project stubs/Quasanix -- <port> <clientSecret> [guests file]");
    return 1;
}
QuasanixServer.Start(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null).WaitForShutdown();
return 0;
