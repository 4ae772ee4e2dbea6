using System;
using System.IO;
using IncreaseHardMod.Example;
using UnityEngine;

// Starts the plug-in as the mod loader does, loads the first level and runs the engine loop for
// the given number of frames (default 300). The log goes to the console.
int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 300;
GameHost.Start(Directory.GetCurrentDirectory());
StubHost.RunFrames(frames);
Console.WriteLine($"[Host] Ran {frames} frames; level generated: {LevelGenerator.Instance != null && LevelGenerator.Instance.Generated}.");
return 0;
