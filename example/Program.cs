// Does the mod loader's part for the two parts of ROUK, and no more: it points the loader's
// folders at the game folder given on the command line, runs the preloader patcher as the
// preloader does, starts the engine's audio, then lists the plug-in, creates its GameObject and
// adds ROUK.Plugin as the chainloader does, and steps the engine's frame loop for a few seconds
// of game time.
// Its output is the log.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ROUK.Patcher;
using UnityEngine;

var rest = args.Where(a => !a.StartsWith("--")).ToArray();
if (rest.Length < 1 || !Directory.Exists(rest[0]))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game folder> [--with-propersave] [--without-patcher] [--seconds N]");
    return 2;
}

string game = Path.GetFullPath(rest[0]);
string data = Directory.GetDirectories(game, "*_Data").FirstOrDefault()
    ?? Path.Combine(game, Path.GetFileName(game) + "_Data");
Paths.ManagedPath = Path.Combine(data, "Managed");
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
Application.dataPath = data;
Directory.CreateDirectory(Paths.ConfigPath);

// The preloader: the patcher's targets, then its Initialize (unless the patcher isn't installed).
if (!args.Contains("--without-patcher"))
{
    Console.WriteLine("[Preloader] ROUK.Patcher targets: " + AudioPatcher.TargetDLLs.Count());
    AudioPatcher.Initialize();
}

// The engine starts its audio as globalgamemanagers says now, before the plug-ins load.
Engine.StartAudio();

// The chainloader: the plug-in list (ProperSave only when asked for), then the plug-in's object.
if (args.Contains("--with-propersave"))
{
    Chainloader.PluginInfos["com.KingEnderBrine.ProperSave"] = new PluginInfo
    {
        Metadata = new BepInPlugin("com.KingEnderBrine.ProperSave", "ProperSave", "2.0.0"),
    };
}
var meta = MetadataHelper.GetMetadata(typeof(ROUK.Plugin));
Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
var host = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(host);
host.AddComponent<ROUK.Plugin>();

// The game's own start, which follows the loader's: its console, the local user signed in, the title's main menu.
new GameObject("Console").AddComponent<RoR2.Console>();
RoR2.LocalUserManager.AddUser(new RoR2.UserProfile { name = "Player" });
new GameObject("MainMenu").AddComponent<RoR2.UI.MainMenu.MainMenuController>();

int at = Array.IndexOf(args, "--seconds");
Engine.Run(at >= 0 && at + 1 < args.Length ? float.Parse(args[at + 1]) : 3f);
Console.WriteLine($"[Example] ran {Time.frameCount} frames, {Engine.Exceptions.Count} exception(s)");
return Engine.Exceptions.Count == 0 ? 0 : 1;
