/*
 * Checks of the plugin's HTTP routes: status and ids, settings updates with how they are stored
 * and clamped, and the refusals for bad or excess requests. Each check boots its own World, so
 * counters start at zero and defaults apply.
 */
using System;
using System.IO;
using System.Linq;
using AIs;
using Xunit;

public class ServerTests
{
    [Fact]
    public void StatusAnswersReadyWithCountersAndEverySetting()
    {
        using var world = new World();
        // The host logs the address it listens on, with the port read from the config file that
        // World writes.
        Assert.Contains($"Servidor iniciado em http://127.0.0.1:{world.Port}/", world.Log);
        foreach (string path in new[] { "/", "/status" })
        {
            var (status, json) = world.Call("GET", path);
            Assert.Equal(200, status);
            Assert.True(json.GetProperty("ok").GetBoolean());
            Assert.True(json.GetProperty("ready").GetBoolean());
            // On a fresh world all four counters are zero, maxAlive has its default of 40, and
            // twelve settings are reported.
            foreach (string counter in new[] { "queued", "alive", "waiting", "deaths" })
                Assert.Equal(0, json.GetProperty(counter).GetInt32());
            Assert.Equal(40, json.GetProperty("maxAlive").GetInt32());
            Assert.Equal(12, json.GetProperty("settings").EnumerateObject().Count());
        }
    }

    [Fact]
    public void IdsListEveryCreatureAndItemName()
    {
        using var world = new World();
        var json = world.Call("GET", "/ids").json;
        // Unlike the catalog, /ids lists every enum name in declaration order, AI_NUM included.
        Assert.Equal(Enum.GetNames(typeof(AI.AIID)), json.GetProperty("ai").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(Enum.GetNames(typeof(Enums.ItemID)), json.GetProperty("items").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void SettingsApplyOnTheNextFrameAndAreSaved()
    {
        using var world = new World();
        // The reply confirms at once; after one frame the values show in status, in the config
        // file under its own key names, and in the game itself: backpack weight limit, instant
        // build and full stamina.
        var (status, json) = world.Call("POST", "/settings",
            "{\"maxAlive\":7,\"hud\":false,\"maxWeight\":80,\"infiniteStamina\":true,\"instantBuild\":true}");
        Assert.Equal(200, status);
        Assert.True(json.GetProperty("success").GetBoolean());
        world.Frames(1);
        var settings = world.Status().GetProperty("settings");
        Assert.Equal(7, settings.GetProperty("maxAlive").GetInt32());
        Assert.False(settings.GetProperty("hud").GetBoolean());
        Assert.Equal(80f, settings.GetProperty("maxWeight").GetSingle());
        string cfg = File.ReadAllText(world.ConfigFile);
        Assert.Contains("MaxBichosVivos = 7", cfg);
        Assert.Contains("PesoMaximo = 80", cfg);
        Assert.Contains($"Porta = {world.Port}", cfg);
        Assert.Equal(80f, InventoryBackpack.Get().m_MaxWeight);
        Assert.Contains("[PESO] Limite do inventário: 80 kg", world.Log);
        Assert.True(Cheats.m_InstantBuild);
        Assert.Equal(World.Condition.GetMaxStamina(), World.Condition.m_Stamina);
    }

    [Fact]
    public void SettingsOutOfRangeAreClamped()
    {
        using var world = new World();
        // Each value is pulled into range: maxAlive up to 1, maxPerAction down to 5000,
        // stepInterval up to 0, spawnMin up to 2 with spawnMax raised along with it,
        // despawnMinutes down to 120, maxWeight up to 10.
        world.Call("POST", "/settings", "{\"maxAlive\":0,\"maxPerAction\":9000,\"stepInterval\":-1,\"spawnMin\":1," +
            "\"spawnMax\":1,\"despawnMinutes\":500,\"maxWeight\":5}");
        world.Frames(1);
        var s = world.Status().GetProperty("settings");
        Assert.Equal(1, s.GetProperty("maxAlive").GetInt32());
        Assert.Equal(5000, s.GetProperty("maxPerAction").GetInt32());
        Assert.Equal(0f, s.GetProperty("stepInterval").GetSingle());
        Assert.Equal(2f, s.GetProperty("spawnMin").GetSingle());
        Assert.Equal(2f, s.GetProperty("spawnMax").GetSingle());
        Assert.Equal(120f, s.GetProperty("despawnMinutes").GetSingle());
        Assert.Equal(10f, s.GetProperty("maxWeight").GetSingle());
    }

    [Fact]
    public void BadRequestsAreRefused()
    {
        using var world = new World();
        Assert.Equal(404, world.Call("GET", "/nowhere").status);
        var (status, json) = world.Call("POST", "/action", "{\"id\":\"Stone\"}");
        Assert.Equal(400, status);
        Assert.Equal("ação sem tipo", json.GetProperty("error").GetString());
        // A type that no action has is refused as well.
        Assert.Equal(400, world.Call("POST", "/action", "{\"type\":\"explode\"}").status);
        MainLevel.Instance.m_LevelStarted = false; // out of the game the queue is not drained
        // With the level not started, 200 actions fill the queue and the 201st is refused with
        // 429.
        for (int i = 0; i < 200; i++)
            Assert.Equal(200, world.Call("POST", "/action", "{\"type\":\"message\",\"label\":\"oi\"}").status);
        (status, json) = world.Call("POST", "/action", "{\"type\":\"message\",\"label\":\"oi\"}");
        Assert.Equal(429, status);
        Assert.Equal("fila cheia", json.GetProperty("error").GetString());
    }
}
