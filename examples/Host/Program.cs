// The start: the shortest host that does the game's part for ValheimCN, on the stand-ins in stubs/.
//   dotnet run --project examples/Host -- [gameFolder] [seconds] [Chinese|English]
// Without a game folder it lays one out in a fresh temp folder; with one it uses it as it is
// (mods in BepInEx/plugins, dictionaries in BepInEx/config/ValheimCN). The language can also come
// from the env var HOST_LANGUAGE. Then it boots the game, starts the BepInEx loader, shows the main
// menu, runs 60 frames per second of game time, prints the menu's labels and quits.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

string root = args.Length > 0 && args[0] != "" ? args[0] : LayOut();
double seconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 3;
string language = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("HOST_LANGUAGE") ?? "Chinese";
Console.WriteLine($"[Host] game folder {Path.GetFullPath(root)}, language {language}");

GameBootstrap.Boot(language);
Chainloader.Initialize(root);
Chainloader.Start();
GameBootstrap.ShowMainMenu();

int frames = (int)Math.Round(seconds * 60);
for (int frame = 1; frame <= frames; frame++)
{
    PlayerLoop.Frame();
    if (frame % 60 == 0 || frame == frames)
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Host] frame {0}, t={1:0.0}s", frame, frame / 60.0));
}

Console.WriteLine("[Host] main menu:");
PrintTexts(FejdStartup.instance.m_mainMenu.transform);

PlayerLoop.Quit();
Console.WriteLine("[Host] quit");

// A fresh game folder: ValheimCN in its own plugin folder, Jotunn and ConfigurationManager beside it.
static string LayOut()
{
    string bin = AppContext.BaseDirectory;
    string root = Path.Combine(Path.GetTempPath(), "valheimcn-host-" + Guid.NewGuid().ToString("N"));
    string plugins = Path.Combine(root, "BepInEx", "plugins");
    string own = Path.Combine(plugins, "ValheimCN");
    Directory.CreateDirectory(own);
    Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
    foreach (string dll in new[] { "ValheimCN", "0Harmony", "Newtonsoft.Json" })
        File.Copy(Path.Combine(bin, "plugin", dll + ".dll"), Path.Combine(own, dll + ".dll"));
    foreach (string dll in new[] { "Jotunn", "ConfigurationManager" })
        File.Copy(Path.Combine(bin, dll + ".dll"), Path.Combine(plugins, dll + ".dll"));
    return root;
}

// Every Text under the transform, depth first.
static void PrintTexts(Transform t)
{
    Text text = t.GetComponent<Text>();
    if (text != null) Console.WriteLine("[Host]   " + text.text);
    for (int i = 0; i < t.childCount; i++) PrintTexts(t.GetChild(i));
}
