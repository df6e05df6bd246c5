// The start: does the loader's and the player's part, and nothing more (see Host.cs).
using System;

LootModExample.Host.Start();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    LootModExample.Host.Do(line);
}
