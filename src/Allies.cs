/*
 * Keeps the squad in static collections keyed by AI reference, which the Harmony prefixes read on
 * every game call, so an AI counts as friendly only after Register and until Tick or Clear drops
 * it. The enemy prefix writes targets and nextPick, and Tick reads targets to leave busy allies
 * alone when it regroups. The damage prefix writes revenge, and the enemy, damage and sight
 * prefixes then read it so the struck AI can answer back. Tick must run regularly to prune dead
 * entries, and Clear empties every collection at once.
 */
using System.Collections.Generic;
using AIs;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace GreenHellTikTokMod
{
    // Friendly AI squad
    //
    // A registered AI never fights the player, protects the player, and punishes
    // nearby threats (with buffed damage).
    //
    // - EnemyModule.UpdateEnemy: an ally's enemy is forced to the best threat around the
    //   player (anything attacking the player, anything hunting an ally, or dangerous
    //   wildlife and humans within a protect radius), re-picked every 0.5s. An AI that was
    //   hit by an ally hunts that ally back while it stays within the revenge radius.
    // - DamageModule.GivePlayerDamage: if the AI's enemy is another AI within reach, deal
    //   damage to it directly (scaled by the configured percentage for allies) instead of
    //   attacking the player. An ally never hurts the player.
    // - GoalHumanAttack / GoalHumanJumpAttack: humans require "enemy in sight" for melee,
    //   so their enemy is added to their sight list.
    // - DamageModule.OnAnimEvent: side hits are swallowed for allies.
    // - AI.TakeDamage: hits by the player (or items the player threw) don't hurt allies.
    // - Tick: an idle ally that strayed too far is moved back next to the player.
    static class Allies
    {
        /// <summary>
        /// Membership here is the one test for friendliness, and Tick trims damageMul keys to match
        /// this set.
        /// </summary>
        static readonly HashSet<AI> allies = new HashSet<AI>();
        /// <summary>
        /// Stores a factor rather than a percent, so 150 is kept as 1.5.
        /// </summary>
        static readonly Dictionary<AI, float> damageMul = new Dictionary<AI, float>();
        /// <summary>
        /// Holds the last threat picked for each ally, which may be null when nothing qualified.
        /// </summary>
        static readonly Dictionary<AI, AI> targets = new Dictionary<AI, AI>();
        /// <summary>
        /// Holds the Time.time after which an ally may pick a new threat.
        /// </summary>
        static readonly Dictionary<AI, float> nextPick = new Dictionary<AI, float>();
        /// <summary>
        /// Maps an AI struck by an ally to that ally, and Tick drops the entry when either side is
        /// no longer alive.
        /// </summary>
        static readonly Dictionary<AI, AI> revenge = new Dictionary<AI, AI>();
        /// <summary>
        /// Reads the private m_AI field, so a patched module or goal can be traced back to the AI
        /// that owns it.
        /// </summary>
        static readonly AccessTools.FieldRef<AIModule, AI> ModuleAI = AccessTools.FieldRefAccess<AIModule, AI>("m_AI");
        static readonly AccessTools.FieldRef<AIGoal, AI> GoalAI = AccessTools.FieldRefAccess<AIGoal, AI>("m_AI");
        const float ProtectRadius = 28f;
        const float RevengeRadius = 35f;
        const float RegroupDistance = 32f;
        const float DefaultDamagePercent = 150f;

        public static int Count { get { return allies.Count; } }

        /// <summary>
        /// Registering the same AI again keeps one set entry and only overwrites its multiplier;
        /// for example 0 or -3 becomes 150 (1.5), 8000 clamps to 50, and 5 clamps to 0.1.
        /// </summary>
        public static void Register(AI ai, float damagePercent = DefaultDamagePercent)
        {
            if (ai == null) return;
            allies.Add(ai);
            if (damagePercent <= 0f) damagePercent = DefaultDamagePercent;
            damageMul[ai] = Mathf.Clamp(damagePercent, 10f, 5000f) / 100f;
        }

        public static bool IsAlly(AI ai)
        {
            return ai != null && allies.Contains(ai);
        }

        /// <summary>
        /// Inactive, destroyed and dead AIs all fail this test, so every collection treats them
        /// alike.
        /// </summary>
        static bool Alive(AI ai)
        {
            return ai != null && ai.gameObject != null && ai.gameObject.activeInHierarchy && !ai.IsDead();
        }

        /// <summary>
        /// These kinds count as threats near the player even when they are attacking no one.
        /// </summary>
        static bool Dangerous(AI ai)
        {
            return ai.IsHuman() || ai.IsPredator() || ai.IsCaiman()
                || AI.IsSnake(ai.m_ID) || AI.IsSpider(ai.m_ID) || AI.IsScorpion(ai.m_ID);
        }

        /// <summary>
        /// Returns the lowest-scoring candidate, or null if none qualifies, with score = distance
        /// minus 1000 if it attacks the player and minus 500 if it hunts an ally. For example, a
        /// jaguar 20 units away attacking the player scores -980 and beats a snake 5 units away
        /// that scores 5.
        /// </summary>
        static AI PickThreat(AI ally)
        {
            Player player = Player.Get();
            if (player == null || AIManager.Get() == null) return null;
            Vector3 center = player.transform.position;
            AI best = null;
            float bestDist = float.MaxValue;
            foreach (AI ai in AIManager.Get().m_ActiveAIs)
            {
                // Skips the asking ally, every other ally, kids, and AIs that belong to a farm.
                if (!Alive(ai) || ai == ally || IsAlly(ai) || ai.IsKid() || ai.GetFarm() != null) continue;
                Being enemy = ai.m_EnemyModule != null ? ai.m_EnemyModule.m_Enemy : null;
                bool attackingPlayer = enemy != null && enemy == player;
                AI prey;
                // Hunting an ally is read from the revenge map, not from the AI's enemy module.
                bool attackingAlly = revenge.TryGetValue(ai, out prey) && IsAlly(prey);
                if (!attackingPlayer && !attackingAlly && !Dangerous(ai)) continue;
                float dist = Vector3.Distance(ai.transform.position, center);
                // threats attacking the player always count; others only near the player
                if (dist > ProtectRadius && !attackingPlayer) continue;
                // An AI attacking the player 400 units away scores -600, so it still outranks an
                // ally-hunter 5 units away at -495.
                float score = dist - (attackingPlayer ? 1000f : 0f) - (attackingAlly ? 500f : 0f);
                if (score < bestDist) { best = ai; bestDist = score; }
            }
            return best;
        }

        public static void Tick()
        {
            // Allies are pruned first so the damageMul sweep below sees the final set.
            allies.RemoveWhere(delegate(AI a) { return !Alive(a); });
            List<AI> dropped = null;
            // Keys are gathered into a list because removing them while enumerating a Dictionary
            // would throw.
            foreach (AI ai in damageMul.Keys)
            {
                if (!allies.Contains(ai))
                {
                    if (dropped == null) dropped = new List<AI>();
                    dropped.Add(ai);
                }
            }
            if (dropped != null) foreach (AI ai in dropped) damageMul.Remove(ai);

            List<AI> expired = null;
            // Uses the same collect-then-remove approach, because revenge cannot change during its
            // own enumeration.
            foreach (KeyValuePair<AI, AI> r in revenge)
            {
                if (!Alive(r.Key) || !Alive(r.Value))
                {
                    if (expired == null) expired = new List<AI>();
                    expired.Add(r.Key);
                }
            }
            if (expired != null) foreach (AI ai in expired) revenge.Remove(ai);

            // regroup: keep the squad close to the player
            Player player = Player.Get();
            if (player == null) return;
            foreach (AI ai in allies)
            {
                AI target;
                // An ally with a live target is never pulled back, however far the chase takes it.
                if (targets.TryGetValue(ai, out target) && Alive(target)) continue; // busy
                if (Vector3.Distance(ai.transform.position, player.transform.position) <= RegroupDistance) continue;
                // The vertical part is zeroed so a tilted player doesn't lift or sink the spot;
                // the result lies about 4 units behind and 2 to the right.
                Vector3 back = -player.transform.forward;
                back.y = 0f;
                Vector3 pos = player.transform.position + back.normalized * 4f + player.transform.right * 2f;
                pos.y = MainLevel.GetTerrainY(pos);
                NavMeshHit hit;
                // Snaps the spot to the navmesh within 4 units, and keeps the terrain point if no
                // navmesh is found.
                if (NavMesh.SamplePosition(pos, out hit, 4f, AIManager.s_WalkableAreaMask)) pos = hit.position;
                // Moves the ally by setting its transform directly rather than walking it there.
                ai.transform.position = pos;
            }
        }

        public static void Clear()
        {
            allies.Clear();
            damageMul.Clear();
            targets.Clear();
            nextPick.Clear();
            revenge.Clear();
        }

        // an ally always targets the picked threat
        [HarmonyPatch(typeof(EnemyModule), "UpdateEnemy")]
        static class EnemyPatch
        {
            /// <summary>
            /// Returning false skips the game's own UpdateEnemy, so an ally's enemy is only ever
            /// what this prefix sets.
            /// </summary>
            static bool Prefix(EnemyModule __instance)
            {
                AI ai = ModuleAI.Invoke(__instance);
                if (ai == null) return true;
                if (IsAlly(ai))
                {
                    AI target;
                    targets.TryGetValue(ai, out target);
                    float next;
                    // A missing nextPick entry counts as 0, so the first call for a new ally picks
                    // at once; after that a dead or null target forces an early re-pick.
                    if (!Alive(target) || Time.time >= (nextPick.TryGetValue(ai, out next) ? next : 0f))
                    {
                        target = PickThreat(ai);
                        targets[ai] = target;
                        nextPick[ai] = Time.time + 0.5f;
                    }
                    // Clears the priority enemy so the module holds only the picked target.
                    __instance.m_PriorityEnemy = null;
                    __instance.SetEnemy(target);
                    return false;
                }
                // an AI that was hit by an ally hunts that ally while it stays near
                AI revengeTarget;
                // Once the ally is dead or more than RevengeRadius away, the entry is removed and
                // the game's normal logic resumes.
                if (revenge.TryGetValue(ai, out revengeTarget))
                {
                    if (Alive(revengeTarget) && Vector3.Distance(ai.transform.position, revengeTarget.transform.position) <= RevengeRadius)
                    {
                        __instance.SetEnemy(revengeTarget);
                        return false;
                    }
                    revenge.Remove(ai);
                }
                return true;
            }
        }

        // attacks against another AI deal damage to it directly instead of to the player
        [HarmonyPatch(typeof(DamageModule), "GivePlayerDamage")]
        static class DamagePatch
        {
            /// <summary>
            /// Setting __result and returning false replaces the game's attack on the player with
            /// the outcome decided here.
            /// </summary>
            static bool Prefix(DamageModule __instance, Vector3 world_hit_dir, ref bool __result)
            {
                AI ai = ModuleAI.Invoke(__instance);
                if (ai == null || ai.m_EnemyModule == null) return true;
                bool isAlly = IsAlly(ai);
                AI enemy = ai.m_EnemyModule.m_Enemy as AI;
                // An enemy that isn't an AI is the player or nothing.
                if (enemy == null)
                {
                    if (isAlly)
                    {
                        __result = false; // never hurt the player
                        return false;
                    }
                    return true;
                }
                // Non-allies with no revenge entry keep the game's normal player attack.
                if (!isAlly && !revenge.ContainsKey(ai)) return true;
                __result = false;
                // With an attack range of 2, reach is 2*2+0.5 = 4.5 for a big animal and 2*1.6+0.5
                // = 3.7 otherwise.
                float reach = ai.m_Params.m_AttackRange * (ai.m_Params.m_BigAnimal ? 2f : 1.6f) + 0.5f;
                if (Alive(enemy) && Vector3.Distance(ai.transform.position, enemy.transform.position) <= reach)
                {
                    // A human holding a weapon uses the weapon's player damage and damage type
                    // instead of its base values.
                    float dmg = ai.m_Params.m_Damage;
                    Enums.DamageType dmgType = ai.m_Params.m_DamageType;
                    if (ai.IsHuman())
                    {
                        Weapon held = ((HumanAI)ai).m_CurrentWeapon as Weapon;
                        if (held != null) { dmg = ((WeaponInfo)held.m_Info).m_PlayerDamage; dmgType = held.GetDamageType(); }
                    }
                    if (isAlly)
                    {
                        float percent;
                        // Base damage 20 with the default multiplier becomes 30, and the Max below
                        // raises anything smaller than 5 to 5.
                        dmg *= (damageMul.TryGetValue(ai, out percent) ? percent : (DefaultDamagePercent / 100f));
                    }
                    enemy.TakeDamage(new DamageInfo {
                        m_Damager = ai.gameObject, m_Damage = Mathf.Max(dmg, 5f), m_DamageType = dmgType,
                        m_Position = enemy.transform.position + Vector3.up, m_HitDir = world_hit_dir, m_AIType = ai.m_ID });
                    // Revenge is only recorded when an ally strikes a non-ally, so allies never
                    // start feuds with each other.
                    if (isAlly && !IsAlly(enemy)) revenge[enemy] = ai; // it will get its own back
                    __result = true;
                }
                // The active goal is flagged whether or not the hit landed, and even when the
                // enemy was out of reach.
                if (ai.m_GoalsModule != null && ai.m_GoalsModule.m_ActiveGoal != null) ai.m_GoalsModule.m_ActiveGoal.m_WasDamage = true;
                return false; // the player is not attacked
            }
        }

        // a human is only allowed to swing when the enemy is "in sight"
        [HarmonyPatch]
        static class HumanSightPatch
        {
            /// <summary>
            /// Yields both ShouldPerform methods so one prefix covers both attack goals.
            /// </summary>
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(GoalHumanAttack), "ShouldPerform");
                yield return AccessTools.Method(typeof(GoalHumanJumpAttack), "ShouldPerform");
            }
            /// <summary>
            /// Runs before ShouldPerform evaluates, and only for allies and AIs with a revenge
            /// entry, so other humans keep their real sight.
            /// </summary>
            static void Prefix(AIGoal __instance)
            {
                AI ai = GoalAI.Invoke(__instance);
                if (ai == null || ai.m_SightModule == null || ai.m_EnemyModule == null) return;
                if (!IsAlly(ai) && !revenge.ContainsKey(ai)) return;
                AI enemy = ai.m_EnemyModule.m_Enemy as AI;
                // The Contains check stops the same enemy from being added on every evaluation.
                if (enemy != null && Alive(enemy) && !ai.m_SightModule.m_InSightBeings.Contains(enemy))
                    ai.m_SightModule.m_InSightBeings.Add(enemy);
            }
        }

        // side (left/right) hit pokes also hurt living beings - skip them for allies
        [HarmonyPatch(typeof(DamageModule), "OnAnimEvent")]
        static class SideHitPatch
        {
            /// <summary>
            /// Returning false skips the game's handling of side-hit events for allies; other
            /// events, and modules with no AI, run normally.
            /// </summary>
            static bool Prefix(DamageModule __instance, Enums.AnimEventID id)
            {
                if (id == Enums.AnimEventID.SideLeftAttack || id == Enums.AnimEventID.SideRightAttack ||
                    id == Enums.AnimEventID.SideHit)
                    return !IsAlly(ModuleAI.Invoke(__instance));
                return true;
            }
        }

        // the player's hits, and items the player threw, don't hurt allies
        [HarmonyPatch(typeof(AI), "TakeDamage")]
        static class FriendlyFirePatch
        {
            /// <summary>
            /// Only damage traced to the player, directly or through an item the player threw, is
            /// cancelled; enemies and other allies still hurt an ally.
            /// </summary>
            static bool Prefix(AI __instance, DamageInfo info, ref bool __result)
            {
                if (!IsAlly(__instance) || info == null || info.m_Damager == null || Player.Get() == null) return true;
                GameObject damager = info.m_Damager;
                bool fromPlayer = damager == Player.Get().gameObject;
                Item item = damager.GetComponent<Item>();
                if (!fromPlayer && item != null && item.m_Thrower != null)
                    fromPlayer = item.m_Thrower.gameObject == Player.Get().gameObject;
                if (!fromPlayer) return true;
                __result = false;
                return false;
            }
        }
    }
}
