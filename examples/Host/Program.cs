// The host's part and no more: point the config folder somewhere, run the chainloader over the
// stand-ins' assembly and the bundle's, run a few frames. The plug-ins log to the console.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "cytezo-host", "config");
Directory.CreateDirectory(Paths.ConfigPath);
Console.WriteLine($"Config folder: {Paths.ConfigPath}");

Chainloader.Start(typeof(BaseUnityPlugin).Assembly, typeof(CyteZo.Plugin).Assembly);
Frames.Step(3);

foreach (var file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
    Console.WriteLine($"Config file: {Path.GetFileName(file)}");
