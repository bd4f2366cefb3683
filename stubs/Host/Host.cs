// Stand-in for the host: does the part that the mod loader (BepInEx's chainloader) and the engine
// do for the plugin, and no more. Boot points the BepInEx paths at <root>/BepInEx, starts the
// stand-in game in a loaded level and loads the plugin as the chainloader does; Main then runs
// frames in real time, about 60 a second, until Ctrl-C.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

public static class Host
{
    public const float FrameTime = 1f / 60f;

    public static List<BaseUnityPlugin> Boot(string root)
    {
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        EngineLoop.Reset();
        StandInGame.StartLevel();
        var plugins = new List<BaseUnityPlugin>();
        foreach (Type type in Assembly.Load("GreenHellTikTokMod").GetTypes())
        {
            var info = type.GetCustomAttribute<BepInPlugin>();
            if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
            Console.WriteLine($"[Host] Loading [{info.Name} {info.Version}]");
            plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
        }
        return plugins;
    }

    static void Main()
    {
        Boot(Directory.GetCurrentDirectory());
        bool stop = false;
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };
        var clock = Stopwatch.StartNew();
        for (long frame = 1; !stop; frame++)
        {
            EngineLoop.RunFrame(FrameTime);
            int wait = (int)(frame * FrameTime * 1000 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
        EngineLoop.Reset();
    }
}
