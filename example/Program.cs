// Does the mod loader's part for the two parts of ROUK, and no more: it points the loader's
// folders at the game folder given on the command line, runs the preloader patcher as the
// preloader does, and prints the log.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using ROUK.Patcher;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder>");
    return 2;
}

string game = Path.GetFullPath(args[0]);
string data = Directory.GetDirectories(game, "*_Data").FirstOrDefault()
    ?? Path.Combine(game, Path.GetFileName(game) + "_Data");
Paths.ManagedPath = Path.Combine(data, "Managed");
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
Directory.CreateDirectory(Paths.ConfigPath);

// The preloader: the patcher's targets, then its Initialize.
Console.WriteLine("[Preloader] ROUK.Patcher targets: " + AudioPatcher.TargetDLLs.Count());
AudioPatcher.Initialize();
return 0;
