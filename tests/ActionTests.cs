/*
 * xUnit checks that post JSON actions to the plugin through World, then inspect the game state and
 * the console log left by the frames that follow. Each check builds its own World, which boots a
 * fresh host, so counters, settings and creatures start over. Settings sent to /settings are
 * posted before the action they should affect. The second argument to Act is how many frames run
 * after the post.
 */
using System.Linq;
using AIs;
using UnityEngine;
using Xunit;

public class ActionTests
{
    [Fact]
    public void ItemGoesToTheBackpackWithItsHudLine()
    {
        using var world = new World();
        // Forty frames follow the post so the whole amount is carried out before the checks; the
        // HUD line puts the handle, with an @ in front, before the label.
        world.Act("{\"type\":\"item\",\"id\":\"Stone\",\"amount\":3,\"user\":\"ana\",\"label\":\"3 pedras\"}", 40);
        Assert.Equal(3, InventoryBackpack.Get().m_Items.Count);
        Assert.Contains("backpack: +Stone (1.5/50 kg)", world.Log);
        Assert.Contains("HUD: @ana: 3 pedras", world.Log);
        // The refusal comes back in the reply itself, with status 400 and an error text that
        // starts with the prefix checked below.
        var (status, json) = world.Act("{\"type\":\"item\",\"id\":\"Pebble\"}");
        Assert.Equal(400, status);
        Assert.StartsWith("item inválido", json.GetProperty("error").GetString());

        // With maxPerAction at 2, an amount of 500 is cut to 2, so the backpack goes from 3 to 5
        // items.
        world.Call("POST", "/settings", "{\"maxPerAction\":2}");
        world.Act("{\"type\":\"item\",\"id\":\"Stone\",\"amount\":500}", 40);
        Assert.Equal(5, InventoryBackpack.Get().m_Items.Count);
    }

    [Fact]
    public void ItemPastTheWeightLimitOrOutsideTheInventoryIsDroppedInFront()
    {
        using var world = new World();
        // Log is too heavy for the 50 kg default limit, and Raft is not an inventory item, so both
        // land on the ground in front of the player instead of in the backpack.
        world.Act("{\"type\":\"item\",\"id\":\"Log\"}");
        world.Act("{\"type\":\"item\",\"id\":\"Raft\"}", 20);
        Assert.Empty(InventoryBackpack.Get().m_Items);
        Assert.Contains("Log dropped in the world at (0.0, 0.8, 1.5)", world.Log);
        Assert.Contains("Raft dropped in the world at (0.0, 0.8, 1.5)", world.Log);

        // Turning dropWhenHeavy off lets the same Log into the backpack even though it takes the
        // load to 60 of 50 kg.
        world.Call("POST", "/settings", "{\"dropWhenHeavy\":false}");
        world.Act("{\"type\":\"item\",\"id\":\"Log\"}", 20);
        Assert.Contains("backpack: +Log (60/50 kg)", world.Log);
    }

    [Fact]
    public void ArmorFillsTheFourLimbSlotsAndTheRestGoesToTheBackpack()
    {
        using var world = new World();
        // Six pieces: one for each of the four limb slots, and the remaining two go to the
        // backpack as separate items.
        world.Act("{\"type\":\"armor\",\"id\":\"Wooden_armor\",\"amount\":6}");
        foreach (Enums.Limb limb in new[] { Enums.Limb.LArm, Enums.Limb.RArm, Enums.Limb.LLeg, Enums.Limb.RLeg })
            Assert.Equal(Enums.ItemID.Wooden_armor, PlayerArmorModule.Get().GetArmorData(limb).m_Slot.m_Item.m_Info.m_ID);
        Assert.Equal(2, InventoryBackpack.Get().m_Items.Count);
        Assert.Contains("[ARMADURA] Wooden_armor: 4 vestida(s), 2 no inventário", world.Log);
        // Stone is not armour, so the armour action refuses it.
        Assert.Equal(400, world.Act("{\"type\":\"armor\",\"id\":\"Stone\"}").status);
    }

    [Fact]
    public void CareActionsRestoreThePlayer()
    {
        using var world = new World();
        // A fresh world's player starts at 70 HP: +20 gives 90, and +30 then stops at the 100 cap
        // instead of reaching 120.
        var c = World.Condition;
        world.Act("{\"type\":\"heal\",\"amount\":20}");
        Assert.Equal(90f, c.m_HP);
        world.Act("{\"type\":\"heal\",\"amount\":30}");
        Assert.Equal(100f, c.m_HP);
        // Each care action resets one module; feed brings hydration, energy and all three
        // nutrients to 100.
        world.Act("{\"type\":\"heal_wounds\"}");
        Assert.Empty(PlayerInjuryModule.Get().m_Injuries);
        world.Act("{\"type\":\"cure_diseases\"}");
        Assert.Empty(PlayerDiseasesModule.Get().m_Diseases);
        world.Act("{\"type\":\"sanity\"}");
        Assert.Equal(100f, PlayerSanityModule.Get().m_Sanity);
        world.Act("{\"type\":\"feed\"}");
        Assert.Equal(new[] { 100f, 100f, 100f, 100f, 100f },
            new[] { c.m_Hydration, c.m_Energy, c.m_NutritionFat, c.m_NutritionCarbo, c.m_NutritionProteins });
    }

    [Fact]
    public void HealAllIsTheGamesFullHeal()
    {
        using var world = new World();
        // One heal_all covers HP, hydration and injuries together.
        world.Act("{\"type\":\"heal_all\"}");
        Assert.Equal(100f, World.Condition.m_HP);
        Assert.Equal(100f, World.Condition.m_Hydration);
        Assert.Empty(PlayerInjuryModule.Get().m_Injuries);
    }

    [Fact]
    public void DamageNeverKills()
    {
        using var world = new World();
        // From 70 HP, 15 damage leaves 55; 500 would go below zero, so HP is held at 1, and a
        // second 500 still leaves 1, keeping the player alive and status ready.
        world.Act("{\"type\":\"damage\",\"amount\":15}");
        Assert.Equal(55f, World.Condition.m_HP);
        world.Act("{\"type\":\"damage\",\"amount\":500}");
        Assert.Equal(1f, World.Condition.m_HP);
        world.Act("{\"type\":\"damage\",\"amount\":500}");
        Assert.Equal(1f, World.Condition.m_HP);
        Assert.True(world.Status().GetProperty("ready").GetBoolean());
    }

    [Fact]
    public void MessageShowsTheLabelUnlessTheHudIsOff()
    {
        using var world = new World();
        world.Act("{\"type\":\"message\",\"label\":\"bem-vindos\"}");
        // The trailing newline shows the HUD line is the label alone, with no handle, since no
        // user was given.
        Assert.Contains("HUD: bem-vindos\n", world.Log);
        // With hud off the message is still accepted but prints nothing.
        world.Call("POST", "/settings", "{\"hud\":false}");
        world.Act("{\"type\":\"message\",\"label\":\"silêncio\"}");
        Assert.DoesNotContain("HUD: silêncio", world.Log);
    }

    [Fact]
    public void SpawnCreatesOneCreaturePerStepAroundThePlayer()
    {
        using var world = new World();
        // An amount of 3 is spread over time: the first capybara appears with the action's frame,
        // then one more after each further 20 frames.
        world.Act("{\"type\":\"spawn\",\"id\":\"Capybara\",\"amount\":3,\"user\":\"bia\"}");
        Assert.Single(World.Creatures(AI.AIID.Capybara));
        world.Frames(20);
        Assert.Equal(2, World.Creatures(AI.AIID.Capybara).Length);
        world.Frames(20);
        Assert.Equal(3, world.Status().GetProperty("alive").GetInt32());
        foreach (AI ai in World.Creatures(AI.AIID.Capybara))
        {
            Vector3 pos = ai.transform.position;
            // Each creature stands 6 to 14 m from the player at the origin, on the flat ground,
            // turned so its forward points back at the player.
            Assert.InRange(pos.magnitude, 6f, 14f);
            Assert.Equal(0f, pos.y);
            Assert.True(Vector3.Distance((ai.transform.forward + pos.normalized), Vector3.zero) < 0.01f); // faces the player
            Assert.All(ai.GetComponentsInChildren<TextMesh>(), t => Assert.Equal("@bia", t.text));
        }
        // Armadillo is a real id but unavailable in this game, so spawning it is refused.
        var (status, json) = world.Act("{\"type\":\"spawn\",\"id\":\"Armadillo\"}");
        Assert.Equal(400, status);
        Assert.StartsWith("esse bicho não existe nesta versão do jogo", json.GetProperty("error").GetString());
    }

    [Fact]
    public void SpawnsPastMaxAliveWaitForAPlace()
    {
        using var world = new World();
        // maxAlive 2 with amount 3 leaves one spawn waiting; destroying a creature frees a place,
        // and the waiting one appears within two frames, for three appearances in all.
        world.Call("POST", "/settings", "{\"maxAlive\":2}");
        world.Act("{\"type\":\"spawn\",\"id\":\"Capybara\",\"amount\":3}", 40);
        Assert.Equal(2, world.Status().GetProperty("alive").GetInt32());
        Assert.Equal(1, world.Status().GetProperty("waiting").GetInt32());
        Object.Destroy(World.Creatures(AI.AIID.Capybara)[0].gameObject);
        world.Frames(2);
        Assert.Equal(0, world.Status().GetProperty("waiting").GetInt32());
        Assert.Equal(2, World.Creatures(AI.AIID.Capybara).Length);
        Assert.Equal(3, world.Log.Split("Capybara appeared").Length - 1);
    }

    [Fact]
    public void OldCreaturesDespawn()
    {
        using var world = new World();
        // A despawnMinutes of 0.01 makes the capybara old enough to be removed within the 40
        // frames that follow.
        world.Call("POST", "/settings", "{\"despawnMinutes\":0.01}");
        world.Spawn(AI.AIID.Capybara);
        world.Frames(40);
        Assert.Empty(World.Creatures(AI.AIID.Capybara));
        Assert.Contains("[DESPAWN] 1 bicho(s) sumiram", world.Log);
    }

    [Fact]
    public void NameTagTextIsTheHandleWithOneAtCutAt26()
    {
        using var world = new World();
        // Spawns one capybara for the handle and returns the text of its tag, or null when it has
        // no TextMesh.
        string Tag(string user)
        {
            world.Act($"{{\"type\":\"spawn\",\"id\":\"Capybara\",\"user\":\"{user}\"}}", 20);
            return World.Creatures(AI.AIID.Capybara).Last().GetComponentsInChildren<TextMesh>().FirstOrDefault()?.text;
        }
        // Leading @ signs collapse to one; a 30-character handle keeps its first 24 characters
        // plus an ellipsis, 26 with the @; the handle teste gets no tag at all.
        Assert.Equal("@bia", Tag("@@bia"));
        Assert.Equal("@abcdefghijklmnopqrstuvwx…", Tag("abcdefghijklmnopqrstuvwxyz0123"));
        Assert.Null(Tag("teste"));
        // With names off, even a normal handle gets no tag once a frame has applied the setting.
        world.Call("POST", "/settings", "{\"names\":false}");
        world.Frames(1);
        Assert.Null(Tag("bia"));
    }

    [Fact]
    public void ClearRemovesSpawnedCreaturesAndTheWaitingQueue()
    {
        using var world = new World();
        // With maxAlive 1 and amount 3, one is alive and two wait; clear removes the live one,
        // empties the queue and reports only the one removed.
        world.Call("POST", "/settings", "{\"maxAlive\":1}");
        world.Act("{\"type\":\"spawn\",\"id\":\"Capybara\",\"amount\":3}", 40);
        Assert.Equal(2, world.Status().GetProperty("waiting").GetInt32());
        world.Act("{\"type\":\"clear\"}", 20);
        Assert.Empty(World.Creatures(AI.AIID.Capybara));
        Assert.Equal(0, world.Status().GetProperty("waiting").GetInt32());
        Assert.Contains("[CLEAR] 1 bichos removidos", world.Log);
    }
}
