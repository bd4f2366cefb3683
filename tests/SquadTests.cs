/*
 * Checks of allied creatures fighting for the player: which target they pick, how much their hits
 * deal, and that neither they nor the player harm each other. Creatures are spawned through
 * World.Spawn and moved to fixed spots around the player at the origin. Each check then runs
 * frames until the fight settles. In log lines a suffix on a spawned creature's name tells allies
 * from foes.
 */
using System.Linq;
using AIs;
using UnityEngine;
using Xunit;

public class SquadTests
{
    [Fact]
    public void AllyKillsTheFoeAttackingThePlayerAndNeverHurtsThePlayer()
    {
        using var world = new World();
        AI foe = world.Spawn(AI.AIID.Puma, x: 0f, z: 20f);
        // The appended user field comes after the spawn's own teste handle and wins, so the ally's
        // tag is its handle with a star in front.
        AI ally = world.Spawn(AI.AIID.Jaguar, ",\"ally\":true,\"allyDamage\":200,\"user\":\"caio\"", x: 4f, z: 24f);
        Assert.Equal("★ @caio", ally.GetComponentsInChildren<TextMesh>()[0].text);

        Assert.True(world.Until(() => foe.IsDead() || ally.IsDead()));
        // An allyDamage of 200 doubles the Jaguar's 20 to 40; the Puma hits back for 18, and the
        // player keeps the 70 HP a fresh world starts with.
        Assert.True(foe.IsDead());
        Assert.Contains("Puma (TikTok) took 40 damage from Jaguar (TikTok aliado)", world.Log);
        Assert.Contains("Jaguar (TikTok aliado) took 18 damage from Puma (TikTok)", world.Log); // revenge
        Assert.Contains("Puma (TikTok) died", world.Log);
        Assert.Equal(70f, World.Condition.m_HP);
    }

    [Fact]
    public void HumanAllySeesAndStrikesItsFoe()
    {
        using var world = new World();
        AI foe = world.Spawn(AI.AIID.Puma, x: 0f, z: 20f);
        AI ally = world.Spawn(AI.AIID.Hunter, ",\"ally\":true", x: 3f, z: 22f);
        // With no allyDamage the ally's hits are 150% of its weapon damage.
        Assert.True(world.Until(() => foe.m_Health < 90f));
        Assert.Contains(foe, ally.m_SightModule.m_InSightBeings);
        Assert.True(world.Log.Contains("Puma (TikTok) took 45 damage from Hunter (TikTok aliado)"), world.Log); // machete 30 x 150%
    }

    [Fact]
    public void IdleAllyFarAwayRegroupsNextToThePlayer()
    {
        using var world = new World();
        // distMin and distMax place the spawn 40 to 45 m away; within 31 frames the idle ally
        // moves back to 4 to 5 m from the player.
        world.Act("{\"type\":\"spawn\",\"id\":\"Capybara\",\"ally\":true,\"distMin\":40,\"distMax\":45}");
        AI ally = World.Creatures(AI.AIID.Capybara).Single();
        Assert.InRange(ally.transform.position.magnitude, 40f, 45f);
        world.Frames(31);
        Assert.InRange(ally.transform.position.magnitude, 4f, 5f);
    }

    [Fact]
    public void FoeKillsThePlayerAndTheDeathIsCounted()
    {
        using var world = new World();
        // A plain Jaguar attacks the player until death; one frame later the death counter is 1
        // and ready is false.
        world.Act("{\"type\":\"spawn\",\"id\":\"Jaguar\"}");
        Assert.True(world.Until(() => Player.Get().IsDead()));
        world.Frames(1);
        var status = world.Status();
        Assert.Equal(1, status.GetProperty("deaths").GetInt32());
        Assert.False(status.GetProperty("ready").GetBoolean());
        Assert.Contains("[MORTE] Jogador morreu (1 nesta sessão)", world.Log);
    }

    [Fact]
    public void FoeAttackingThePlayerFarAwayOutranksASnakeClose()
    {
        using var world = new World();
        // The far Jaguar is attacking the player, so the ally picks it over a snake only a few
        // metres off; moving the Jaguar to 60 m takes it out of range and the ally switches to the
        // snake.
        AI foe = world.Spawn(AI.AIID.Jaguar, x: 0f, z: 38f);
        AI snake = world.Spawn(AI.AIID.GreenAnaconda, x: 2f, z: 3f);
        AI ally = world.Spawn(AI.AIID.Puma, ",\"ally\":true", x: 0f, z: 4f);
        world.Frames(2);
        Assert.Equal(foe, ally.m_EnemyModule.m_Enemy);
        foe.transform.position = new Vector3(0f, 0f, 60f); // no longer near enough to attack the player
        world.Frames(40);
        Assert.Equal(snake, ally.m_EnemyModule.m_Enemy);
    }

    [Fact]
    public void AllyDamagePercentIsClamped()
    {
        using var world = new World();
        // Spawns a fresh caiman and a Jaguar ally, returns the size of the first hit and removes
        // both: zero and negative percentages fall back to the 150% default (20 gives 30), very
        // large ones are capped, and very small ones are raised to a minimum.
        float FirstHit(string allyDamage)
        {
            AI foe = world.Spawn(AI.AIID.BlackCaiman, x: 20f, z: 10f);
            AI ally = world.Spawn(AI.AIID.Jaguar, $",\"ally\":true,\"allyDamage\":{allyDamage}", x: 20f, z: 12f);
            Assert.True(world.Until(() => foe.m_Health < 150f));
            Object.Destroy(foe.gameObject);
            Object.Destroy(ally.gameObject);
            world.Frames(20);
            return 150f - foe.m_Health;
        }
        Assert.Equal(30f, FirstHit("0"));
        Assert.Equal(30f, FirstHit("-3"));
        FirstHit("8000");
        Assert.Contains("took 1000 damage", world.Log); // 20 x 50
        Assert.Equal(5f, FirstHit("5"));      // 20 x 0.1 = 2, raised to 5
    }

    [Fact]
    public void RevengeIsDroppedPast35Metres()
    {
        using var world = new World();
        AI foe = world.Spawn(AI.AIID.Puma, x: 0f, z: 20f);
        AI ally = world.Spawn(AI.AIID.Jaguar, ",\"ally\":true", x: 2f, z: 21f);
        Assert.True(world.Until(() => foe.m_Health < 90f), world.Log);
        world.Frames(1);
        Assert.Equal(ally, foe.m_EnemyModule.m_Enemy);
        // The Puma turned on the ally that hit it; moving the ally to about 37 m from the Puma,
        // past the 35 m limit, sends the Puma back to the player.
        ally.transform.position = new Vector3(0f, 0f, 57f);
        world.Frames(1);
        Assert.Equal(Player.Get(), foe.m_EnemyModule.m_Enemy);
    }

    [Fact]
    public void AllyFightingNextToThePlayerNeverHitsThePlayer()
    {
        using var world = new World();
        // The ally fights the snake within a couple of metres of the player without ever striking
        // the player.
        AI foe = world.Spawn(AI.AIID.GreenAnaconda, x: 0f, z: 2.5f);
        world.Spawn(AI.AIID.Jaguar, ",\"ally\":true", x: 0f, z: 1f);
        Assert.True(world.Until(() => foe.IsDead()));
        Assert.DoesNotContain("of Jaguar", world.Log);
        Assert.DoesNotContain("Jaguar (TikTok aliado) attacked", world.Log);
    }

    [Fact]
    public void PlayerCannotHurtAnAllyButAFoeCan()
    {
        using var world = new World();
        AI ally = world.Spawn(AI.AIID.Capybara, ",\"ally\":true");
        AI foe = world.Spawn(AI.AIID.Capybara, x: 30f);
        Item thrown = ItemsManager.Get().CreateItem(Enums.ItemID.Stone, true, Vector3.zero, Quaternion.identity, false);
        thrown.m_Thrower = Player.Get();
        // Damage from the player, or from an item the player threw, is refused with false and
        // leaves the ally at 50; a foe's 10 damage is taken, and the player can still hurt a foe.
        Assert.False(ally.TakeDamage(new DamageInfo { m_Damager = Player.Get().gameObject, m_Damage = 10f }));
        Assert.False(ally.TakeDamage(new DamageInfo { m_Damager = thrown.gameObject, m_Damage = 10f }));
        Assert.Equal(50f, ally.m_Health);
        Assert.True(ally.TakeDamage(new DamageInfo { m_Damager = foe.gameObject, m_Damage = 10f }));
        Assert.Equal(40f, ally.m_Health);
        Assert.True(foe.TakeDamage(new DamageInfo { m_Damager = Player.Get().gameObject, m_Damage = 10f }));
    }
}
