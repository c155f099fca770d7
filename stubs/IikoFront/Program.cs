// Stand-in for the iikoFront till: `dotnet run --project stubs/IikoFront -- <data folder>`, then one cashier action a line.
using System;

var front = new IikoFront.Front(args.Length > 0 ? args[0] : "data", Console.In, Console.Out);
front.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!front.Execute(line))
        return;
}

front.Quit();
