// Stand-in for the game's player and level classes (global namespace): GreenHellGame (prefabs by
// lower-case id, localization), Localization, MainLevel, Being, Player and its condition, injury,
// disease and sanity modules, DamageInfo, HUDMessages and Cheats. Each change it makes to the
// world is one console line.
using System;
using System.Collections.Generic;
using AIs;
using UnityEngine;

internal static class GameLog
{
    internal static void Line(string text) => Console.WriteLine("[Game] " + text);
}

public class GreenHellGame : MonoBehaviour
{
    public static GreenHellGame Instance;
    private Dictionary<string, string> m_PrefabsPathMap = new Dictionary<string, string>();
    private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    internal readonly Localization localization = new Localization();

    void Awake() { Instance = this; }

    internal void AddPrefab(string id, GameObject prefab)
    {
        string path = "Prefabs/" + id;
        m_PrefabsPathMap[id.ToLower()] = path;
        prefabs[path] = prefab;
    }

    public GameObject GetPrefab(string name) =>
        m_PrefabsPathMap.TryGetValue(name.ToLower(), out string path) ? prefabs[path] : null;

    public Localization GetLocalization() => localization;
}

public class Localization
{
    internal readonly Dictionary<string, string> texts = new Dictionary<string, string>();
    public bool Contains(string key) => texts.ContainsKey(key);
    public string Get(string key, bool fallback) => texts.TryGetValue(key, out string text) ? text : "MISSING TEXT: " + key;
}

public class MainLevel : MonoBehaviour
{
    public static MainLevel Instance;
    public bool m_LevelStarted;
    void Awake() { Instance = this; }
    public bool IsPause() => false;
    public static float GetTerrainY(Vector3 pos) => 0f; // flat ground at y = 0
}

public class Being : MonoBehaviour
{
    public virtual bool IsDead() => false;
}

public class Player : Being
{
    static Player s_Instance;
    void Awake() { s_Instance = this; }
    public static Player Get() => s_Instance;
    public override bool IsDead() => PlayerConditionModule.Get().m_HP <= 0f;

    public void AddItemToInventory(string item_name)
    {
        var id = (Enums.ItemID)Enum.Parse(typeof(Enums.ItemID), item_name);
        InventoryBackpack.Get().InsertItem(ItemsManager.Get().CreateItem(id, false, transform.position, Quaternion.identity, false));
    }

    // Full heal: every condition value at its maximum, no wounds, no diseases, sanity reset.
    public void ScenarioHeal()
    {
        PlayerConditionModule.Get().Refill();
        PlayerInjuryModule.Get().m_Injuries.Clear();
        PlayerDiseasesModule.Get().m_Diseases.Clear();
        PlayerSanityModule.Get().m_Sanity = 100f;
        GameLog.Line("full heal: condition at maximum, no wounds, no diseases, sanity 100");
    }
}

public class PlayerConditionModule : MonoBehaviour
{
    static PlayerConditionModule s_Instance;
    public float m_HP = 70f, m_MaxHP = 100f;
    public float m_Hydration = 40f, m_MaxHydration = 100f;
    public float m_Energy = 50f, m_MaxEnergy = 100f;
    public float m_NutritionFat = 30f, m_NutritionCarbo = 30f, m_NutritionProteins = 30f;
    private float m_MaxNutritionFat = 100f, m_MaxNutritionCarbo = 100f, m_MaxNutritionProteins = 100f;
    public float m_Stamina = 20f;
    private float m_MaxStamina = 100f;

    void Awake() { s_Instance = this; }
    public static PlayerConditionModule Get() => s_Instance;
    public float GetMaxStamina() => m_MaxStamina;
    public void IncreaseHP(float value) => ChangeHP(value, "");

    internal void ChangeHP(float value, string cause)
    {
        if (m_HP <= 0f) return;
        float before = m_HP;
        m_HP = Mathf.Clamp(m_HP + value, 0f, m_MaxHP);
        GameLog.Line($"player HP {before:0.#} -> {m_HP:0.#}{cause}");
        if (m_HP <= 0f) GameLog.Line("the player died");
    }

    internal void Refill()
    {
        m_HP = m_MaxHP;
        m_Hydration = m_MaxHydration;
        m_Energy = m_MaxEnergy;
        m_NutritionFat = m_MaxNutritionFat;
        m_NutritionCarbo = m_MaxNutritionCarbo;
        m_NutritionProteins = m_MaxNutritionProteins;
        m_Stamina = m_MaxStamina;
    }
}

public class PlayerInjuryModule : MonoBehaviour
{
    static PlayerInjuryModule s_Instance;
    public readonly List<string> m_Injuries = new List<string> { "cut on the left arm" };
    void Awake() { s_Instance = this; }
    public static PlayerInjuryModule Get() => s_Instance;

    public void ResetInjuries()
    {
        GameLog.Line("wounds healed: " + string.Join(", ", m_Injuries));
        m_Injuries.Clear();
    }
}

public class PlayerDiseasesModule : MonoBehaviour
{
    static PlayerDiseasesModule s_Instance;
    public readonly List<string> m_Diseases = new List<string> { "malaria" };
    void Awake() { s_Instance = this; }
    public static PlayerDiseasesModule Get() => s_Instance;

    public void HealAllDiseases()
    {
        GameLog.Line("diseases cured: " + string.Join(", ", m_Diseases));
        m_Diseases.Clear();
    }
}

public class PlayerSanityModule : MonoBehaviour
{
    static PlayerSanityModule s_Instance;
    public float m_Sanity = 40f;
    void Awake() { s_Instance = this; }
    public static PlayerSanityModule Get() => s_Instance;

    public void ResetSanity()
    {
        GameLog.Line($"sanity {m_Sanity:0.#} -> 100");
        m_Sanity = 100f;
    }
}

public class DamageInfo
{
    public GameObject m_Damager;
    public float m_Damage;
    public Enums.DamageType m_DamageType;
    public Vector3 m_Position, m_HitDir;
    public AI.AIID m_AIType;
}

public class HUDMessages : MonoBehaviour
{
    static HUDMessages s_Instance;
    void Awake() { s_Instance = this; }
    public static HUDMessages Get() => s_Instance;
    public void AddMessage(string text, Color color) => GameLog.Line("HUD: " + text);
}

public static class Cheats
{
    public static bool m_InstantBuild;
}
