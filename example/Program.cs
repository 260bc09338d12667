// The start: does for the plugin what BepInEx and the game do, then prints the KIZUNA panel.
// Usage: dotnet run --project example -- LANGUAGE [LANGUAGE-FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using KizunaMod;
using RoR2;
using Torrenix.KizunaPanel;

// BepInEx loads KizunaMod and lists it before the plugins that depend on it.
Assembly.Load("KizunaMod");
Chainloader.PluginInfos[KizunaPanelPlugin.KizunaGuid] = new PluginInfo();

// Unity calls the plugin's Awake.
AccessTools.Method(typeof(KizunaPanelPlugin), "Awake").Invoke(new KizunaPanelPlugin(), null);

// The game makes the language current, with the strings of its file.
var strings = new Dictionary<string, string>();
if (args.Length > 1)
{
    strings = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(args[1]))["strings"];
}
Language.SetCurrentLanguage(new Language(args[0], strings));

foreach (string line in KizunaPanel.Build())
{
    Console.WriteLine(line);
}
