// Boots the host as the start command does (its own BepInEx folder and port), runs its frames on
// the test's thread and talks to the plugin over HTTP.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using AIs;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each instance is one booted host with its own temporary root, config file and port; checks run
/// one at a time because the console writer, port counter and engine loop are shared.
/// </summary>
sealed class World : IDisposable
{
    static int nextPort = 32150;
    static readonly HttpClient http = new HttpClient();
    static readonly StringWriter console = new StringWriter();
    /// <summary>
    /// Temporary root holding the BepInEx folder; Dispose deletes it.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("tiktok").FullName;
    public readonly int Port = ++nextPort;

    /// <summary>
    /// The config file holding the port is written before Host.Boot, so the server listens on the
    /// port that Call sends requests to.
    /// </summary>
    public World()
    {
        // All console output goes to one shared writer, cleared here so Log holds only this
        // world's lines.
        Console.SetOut(console);
        console.GetStringBuilder().Clear();
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        File.WriteAllText(ConfigFile, $"[Servidor]\nPorta = {Port}\n");
        Host.Boot(Root);
        Frames(1);
    }

    public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "lanlatro.greenhell.tiktok.cfg");
    public string Log => console.ToString();
    public static PlayerConditionModule Condition => PlayerConditionModule.Get();
    public static AI[] Creatures(AI.AIID id) => AIManager.Get().m_ActiveAIs.Where(a => a.m_ID == id).ToArray();

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame(Host.FrameTime);
    }

    /// <summary>
    /// Checks the condition before each frame and returns the last check, so false means maxFrames
    /// ran out.
    /// </summary>
    public bool Until(Func<bool> done, int maxFrames = 1200)
    {
        for (int i = 0; i < maxFrames && !done(); i++) Frames(1);
        return done();
    }

    public (int status, JsonElement json) Call(string method, string path, string body = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{Port}{path}");
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8);
        // Frames are pumped every 2 ms while waiting; every reply must be JSON, or the parse
        // throws.
        var reply = http.SendAsync(request);
        while (!reply.Wait(2)) Frames(1); // the plugin answers some routes on the main thread
        string text = reply.Result.Content.ReadAsStringAsync().Result;
        return ((int)reply.Result.StatusCode, JsonDocument.Parse(text).RootElement);
    }

    public JsonElement Status() => Call("GET", "/status").json;

    // Posts an action and runs the frames that carry it out.
    public (int status, JsonElement json) Act(string action, int frames = 1)
    {
        var reply = Call("POST", "/action", action);
        Frames(frames);
        return reply;
    }

    public AI Spawn(AI.AIID id, string extra = "", float x = 0f, float z = 10f)
    {
        int before = Creatures(id).Length;
        // extra is spliced into the object after user, so its fields add to or override the
        // defaults; the new creature must appear within 60 frames, and the last one is moved to
        // (x, 0, z).
        Call("POST", "/action", $"{{\"type\":\"spawn\",\"id\":\"{id}\",\"user\":\"teste\"{extra}}}");
        Xunit.Assert.True(Until(() => Creatures(id).Length > before, 60));
        AI ai = Creatures(id).Last();
        ai.transform.position = new Vector3(x, 0f, z);
        return ai;
    }

    public void Dispose()
    {
        // Resets the engine loop so the next World starts empty, then removes the root.
        EngineLoop.Reset();
        Directory.Delete(Root, true);
    }
}
