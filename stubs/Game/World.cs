// Stand-in for the game's start: StandInGame.StartLevel builds a small world as a loaded save
// would leave it. Flat ground, a player with a main camera, lowered condition values, a wound, a
// disease, lowered sanity, an empty 50 kg backpack and four empty limb armor slots; the item
// infos, an icon atlas of coloured squares, and prefabs (creatures with their modules and a
// coloured body, items with a coloured shape) kept under an inactive holder so they never wake.
using AIs;
using Enums;
using UnityEngine;

public static class StandInGame
{
    // id, type, kg, fits the inventory, icon name, colour (null: the prefab has no renderer), has a prefab
    static readonly (ItemID id, ItemType type, float mass, bool inventory, string icon, Color? color, bool prefab)[] Items =
    {
        (ItemID.Stone, ItemType.Item, 0.5f, true, "stone", new Color(0.5f, 0.5f, 0.5f), true),
        (ItemID.Stick, ItemType.Item, 0.3f, true, "stick", new Color(0.5f, 0.3f, 0.1f), true),
        (ItemID.Banana, ItemType.Food, 0.2f, true, "banana", new Color(1f, 0.9f, 0.1f), true),
        (ItemID.Feather, ItemType.Item, 0.05f, true, "", new Color(0.9f, 0.9f, 1f), true),
        (ItemID.Leaf, ItemType.Item, 0.05f, true, "leaf", null, true),
        (ItemID.Machete, ItemType.Weapon, 1f, true, "machete", new Color(0.7f, 0.7f, 0.8f), true),
        (ItemID.Log, ItemType.Construction, 60f, true, "log", new Color(0.4f, 0.25f, 0.1f), true),
        (ItemID.Raft, ItemType.Construction, 20f, false, "raft", new Color(0.6f, 0.5f, 0.2f), true),
        (ItemID.Wooden_armor, ItemType.Armor, 1.5f, true, "armor", new Color(0.6f, 0.4f, 0.2f), true),
        (ItemID.QuestItem_Map, ItemType.Item, 0.1f, true, "map", new Color(0.9f, 0.8f, 0.6f), true),
        (ItemID.Photo_Old, ItemType.Item, 0.1f, true, "photo", new Color(0.8f, 0.8f, 0.8f), true),
        (ItemID.Debug_Cube, ItemType.Item, 1f, true, "cube", new Color(1f, 0f, 1f), true),
        (ItemID.Rusty_Can, ItemType.Junk, 0.2f, true, "can", new Color(0.6f, 0.3f, 0.2f), true),
        (ItemID.Golden_Idol, ItemType.Item, 2f, true, "idol", new Color(1f, 0.8f, 0f), false),
    };

    // id, colour, body size, health, damage, big animal (creatures not listed have no prefab)
    static readonly (AI.AIID id, Color color, Vector3 size, float health, float damage, bool big)[] Creatures =
    {
        (AI.AIID.Jaguar, new Color(0.9f, 0.6f, 0.1f), new Vector3(0.6f, 0.9f, 1.8f), 100f, 20f, true),
        (AI.AIID.Puma, new Color(0.7f, 0.5f, 0.3f), new Vector3(0.6f, 0.9f, 1.7f), 90f, 18f, true),
        (AI.AIID.BlackCaiman, new Color(0.1f, 0.15f, 0.1f), new Vector3(0.8f, 0.5f, 3f), 150f, 30f, true),
        (AI.AIID.SeaTurtle, new Color(0.2f, 0.5f, 0.3f), new Vector3(1f, 0.5f, 1.2f), 80f, 0f, false),
        (AI.AIID.GreenAnaconda, new Color(0.2f, 0.4f, 0.1f), new Vector3(0.4f, 0.3f, 4f), 60f, 15f, false),
        (AI.AIID.BrazilianWanderingSpider, new Color(0.3f, 0.2f, 0.1f), new Vector3(0.2f, 0.1f, 0.2f), 5f, 10f, false),
        (AI.AIID.Scorpion, new Color(0.2f, 0.1f, 0.05f), new Vector3(0.15f, 0.1f, 0.2f), 5f, 10f, false),
        (AI.AIID.Capybara, new Color(0.6f, 0.4f, 0.2f), new Vector3(0.5f, 0.6f, 1.1f), 50f, 0f, false),
        (AI.AIID.KidRunner, new Color(0.8f, 0.6f, 0.5f), new Vector3(0.4f, 1.2f, 0.3f), 40f, 0f, false),
        (AI.AIID.Hunter, new Color(0.8f, 0.1f, 0.1f), new Vector3(0.5f, 1.8f, 0.4f), 120f, 25f, false),
        (AI.AIID.BambooCrab, new Color(0.9f, 0.3f, 0.2f), new Vector3(0.2f, 0.1f, 0.2f), 5f, 2f, false),
        (AI.AIID.Fish9, new Color(0.3f, 0.6f, 0.9f), new Vector3(0.1f, 0.2f, 0.5f), 5f, 0f, false),
    };

    public static void StartLevel()
    {
        var game = new GameObject("Game");
        GreenHellGame greenHell = game.AddComponent<GreenHellGame>();
        ItemsManager items = game.AddComponent<ItemsManager>();
        game.AddComponent<AIManager>();
        game.AddComponent<HUDMessages>();
        MainLevel level = game.AddComponent<MainLevel>();
        foreach (var (key, text) in new[] { ("Jaguar", "Onça-pintada"), ("Puma", "Puma"), ("BlackCaiman", "Jacaré"),
            ("GreenAnaconda", "Sucuri"), ("Capybara", "Capivara"), ("Hunter", "Caçador"), ("Stone", "Pedra"),
            ("Stick", "Graveto"), ("Banana", "Banana"), ("Leaf", "Folha"), ("Machete", "Facão"), ("Log", "Tora"),
            ("Raft", "Jangada"), ("Wooden_armor", "Armadura de madeira") })
            greenHell.localization.texts[key] = text;

        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var atlas = new Texture2D(256, 256, TextureFormat.ARGB32, false);
        var atlasPixels = new Color32[256 * 256];
        int slot = 0;
        foreach (var it in Items)
        {
            ItemInfo info = it.type == ItemType.Weapon
                ? new WeaponInfo { m_PlayerDamage = 30f, m_DamageType = DamageType.Cut } : new ItemInfo();
            info.m_ID = it.id;
            info.m_Type = it.type;
            info.m_Mass = it.mass;
            info.m_CanBeAddedToInventory = it.inventory;
            info.m_IconName = it.icon;
            items.AddInfo(info);
            if (it.icon != "")
            {
                // a 64x64 square of the item's colour (grey where it has none) in the atlas
                var rect = new Rect(slot % 4 * 64, slot / 4 * 64, 64, 64);
                for (int y = 8; y < 56; y++)
                    for (int x = 8; x < 56; x++)
                        atlasPixels[((int)rect.y + y) * 256 + (int)rect.x + x] = it.color ?? new Color(0.3f, 0.6f, 0.3f);
                items.m_ItemIconsSprites[it.icon] = new Sprite { name = it.icon, texture = atlas, textureRect = rect };
                slot++;
            }
            if (!it.prefab) continue;
            GameObject prefab = Shape(it.id.ToString(), prefabs, it.color, new Vector3(0.3f, 0.3f, 0.3f));
            prefab.AddComponent(it.type == ItemType.Weapon ? typeof(Weapon) : typeof(Item));
            prefab.GetComponent<Item>().m_Info = info;
            greenHell.AddPrefab(it.id.ToString(), prefab);
        }

        atlas.SetPixels32(atlasPixels);

        foreach (var c in Creatures)
        {
            GameObject prefab = Shape(c.id.ToString(), prefabs, c.color, c.size);
            AI ai = (AI)prefab.AddComponent(c.id == AI.AIID.Hunter ? typeof(HumanAI) : typeof(AI));
            ai.m_ID = c.id;
            ai.m_Params = new AIParams { m_Health = c.health, m_Damage = c.damage, m_BigAnimal = c.big };
            prefab.AddComponent<EnemyModule>();
            prefab.AddComponent<DamageModule>();
            prefab.AddComponent<SightModule>();
            prefab.AddComponent<GoalsModule>();
            if (ai is HumanAI human)
            {
                human.m_CurrentWeapon = Object.Instantiate(greenHell.GetPrefab("Machete"), prefab.transform).GetComponent<Item>();
                human.m_CurrentWeapon.transform.localPosition = new Vector3(0.3f, 1f, 0.3f);
            }
            greenHell.AddPrefab(c.id.ToString(), prefab);
        }

        var player = new GameObject("Player");
        player.AddComponent<PlayerConditionModule>();
        player.AddComponent<PlayerInjuryModule>();
        player.AddComponent<PlayerDiseasesModule>();
        player.AddComponent<PlayerSanityModule>();
        player.AddComponent<InventoryBackpack>();
        player.AddComponent<PlayerArmorModule>();
        player.AddComponent<Player>();
        var eyes = new GameObject("MainCamera") { tag = "MainCamera" };
        eyes.AddComponent<Camera>();
        eyes.transform.SetParent(player.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        level.m_LevelStarted = true;
        GameLog.Line("level started: player at (0, 0, 0) facing +z, HP 70/100, backpack limit 50 kg");
    }

    // An object with a box-shaped renderer of the given colour (no renderer when colour is null).
    static GameObject Shape(string name, GameObject parent, Color? color, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        if (color == null) return go;
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        MeshRenderer renderer = body.AddComponent<MeshRenderer>();
        renderer.material = new Material { color = color.Value };
        renderer.localBounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size);
        return go;
    }
}
