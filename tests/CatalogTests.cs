/*
 * Checks of the catalog route and of the icon export, each against a fresh World. The catalog
 * check compares the creature and item lists with the game's enums, names and flags. The export
 * checks start an export into a folder under the World's temporary root and wait for it by running
 * frames. They then read the written PNGs with StbImageSharp and check sizes and the alpha or
 * colour at chosen pixels.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using AIs;
using StbImageSharp;
using Xunit;

public class CatalogTests
{
    [Fact]
    public void CatalogListsCreaturesAndOnlyGivableItems()
    {
        using var world = new World();
        var json = world.Call("GET", "/catalog").json;
        Assert.True(json.GetProperty("inGame").GetBoolean());
        // Every AIID name except AI_NUM and Fish9 is listed, unavailable ones included with
        // available false; a creature with no name text gets an empty name.
        var ai = json.GetProperty("ai").EnumerateArray().ToDictionary(e => e.GetProperty("id").GetString());
        Assert.Equal(Enum.GetNames(typeof(AI.AIID)).Except(new[] { "AI_NUM", "Fish9" }), ai.Keys);
        Assert.Equal("Onça-pintada", ai["Jaguar"].GetProperty("name").GetString());
        Assert.Equal("", ai["SeaTurtle"].GetProperty("name").GetString());
        Assert.True(ai["Jaguar"].GetProperty("available").GetBoolean());
        Assert.False(ai["Armadillo"].GetProperty("available").GetBoolean());

        var items = json.GetProperty("items").EnumerateArray().ToDictionary(e => e.GetProperty("id").GetString());
        // Only these nine items are offered, in this order, each with flags for icon, inventory
        // and armor plus its item type.
        Assert.Equal(new[] { "Stone", "Stick", "Banana", "Feather", "Leaf", "Machete", "Log", "Raft", "Wooden_armor" }, items.Keys);
        Assert.Equal("Pedra", items["Stone"].GetProperty("name").GetString());
        Assert.Equal("", items["Feather"].GetProperty("name").GetString()); // missing text
        Assert.False(items["Feather"].GetProperty("icon").GetBoolean());
        Assert.True(items["Stone"].GetProperty("icon").GetBoolean());
        Assert.False(items["Raft"].GetProperty("inventory").GetBoolean());
        Assert.True(items["Wooden_armor"].GetProperty("armor").GetBoolean());
        Assert.Equal("Food", items["Banana"].GetProperty("type").GetString());
    }

    /// <summary>
    /// Right after the POST the status must already say running with a current entry, so the work
    /// is spread over frames and only finishes while Until runs them; the final status is returned.
    /// </summary>
    static JsonElement Export(World world, string dir)
    {
        Assert.Equal(200, world.Call("POST", "/export", $"{{\"dir\":{JsonSerializer.Serialize(dir)}}}").status);
        var status = world.Call("GET", "/export-status").json;
        Assert.True(status.GetProperty("running").GetBoolean());
        Assert.NotEqual("", status.GetProperty("current").GetString());
        Assert.True(world.Until(() => !IconExporterRunning(world)));
        return world.Call("GET", "/export-status").json;
    }

    static bool IconExporterRunning(World world) => world.Call("GET", "/export-status").json.GetProperty("running").GetBoolean();

    [Fact]
    public void ExportWritesATransparentPhotoOfEachItemAndCreature()
    {
        using var world = new World();
        string dir = Path.Combine(world.Root, "icons");
        var status = Export(world, dir);
        // Twenty photos: the nine catalog items plus eleven creatures, with no file for
        // BambooCrab.
        Assert.Equal(20, status.GetProperty("total").GetInt32());
        Assert.Equal(20, status.GetProperty("done").GetInt32());
        Assert.Equal(0, status.GetProperty("failed").GetInt32());
        string[] items = Directory.GetFiles(Path.Combine(dir, "items")), ai = Directory.GetFiles(Path.Combine(dir, "ai"));
        Assert.Equal(9, items.Length);
        Assert.Equal(11, ai.Length);
        Assert.DoesNotContain(ai, f => f.EndsWith("BambooCrab.png"));
        foreach (string file in items.Concat(ai))
        {
            var png = ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlueAlpha);
            byte Alpha(int x, int y) => png.Data[(y * png.Width + x) * 4 + 3];
            // All four corners must be fully transparent and the centre fully opaque, so the
            // subject sits on a clear background.
            Assert.Equal(0, Alpha(0, 0) + Alpha(png.Width - 1, 0) + Alpha(0, png.Height - 1) + Alpha(png.Width - 1, png.Height - 1));
            Assert.Equal(255, Alpha(png.Width / 2, png.Height / 2));
        }
    }

    [Fact]
    public void ItemWithNothingToPhotographGetsItsIcon()
    {
        using var world = new World();
        string dir = Path.Combine(world.Root, "icons");
        Export(world, dir);
        // Leaf has no model to photograph and falls back to its 64 by 64 icon, while Stone is a
        // real photo whose centre pixel is the stone's mid-grey.
        var leaf = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(dir, "items", "Leaf.png")), ColorComponents.RedGreenBlueAlpha);
        Assert.Equal((64, 64), (leaf.Width, leaf.Height));
        var stone = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(dir, "items", "Stone.png")), ColorComponents.RedGreenBlueAlpha);
        Assert.NotEqual((64, 64), (stone.Width, stone.Height));
        int centre = (stone.Height / 2 * stone.Width + stone.Width / 2) * 4;
        Assert.Equal(new byte[] { 128, 128, 128, 255 }, stone.Data[centre..(centre + 4)]); // the stone's own colour
    }

    [Fact]
    public void ExportRefusals()
    {
        using var world = new World();
        // Three refusals in turn: no dir, a second export while one is running, and an export once
        // the level is no longer started.
        var (status, json) = world.Call("POST", "/export", "{}");
        Assert.Equal(400, status);
        Assert.Equal("pasta não informada", json.GetProperty("error").GetString());

        Assert.Equal(200, world.Call("POST", "/export", $"{{\"dir\":{JsonSerializer.Serialize(world.Root)}}}").status);
        (status, json) = world.Call("POST", "/export", $"{{\"dir\":{JsonSerializer.Serialize(world.Root)}}}");
        Assert.Equal(400, status);
        Assert.Equal("já está gerando", json.GetProperty("error").GetString());
        // The first export must finish here, so the next refusal comes from the level flag and not
        // from a running export.
        Assert.True(world.Until(() => !IconExporterRunning(world)));

        MainLevel.Instance.m_LevelStarted = false;
        // One frame passes so the plugin sees that the level has stopped.
        world.Frames(1);
        (status, json) = world.Call("POST", "/export", $"{{\"dir\":{JsonSerializer.Serialize(world.Root)}}}");
        Assert.Equal(400, status);
        Assert.Equal("entre num save do jogo primeiro", json.GetProperty("error").GetString());
    }
}
