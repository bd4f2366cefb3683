/*
 * Builds the JSON the web panel reads: every AI ID with its localized name and whether a prefab
 * exists for it, then every item that passes the giving filter. Availability is checked against
 * the game's private prefab path map using lower-cased IDs, and the map is read again through
 * Traverse on each call. Failed name lookups give empty strings instead of exceptions, so one bad
 * entry doesn't stop the listing.
 */
using System.Collections.Generic;
using System.Text;
using AIs;
using HarmonyLib;
using UnityEngine;

namespace GreenHellTikTokMod
{
    // =====================================================================
    // Catalog
    // The lists that feed the web panel: every spawnable AI and every item
    // the game could sensibly hand out, with the names the game itself uses.
    // =====================================================================
    static class GameCatalog
    {
        // item types that are never given
        static readonly HashSet<Enums.ItemType> SkipTypes = new HashSet<Enums.ItemType>
        {
            Enums.ItemType.Invalid, Enums.ItemType.CampfirePart, Enums.ItemType.QuestItem,
            Enums.ItemType.EvidenceDocument, Enums.ItemType.Photo, Enums.ItemType.OnetimeItem,
            Enums.ItemType.Animalskin, Enums.ItemType.Junk
        };

        /// <summary>
        /// A null field value gives an empty map, which makes every prefab check fail.
        /// </summary>
        public static Dictionary<string, string> PrefabMap()
        {
            return Traverse.Create(GreenHellGame.Instance).Field("m_PrefabsPathMap")
                .GetValue<Dictionary<string, string>>() ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Map keys are compared in lower case, so the ID is lowered first, and a null id throws.
        /// </summary>
        public static bool HasPrefab(string id)
        {
            return PrefabMap().ContainsKey(id.ToLower());
        }

        /// <summary>
        /// Returns an empty string when there is no localization, the key is absent, or the lookup
        /// throws.
        /// </summary>
        public static string Localized(string key)
        {
            try
            {
                Localization lang = GreenHellGame.Instance.GetLocalization();
                return lang != null && lang.Contains(key) ? lang.Get(key, true) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// A lazy iterator that applies filters in this order: excluded type, ID prefix, then
        /// prefab existence.
        /// </summary>
        public static IEnumerable<ItemInfo> GivableItems()
        {
            if (ItemsManager.Get() == null) yield break;
            Dictionary<string, string> prefabs = PrefabMap();
            foreach (ItemInfo info in ItemsManager.Get().GetAllInfos().Values)
            {
                if (info == null || SkipTypes.Contains(info.m_Type)) continue;
                // quest, photo and debug items are never given
                string id = info.m_ID.ToString();
                // The prefix test also catches items whose type is not in SkipTypes.
                if (id.StartsWith("QuestItem") || id.StartsWith("Photo") || id.StartsWith("Debug")) continue;
                if (!prefabs.ContainsKey(id.ToLower())) continue;
                yield return info;
            }
        }

        /// <summary>
        /// The JSON is built by hand, with Json.Str escaping every string and a first flag placing
        /// the commas between objects.
        /// </summary>
        public static string ToJson(bool inGame)
        {
            Dictionary<string, string> prefabs = PrefabMap();
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"inGame\":").Append(inGame ? "true" : "false");
            sb.Append(",\"ai\":[");
            bool first = true;
            foreach (AI.AIID ai in System.Enum.GetValues(typeof(AI.AIID)))
            {
                // These two AI IDs are never listed.
                if (ai == AI.AIID.AI_NUM || ai == AI.AIID.Fish9) continue;
                string id = ai.ToString();
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":").Append(Json.Str(id))
                    .Append(",\"name\":").Append(Json.Str(Localized(id)))
                    .Append(",\"available\":").Append(prefabs.ContainsKey(id.ToLower()) ? "true" : "false").Append('}');
            }
            sb.Append("],\"items\":[");
            first = true;
            // With no icon map, every item reports icon as false.
            Dictionary<string, Sprite> icons = ItemsManager.Get()?.m_ItemIconsSprites;
            foreach (ItemInfo info in GivableItems())
            {
                string name = "";
                try { name = info.GetNameToDisplayLocalized(); } catch { }
                // The game's placeholder for a missing name is sent as an empty name.
                if (name.Contains("MISSING TEXT")) name = "";
                bool hasIcon = icons != null && !string.IsNullOrEmpty(info.m_IconName) && icons.ContainsKey(info.m_IconName);
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":").Append(Json.Str(info.m_ID.ToString()))
                    .Append(",\"name\":").Append(Json.Str(name))
                    .Append(",\"type\":").Append(Json.Str(info.m_Type.ToString()))
                    .Append(",\"inventory\":").Append(info.m_CanBeAddedToInventory ? "true" : "false")
                    .Append(",\"armor\":").Append(info.IsArmor() ? "true" : "false")
                    .Append(",\"icon\":").Append(hasIcon ? "true" : "false").Append('}');
            }
            return sb.Append("]}").ToString();
        }
    }
}
