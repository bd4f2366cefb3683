/*
 * Runs a localhost HTTP control server for the game and carries out its commands on Unity's main
 * thread. Handler threads check each JSON command and put it on a concurrent queue. Update takes
 * one action at a time, expands it into paced steps, and runs one step per configured interval.
 * Spawns over the alive cap go to a waiting queue that is refilled as slots open. Settings posts
 * are stored in a volatile reference and applied on the next frame. RunOnMain lets a request
 * thread block until the main thread returns a result, and volatile mirrors let the status
 * endpoint read state without touching game objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using AIs;
using UnityEngine;

namespace GreenHellTikTokMod
{
    /// <summary>
    /// Plugin component. Its GUID is also used as the Harmony instance ID in Awake.
    /// </summary>
    [BepInPlugin("lanlatro.greenhell.tiktok", "Green Hell TikTok Controller", "2.7.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. It is internal and static so other types in this assembly can log through
        /// the plugin's source.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// POST /action is answered with 429 once this many actions are waiting in incoming.
        /// </summary>
        private const int MaxQueuedActions = 200;

        /// <summary>
        /// Read only in StartHttpServer, so a new port takes effect only after the plugin starts
        /// again.
        /// </summary>
        private ConfigEntry<int> cfgPort;
        /// <summary>
        /// Cap on tracked spawns. SpawnOne and SpawnWaiting both check spawned.Count against it.
        /// </summary>
        private ConfigEntry<int> cfgMaxAlive;
        /// <summary>
        /// Execute clamps spawn, item and armor counts to 1..this value; heal and damage pass the
        /// raw amount.
        /// </summary>
        private ConfigEntry<int> cfgMaxPerAction;
        private ConfigEntry<float> cfgSpawnMin;
        private ConfigEntry<float> cfgSpawnMax;
        /// <summary>
        /// Seconds of unscaled time between steps, and separately between waiting-queue spawns.
        /// </summary>
        private ConfigEntry<float> cfgStepInterval;
        private ConfigEntry<bool> cfgHud;
        /// <summary>
        /// Converted to seconds in UpdateSpawned; 0 turns expiry off.
        /// </summary>
        private ConfigEntry<float> cfgDespawnMinutes;
        /// <summary>
        /// Pushed into the backpack by ApplyMaxWeight, which also derives the critical and overload
        /// limits from it.
        /// </summary>
        private ConfigEntry<float> cfgMaxWeight;
        private ConfigEntry<bool> cfgDropWhenHeavy;
        private ConfigEntry<bool> cfgInfiniteStamina;
        private ConfigEntry<bool> cfgInstantBuild;
        private ConfigEntry<bool> cfgNames;
        private const int HardMaxPerAction = 100000;
        /// <summary>
        /// Beyond this many held spawns, SpawnOne drops the request with a warning.
        /// </summary>
        private const int MaxWaiting = 20000;
        /// <summary>
        /// Touched only on the main thread; waitingCount mirrors its size for the status endpoint.
        /// </summary>
        private readonly Queue<WaitingSpawn> waiting = new Queue<WaitingSpawn>();
        private float nextWaitingTime;
        private volatile int waitingCount;
        // Conta quantas vezes o jogador morreu nesta sessão
        private volatile int deathCount;
        /// <summary>
        /// Readiness from the previous frame, used to detect the ready-to-not-ready edge that
        /// counts a death.
        /// </summary>
        private bool wasReady;

        /// <summary>
        /// Filled by HTTP handler threads and drained on the main thread, one action at a time,
        /// only when steps is empty.
        /// </summary>
        private readonly ConcurrentQueue<GameAction> incoming = new ConcurrentQueue<GameAction>();
        /// <summary>
        /// Main-thread only. One action can expand into many closures here, e.g. one per spawned
        /// creature.
        /// </summary>
        private readonly Queue<Action> steps = new Queue<Action>();
        /// <summary>
        /// Every creature this plugin spawned that is still tracked; it drives the alive cap,
        /// expiry and the clear command.
        /// </summary>
        private readonly List<SpawnedAI> spawned = new List<SpawnedAI>();

        // Ações que precisam rodar na thread principal do jogo chegam aqui
        private readonly ConcurrentQueue<Action> mainJobs = new ConcurrentQueue<Action>();

        private HttpListener listener;
        private Thread listenerThread;
        /// <summary>
        /// Volatile so ListenLoop sees the stop request from OnDestroy.
        /// </summary>
        private volatile bool running;

        /// <summary>
        /// Unscaled time before which Update runs no step.
        /// </summary>
        private float nextStepTime;

        // Aliados perseguem o jogador (processo próprio, independe do spawn)
        private float nextAllyTick;

        // Estado do jogo publicado pela thread principal (leitura barata na thread do servidor)
        private volatile bool gameReady;
        /// <summary>
        /// Published by UpdateSpawned each frame for the status endpoint.
        /// </summary>
        private volatile int aliveCount;
        /// <summary>
        /// Written by a request thread and consumed once by ApplyPendingSettings; a newer post
        /// replaces an unread older one.
        /// </summary>
        private volatile GameSettings pendingSettings;

        /// <summary>
        /// Binds every config entry before StartHttpServer reads the port, then applies the Harmony
        /// patches.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            cfgPort = Config.Bind("Servidor", "Porta", 32101,
                "Porta HTTP local que o painel usa pra mandar comandos.");
            cfgMaxAlive = Config.Bind("Spawn", "MaxBichosVivos", 40,
                "Limite de bichos spawnados pelo TikTok vivos ao mesmo tempo.");
            cfgMaxPerAction = Config.Bind("Spawn", "MaxPorAcao", 20,
                "Quantidade máxima de bichos/itens numa única ação.");
            cfgSpawnMin = Config.Bind("Spawn", "DistanciaMin", 6f,
                "Distância mínima do jogador pra spawnar (metros).");
            cfgSpawnMax = Config.Bind("Spawn", "DistanciaMax", 14f,
                "Distância máxima do jogador pra spawnar (metros).");
            cfgStepInterval = Config.Bind("Spawn", "IntervaloSegundos", 0.25f,
                "Intervalo entre cada bicho/item criado (evita travadas).");
            cfgHud = Config.Bind("Tela", "MostrarMensagens", true,
                "Mostra no canto da tela quem mandou o quê.");
            cfgMaxWeight = Config.Bind("Inventario", "PesoMaximo", 50f,
                "Peso máximo do inventário em kg (o jogo usa 50).");
            cfgDropWhenHeavy = Config.Bind("Inventario", "ExcessoCaiNoChao", true,
                "Item do TikTok que passaria do peso máximo cai no chão em vez de ir pro inventário.");
            cfgInfiniteStamina = Config.Bind("Cheats", "FolegoInfinito", false,
                "Stamina sempre cheia.");
            cfgInstantBuild = Config.Bind("Cheats", "ConstrucaoInstantanea", false,
                "Construções ficam prontas na hora (cheat do próprio jogo).");
            cfgNames = Config.Bind("Tela", "NomeEmCimaDoBicho", true,
                "Mostra o @ de quem mandou em cima do bicho.");
            cfgDespawnMinutes = Config.Bind("Spawn", "DesespawnarMinutos", 5f,
                "Bicho do TikTok ainda vivo depois desse tempo some (0 = nunca).");

            // PatchAll with an assembly applies every Harmony patch class found in the assembly
            // that contains Allies.
            var patches = new Harmony("lanlatro.greenhell.tiktok");
            patches.PatchAll(typeof(Allies).Assembly);
            Log.LogInfo("Green Hell TikTok Controller 2.7 carregado (aliados + rinha + nome no bicho)");
            // Started last because it needs cfgPort to be bound already.
            StartHttpServer();
        }

        private void Update()
        {
            // Main jobs are drained before any readiness check, so catalog and export requests are
            // answered even on the menu or while paused, and RunOnMain does not time out there.
            while (mainJobs.TryDequeue(out var job))
                job();

            // Applied before anything else this frame reads the config values.
            ApplyPendingSettings();

            // Detecta morte direto do player (dispara em qualquer fonte: TikTok, fogo,
            // bichos, afogamento, atropelamento).
            var readyNow = IsGameReady();
            // Counts a death only on the edge and only if the player reports dead. Leaving to the
            // menu, where the player is missing or alive, is not counted.
            if (wasReady && !readyNow)
            {
                // wasReady era true, agora não é: o mundo sumiu → jogador morreu
                try
                {
                    if (Player.Get() != null && Player.Get().IsDead())
                    {
                        deathCount++;
                        Log.LogInfo($"[MORTE] Jogador morreu ({deathCount} nesta sessão)");
                    }
                }
                catch { }
            }
            // Stored every frame so the next edge is measured against this frame.
            wasReady = readyNow;

            gameReady = readyNow;
            // Runs even when paused or not ready, so aliveCount stays current for the status
            // endpoint.
            UpdateSpawned();

            // When the game is not ready, short-circuiting keeps MainLevel.Instance from being
            // touched.
            if (!gameReady || MainLevel.Instance.IsPause())
                return;

            // Aliados: persegue, defende, ataca inimigos — independe de spawn
            if (Time.unscaledTime >= nextAllyTick)
            {
                // Ally logic runs every half second of unscaled time, independent of frame rate
                // and of the step pacing.
                nextAllyTick = Time.unscaledTime + 0.5f; // 2x/seg, não precisa a cada frame
                // A failure is only logged as a warning, so the rest of the frame still runs.
                try { Allies.Tick(); }
                catch (Exception e) { Log.LogWarning("Aliados: " + e.Message); }
            }

            ApplyMaxWeight();
            ApplyCheats();
            SpawnWaiting();

            // Waiting spawns have their own timer above, so a waiting spawn and a step can both
            // run in the same frame.
            if (Time.unscaledTime < nextStepTime)
                return;

            // A new action is pulled only after the previous one's steps are all used up, so two
            // actions never interleave.
            if (steps.Count == 0 && incoming.TryDequeue(out var action))
                Execute(action);

            // Example: spawn x4 at 0.25 s gives four steps; the fourth runs about 0.75 s after the
            // first. Actions that queue no step, such as heal, take effect inside Execute with no
            // pause after them.
            if (steps.Count > 0)
            {
                var step = steps.Dequeue();
                try { step(); }
                catch (Exception e) { Log.LogError("Erro executando ação: " + e); }
                nextStepTime = Time.unscaledTime + cfgStepInterval.Value;
            }
        }

        /// <summary>
        /// Releases at most one held spawn per call, only while below the alive cap and once the
        /// interval has passed.
        /// </summary>
        private void SpawnWaiting()
        {
            if (waiting.Count == 0 || spawned.Count >= cfgMaxAlive.Value || Time.unscaledTime < nextWaitingTime)
                return;
            var w = waiting.Dequeue();
            // Kept in step with the queue for the status endpoint.
            waitingCount = waiting.Count;
            // The alive count can only shrink inside SpawnOne's refresh, so this spawn is not sent
            // back to the queue.
            try { SpawnOne(w.id, w.distMin, w.distMax, w.ally, w.allyDamage, w.user); }
            catch (Exception e) { Log.LogError("Erro spawnando da fila: " + e.Message); }
            nextWaitingTime = Time.unscaledTime + cfgStepInterval.Value;
        }

        /// <summary>
        /// InstantBuild is written every frame, so turning the option off also clears the game's
        /// flag.
        /// </summary>
        private void ApplyCheats()
        {
            // Usa os cheats do próprio jogo
            Cheats.m_InstantBuild = cfgInstantBuild.Value;
            // While enabled, stamina is refilled to max on every unpaused ready frame.
            if (cfgInfiniteStamina.Value)
            {
                var pcm = PlayerConditionModule.Get();
                pcm.m_Stamina = pcm.GetMaxStamina();
            }
        }

        // ---------------- Peso máximo do inventário ----------------

        // Os limites crítico e de sobrecarga são frações do peso máximo
        private void ApplyMaxWeight()
        {
            var backpack = InventoryBackpack.Get();
            if (backpack == null)
                return;
            if (Mathf.Approximately(backpack.m_MaxWeight, cfgMaxWeight.Value))
                return;
            backpack.m_MaxWeight = cfgMaxWeight.Value;
            // The two derived limits are set by field name through Harmony's Traverse.
            var traverse = Traverse.Create(backpack);
            traverse.Field("m_CriticalWeight").SetValue(0.9f * cfgMaxWeight.Value);
            traverse.Field("m_OverloadWeight").SetValue(0.7f * cfgMaxWeight.Value);
            Log.LogInfo($"[PESO] Limite do inventário: {cfgMaxWeight.Value} kg");
        }

        /// <summary>
        /// Prunes spawns that are destroyed, lack an AI or are dead, and destroys living ones older
        /// than the configured age.
        /// </summary>
        private void UpdateSpawned()
        {
            // Bichos do TikTok vivos expiram depois de X minutos (0 = nunca some)
            float maxAge = cfgDespawnMinutes.Value * 60f;
            int despawned = 0;
            spawned.RemoveAll(s =>
            {
                // Unity's overloaded == makes a destroyed object compare equal to null, so spawns
                // removed elsewhere are pruned here too.
                if (s.obj == null || s.ai == null || s.ai.IsDead())
                    return true;
                // Example: 5 minutes gives 300 s, so a creature spawned at Time.time 100 is
                // destroyed once Time.time passes 400.
                if (maxAge > 0f && Time.time - s.time > maxAge)
                {
                    UnityEngine.Object.Destroy(s.obj);
                    // Only expired creatures are counted; dead ones are dropped without logging.
                    despawned++;
                    return true;
                }
                return false;
            });
            if (despawned > 0)
                Log.LogInfo($"[DESPAWN] {despawned} bicho(s) sumiram depois de {cfgDespawnMinutes.Value} min");
            aliveCount = spawned.Count;
        }

        private void ApplyPendingSettings()
        {
            // Clearing the reference makes each post apply once.
            var s = pendingSettings; // lê UMA vez: o servidor HTTP escreve essa referência em paralelo
            if (s == null)
                return;
            pendingSettings = null;
            // Every field is applied, so fields missing from the posted JSON arrive with whatever
            // defaults GameSettings has, and are then clamped.
            cfgMaxAlive.Value = Mathf.Clamp(s.maxAlive, 1, 5000);
            cfgMaxPerAction.Value = Mathf.Clamp(s.maxPerAction, 1, 5000);
            // 0 is allowed, which gives one step per frame.
            cfgStepInterval.Value = Mathf.Clamp(s.stepInterval, 0f, 5f);
            cfgSpawnMin.Value = Mathf.Clamp(s.spawnMin, 2f, 50f);
            // The max is clamped against the already clamped min. Example: min 10 and max 5 give
            // max 10.
            cfgSpawnMax.Value = Mathf.Clamp(s.spawnMax, cfgSpawnMin.Value, 80f);
            cfgDespawnMinutes.Value = Mathf.Clamp(s.despawnMinutes, 0f, 120f);
            cfgHud.Value = s.hud;
            cfgMaxWeight.Value = Mathf.Clamp(s.maxWeight, 10f, 2000f);
            cfgDropWhenHeavy.Value = s.dropWhenHeavy;
            cfgInfiniteStamina.Value = s.infiniteStamina;
            cfgInstantBuild.Value = s.instantBuild;
            cfgNames.Value = s.names;
            Log.LogInfo("[CONFIG] Ajustes atualizados pelo painel");
        }

        // Roda uma função na thread principal e espera o resultado (pra catalogar/exportar ícones)
        private string RunOnMain(Func<string> func, int timeoutMs = 15000)
        {
            string result = null;
            Exception error = null;
            // When the wait times out, the event is disposed here. A job that finishes later hits
            // ObjectDisposedException on Set, which it swallows.
            using (var done = new ManualResetEvent(false))
            {
                mainJobs.Enqueue(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = e; }
                    finally { try { done.Set(); } catch (ObjectDisposedException) { } } // quem esperava já desistiu
                });
                if (!done.WaitOne(timeoutMs))
                    throw new TimeoutException("o jogo não respondeu a tempo");
            }
            // An exception from func is rethrown on the request thread; HandleRequest turns it
            // into a 500.
            if (error != null)
                throw error;
            return result;
        }

        /// <summary>
        /// Any missing level, player, manager, condition module or main camera, or any exception,
        /// counts as not ready. The IsDead check makes a death flip readiness to false.
        /// </summary>
        private static bool IsGameReady()
        {
            try
            {
                return MainLevel.Instance != null && MainLevel.Instance.m_LevelStarted
                    && Player.Get() != null && !Player.Get().IsDead()
                    && ItemsManager.Get() != null && PlayerConditionModule.Get() != null
                    && Camera.main != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts are clamped to 1..MaxPerAction. Example: amount 0 becomes 1, and 500 with a max
        /// of 20 becomes 20. Spawn and item expand into one step per unit, armor is a single step,
        /// and every other type runs immediately inside this call.
        /// </summary>
        private void Execute(GameAction a)
        {
            int amount = Mathf.Clamp(a.amount, 1, cfgMaxPerAction.Value);
            Log.LogInfo($"[AÇÃO] {a.type} {a.id} x{amount} (@{a.user}) {a.label}");
            ShowHud(a);

            switch (a.type)
            {
                case "spawn":
                    // Each closure captures the action rather than i, so all steps spawn the same
                    // creature with the same options.
                    for (int i = 0; i < amount; i++)
                        steps.Enqueue(() => SpawnOne(a.id, a.distMin, a.distMax, a.ally, a.allyDamage, a.user));
                    break;
                case "item":
                    for (int i = 0; i < amount; i++)
                        steps.Enqueue(() => GiveItem(a.id));
                    break;
                case "armor":
                    steps.Enqueue(() => EquipArmor(a.id, amount));
                    break;
                case "clear":
                    // Runs at once. Steps is empty when Execute is called, so only live spawns,
                    // allies and the waiting queue are affected.
                    ClearSpawned();
                    break;
                case "heal":
                    PlayerConditionModule.Get().IncreaseHP(a.amount);
                    break;
                case "heal_all":
                    Player.Get().ScenarioHeal(); // cura COMPLETA (HP, fome, sede, tudo)
                    break;
                case "heal_wounds":
                    PlayerInjuryModule.Get().ResetInjuries();
                    break;
                case "cure_diseases":
                    PlayerDiseasesModule.Get().HealAllDiseases();
                    break;
                case "sanity":
                    PlayerSanityModule.Get().ResetSanity();
                    break;
                case "damage":
                    DamageNonLethal(a.amount);
                    break;
                case "feed":
                    Feed();
                    break;
                // Accepted by Validate, so the label is shown while nothing changes in the game.
                case "message":
                    // Só mostra o texto na tela (já feito em ShowHud). Não spawna/recompensa nada.
                    break;
            }
        }

        private void ShowHud(GameAction a)
        {
            if (!cfgHud.Value || string.IsNullOrEmpty(a.label))
                return;
            try
            {
                string text = string.IsNullOrEmpty(a.user)
                    ? a.label
                    : "@" + a.user + ": " + a.label;
                HUDMessages.Get().AddMessage(text, new Color(1f, 0.85f, 0.2f));
            }
            catch (Exception e)
            {
                Log.LogWarning("Não consegui mostrar mensagem na tela: " + e.Message);
            }
        }

        /// <summary>
        /// Refreshes the tracked list first, so dead or expired creatures free their slots before
        /// the cap check. Over the cap, the request is held in the waiting queue instead of
        /// spawning.
        /// </summary>
        private void SpawnOne(string id, float distMin, float distMax, bool ally = false, float allyDamage = 0f, string user = null)
        {
            UpdateSpawned();
            if (spawned.Count >= cfgMaxAlive.Value)
            {
                if (waiting.Count >= MaxWaiting)
                {
                    Log.LogWarning("[SPAWN] Fila de espera cheia, ignorando " + id);
                    return;
                }
                // Logs only when the queue goes from empty to non-empty, so a burst produces one
                // notice.
                if (waiting.Count == 0)
                    Log.LogInfo($"[SPAWN] Limite de {cfgMaxAlive.Value} bichos vivos: os próximos esperam abrir vaga");
                waiting.Enqueue(new WaitingSpawn
                {
                    id = id, distMin = distMin, distMax = distMax,
                    ally = ally, allyDamage = allyDamage, user = user
                });
                waitingCount = waiting.Count;
                return;
            }
            var prefab = GreenHellGame.Instance.GetPrefab(id);
            if (prefab == null)
            {
                Log.LogError("[SPAWN] Prefab não encontrado: " + id);
                return;
            }
            // Enum.Parse throws for a name that is not an AIID. Actions from /action have already
            // passed that check in Validate.
            var aiId = (AI.AIID)Enum.Parse(typeof(AI.AIID), id);
            var playerPos = Player.Get().transform.position;

            // Per-action distances override the config when positive, and max never ends below
            // min. Example: distMin 0, distMax 3 and config min 6 give min 6 and max 6.
            float min = distMin > 0f ? distMin : cfgSpawnMin.Value;
            float max = distMax > 0f ? Mathf.Max(distMax, min) : Mathf.Max(cfgSpawnMax.Value, min);
            var pos = FindSpawnPosition(playerPos, aiId, min, max);

            // Faces the creature toward the player on the horizontal plane. The identity fallback
            // avoids LookRotation on a near-zero vector.
            var lookDir = playerPos - pos;
            lookDir.y = 0f;
            var rotation = lookDir.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(lookDir)
                : Quaternion.identity;

            var obj = UnityEngine.Object.Instantiate(prefab, pos, rotation);
            // The name suffix marks the object as an ally or plain spawn.
            obj.name = prefab.name + (ally ? " (TikTok aliado)" : " (TikTok)");

            var ai = obj.GetComponent<AI>();
            // Ally spawns are handed to Allies together with their damage value.
            if (ally)
                Allies.Register(ai, allyDamage);

            // Joga o @ de quem mandou em cima do bicho
            if (cfgNames.Value && !string.IsNullOrEmpty(user) && user != "teste" && user != "a live")
            {
                // Name tags are skipped for an empty user and for the two listed user strings. A
                // failure only logs a warning and the spawn is still tracked.
                try { NameTag.Attach(obj, ai, user, ally); }
                catch (Exception e) { Log.LogWarning("Nome no bicho: " + e.Message); }
            }

            // Time.time recorded here is what UpdateSpawned measures the despawn age against.
            spawned.Add(new SpawnedAI { obj = obj, ai = ai, time = Time.time });
        }

        // Animais terrestres: spawna em cima da terra. Jacaré/tartaruga: pode cair na água.
        private Vector3 FindSpawnPosition(Vector3 origin, AI.AIID id, float minDist, float maxDist)
        {
            // Walkable navmesh areas by default; caimans and the sea turtle may also land on water
            // areas.
            int mask = AIManager.s_WalkableAreaMask;
            if (AI.IsCaiman(id) || id == AI.AIID.SeaTurtle)
                mask |= AIManager.s_WaterAreaMask;

            // Candidates fall inside a ±80° arc ahead of where the camera looks, flattened to the
            // ground plane.
            var forward = Camera.main.transform.forward;
            forward.y = 0f;
            // A camera pointing straight up or down gives a near-zero flat vector, so world
            // forward is used instead.
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.forward;
            forward.Normalize();

            // Up to 20 random tries. Each is placed at terrain height, then snapped to the nearest
            // navmesh point within 3 m on the allowed areas.
            for (int tryN = 0; tryN < 20; tryN++)
            {
                var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-80f, 80f), 0f) * forward;
                var dist = UnityEngine.Random.Range(minDist, maxDist);
                var candidate = origin + dir * dist;
                candidate.y = MainLevel.GetTerrainY(candidate);
                if (UnityEngine.AI.NavMesh.SamplePosition(candidate, out var hit, 3f, mask))
                    return hit.position;
            }
            // If every try misses, the point lies straight ahead at minDist on the terrain,
            // without a navmesh check.
            var fallback = origin + forward * minDist;
            fallback.y = MainLevel.GetTerrainY(fallback);
            return fallback;
        }

        /// <summary>
        /// Items that have no info, or that can go in the inventory and fit under the weight limit,
        /// go to the inventory. Everything else is dropped in front of the player.
        /// </summary>
        private void GiveItem(string id)
        {
            var itemId = (Enums.ItemID)Enum.Parse(typeof(Enums.ItemID), id);
            var info = ItemsManager.Get().GetInfo(itemId);
            bool inventoryItem = info == null || info.m_CanBeAddedToInventory;

            if (inventoryItem && !TooHeavy(info))
            {
                Player.Get().AddItemToInventory(id);
                return;
            }

            // Mochila cheia ou item que não vai pro inventário: cai na frente do jogador
            var t = Player.Get().transform;
            var forward = t.forward;
            forward.y = 0f;
            // The drop point is 1.5 m ahead of the player and 0.8 m up, in the flattened facing
            // direction.
            var pos = t.position + forward.normalized * 1.5f + Vector3.up * 0.8f;
            ItemsManager.Get().CreateItem(itemId, true, pos,
                Quaternion.LookRotation(forward.sqrMagnitude > 0.01f ? forward : Vector3.forward), false);
        }

        /// <summary>
        /// Always false when dropping is off or info is missing. It recalculates the current weight
        /// before comparing. Example: 48 kg carried, item mass 3 and max 50 give 51 &gt; 50, so the
        /// item is dropped.
        /// </summary>
        private bool TooHeavy(ItemInfo info)
        {
            if (!cfgDropWhenHeavy.Value || info == null)
                return false;
            var backpack = InventoryBackpack.Get();
            if (backpack == null)
                return false;
            backpack.CalculateCurrentWeight();
            return backpack.m_CurrentWeight + info.GetMass() > backpack.m_MaxWeight;
        }

        // Veste o item nos slots de armadura; o que não couber vai pro inventário
        private static void EquipArmor(string id, int count)
        {
            var itemId = (Enums.ItemID)Enum.Parse(typeof(Enums.ItemID), id);
            var armor = PlayerArmorModule.Get();
            int equipped = 0;
            foreach (var limb in new[] { Enums.Limb.LArm, Enums.Limb.RArm, Enums.Limb.LLeg, Enums.Limb.RLeg })
            {
                if (equipped >= count)
                    break;
                var slot = armor.GetArmorData(limb)?.m_Slot;
                // A missing or occupied slot is skipped without creating an item.
                if (slot == null || slot.m_Item != null)
                    continue;
                var item = ItemsManager.Get().CreateItem(itemId, false, Vector3.zero, Quaternion.identity, false);
                // If the item cannot be created, the loop stops and every remaining unit falls
                // through to the inventory loop.
                if (item == null)
                    break;
                if (!slot.CanInsertItem(item))
                {
                    // A rejected item is destroyed before the next limb is tried, so no stray
                    // object is left.
                    UnityEngine.Object.Destroy(item.gameObject);
                    continue;
                }
                item.StaticPhxRequestReset();
                slot.InsertItem(item);
                equipped++;
            }
            for (int i = equipped; i < count; i++)
                Player.Get().AddItemToInventory(id);
            Log.LogInfo($"[ARMADURA] {id}: {equipped} vestida(s), {count - equipped} no inventário");
        }

        // Dano que nunca mata: chega no máximo a 1 HP
        private static void DamageNonLethal(float amount)
        {
            var cond = PlayerConditionModule.Get();
            float applied = Mathf.Min(amount, cond.m_HP - 1f);
            if (applied > 0f)
                cond.IncreaseHP(-applied);
        }

        /// <summary>
        /// Fills hydration, energy and the three nutrition values to their maxima. The nutrition
        /// maxima are read by field name through Traverse.
        /// </summary>
        private static void Feed()
        {
            var cond = PlayerConditionModule.Get();
            var traverse = Traverse.Create(cond);
            cond.m_Hydration = cond.m_MaxHydration;
            cond.m_Energy = cond.m_MaxEnergy;
            cond.m_NutritionFat = traverse.Field("m_MaxNutritionFat").GetValue<float>();
            cond.m_NutritionCarbo = traverse.Field("m_MaxNutritionCarbo").GetValue<float>();
            cond.m_NutritionProteins = traverse.Field("m_MaxNutritionProteins").GetValue<float>();
        }

        /// <summary>
        /// Destroys every tracked object still present, then empties the tracking list, the ally
        /// registry and the waiting queue so held spawns never appear.
        /// </summary>
        private void ClearSpawned()
        {
            int removed = 0;
            foreach (var s in spawned)
            {
                if (s.obj != null)
                {
                    UnityEngine.Object.Destroy(s.obj);
                    removed++;
                }
            }
            spawned.Clear();
            Allies.Clear();
            waiting.Clear();
            waitingCount = 0;
            Log.LogInfo($"[CLEAR] {removed} bichos removidos");
        }

        /// <summary>
        /// A failure such as a port already in use is only logged. running stays false and the
        /// plugin goes on without a server.
        /// </summary>
        private void StartHttpServer()
        {
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{cfgPort.Value}/");
                listener.Start();
                running = true;
                // A background thread does not keep the process alive at exit.
                listenerThread = new Thread(ListenLoop) { IsBackground = true };
                listenerThread.Start();
                Log.LogInfo($"Servidor iniciado em http://127.0.0.1:{cfgPort.Value}/");
            }
            catch (Exception e)
            {
                Log.LogError("Erro iniciando servidor HTTP: " + e);
            }
        }

        /// <summary>
        /// GetContext blocks until a request arrives. Each request goes to the thread pool so a
        /// long RunOnMain wait does not stop new requests from being accepted.
        /// </summary>
        private void ListenLoop()
        {
            while (running)
            {
                try
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HandleRequest(context));
                }
                catch (Exception e)
                {
                    // After OnDestroy stops the listener, GetContext throws. With running false,
                    // that is not logged and the loop ends.
                    if (running) Log.LogError("Erro HTTP: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Routes by HTTP method and path and always answers in JSON. Any exception becomes a 500,
        /// attempted in its own try because the response may already be closed.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            try
            {
                var method = context.Request.HttpMethod;
                var path = context.Request.Url.AbsolutePath;

                if (method == "GET" && (path == "/" || path == "/status"))
                {
                    // Built only from volatile mirrors and config values, so this request thread
                    // never touches game objects.
                    SendResponse(context,
                        "{\"ok\":true,\"ready\":" + (gameReady ? "true" : "false")
                        + ",\"queued\":" + incoming.Count
                        + ",\"alive\":" + aliveCount
                        + ",\"maxAlive\":" + cfgMaxAlive.Value
                        + ",\"waiting\":" + waitingCount
                        + ",\"deaths\":" + deathCount
                        + ",\"settings\":" + JsonUtility.ToJson(CurrentSettings()) + "}");
                    return;
                }

                if (method == "POST" && path == "/settings")
                {
                    string settingsBody;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        settingsBody = reader.ReadToEnd();
                    // Stored only; it is clamped and applied on the next Update, and success is
                    // reported before that happens.
                    pendingSettings = JsonUtility.FromJson<GameSettings>(settingsBody);
                    SendResponse(context, "{\"success\":true}");
                    return;
                }

                if (method == "GET" && path == "/catalog")
                {
                    // The catalog is built on the main thread and returned to this thread.
                    SendResponse(context, RunOnMain(() => GameCatalog.ToJson(gameReady)));
                    return;
                }

                if (method == "POST" && path == "/export")
                {
                    string exportBody;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        exportBody = reader.ReadToEnd();
                    var req = JsonUtility.FromJson<ExportRequest>(exportBody);
                    // The checks and StartCoroutine run inside RunOnMain because Unity coroutines
                    // must be started from the main thread.
                    var resp = RunOnMain(() =>
                    {
                        if (!gameReady)
                            return "{\"success\":false,\"error\":\"entre num save do jogo primeiro\"}";
                        if (IconExporter.Running)
                            return "{\"success\":false,\"error\":\"já está gerando\"}";
                        if (string.IsNullOrEmpty(req?.dir))
                            return "{\"success\":false,\"error\":\"pasta não informada\"}";
                        StartCoroutine(IconExporter.ExportAll(req.dir));
                        return "{\"success\":true}";
                    });
                    // The status code is chosen by whether the returned JSON reports success: 200
                    // if so, otherwise 400.
                    SendResponse(context, resp, resp.Contains("\"success\":true") ? 200 : 400);
                    return;
                }

                if (method == "GET" && path == "/export-status")
                {
                    SendResponse(context, IconExporter.Status);
                    return;
                }

                if (method == "GET" && path == "/ids")
                {
                    // Lists every name of the two enums, escaped by JsonArray.
                    string json = "{\"ai\":" + JsonArray(Enum.GetNames(typeof(AI.AIID)))
                        + ",\"items\":" + JsonArray(Enum.GetNames(typeof(Enums.ItemID))) + "}";
                    SendResponse(context, json);
                    return;
                }

                if (method == "POST" && path == "/action")
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    var action = JsonUtility.FromJson<GameAction>(body);
                    // Rejected actions get a 400 carrying the reason; accepted ones are answered
                    // with the current queue length.
                    string invalid = Validate(action);
                    if (invalid != null)
                    {
                        Log.LogWarning("[AÇÃO] Rejeitada: " + invalid);
                        SendResponse(context, "{\"success\":false,\"error\":" + JsonString(invalid) + "}", 400);
                        return;
                    }
                    if (incoming.Count >= MaxQueuedActions)
                    {
                        SendResponse(context, "{\"success\":false,\"error\":\"fila cheia\"}", 429);
                        return;
                    }
                    incoming.Enqueue(action);
                    SendResponse(context,
                        "{\"success\":true,\"ready\":" + (gameReady ? "true" : "false")
                        + ",\"queued\":" + incoming.Count + "}");
                    return;
                }

                SendResponse(context, "{\"error\":\"not_found\"}", 404);
            }
            catch (Exception e)
            {
                Log.LogError("Erro processando request: " + e);
                try { SendResponse(context, "{\"success\":false}", 500); } catch { }
            }
        }

        /// <summary>
        /// A snapshot of the current config, serialized by JsonUtility for the status response.
        /// </summary>
        private GameSettings CurrentSettings()
        {
            return new GameSettings
            {
                maxAlive = cfgMaxAlive.Value,
                maxPerAction = cfgMaxPerAction.Value,
                stepInterval = cfgStepInterval.Value,
                spawnMin = cfgSpawnMin.Value,
                spawnMax = cfgSpawnMax.Value,
                despawnMinutes = cfgDespawnMinutes.Value,
                hud = cfgHud.Value,
                maxWeight = cfgMaxWeight.Value,
                dropWhenHeavy = cfgDropWhenHeavy.Value,
                infiniteStamina = cfgInfiniteStamina.Value,
                instantBuild = cfgInstantBuild.Value,
                names = cfgNames.Value
            };
        }

        // Rejeita na entrada o que parece ataque/abuso (nomes/ids fora do esperado, campos absurdos)
        private static string Validate(GameAction a)
        {
            if (a == null || string.IsNullOrEmpty(a.type))
                return "ação sem tipo";
            switch (a.type)
            {
                case "spawn":
                    // Name checks are case-sensitive. None and Count are refused, and the game
                    // catalog must also have a prefab for the creature.
                    if (!IsEnumName(typeof(AI.AIID), a.id) || a.id == "None" || a.id == "Count")
                        return "bicho inválido: " + a.id;
                    // Catálogo do jogo: só existe bicho que o jogo registrou e tem prefab
                    if (!GameCatalog.HasPrefab(a.id))
                        return "esse bicho não existe nesta versão do jogo: " + a.id;
                    break;
                case "item":
                    if (!IsEnumName(typeof(Enums.ItemID), a.id) || a.id == "None")
                        return "item inválido: " + a.id;
                    break;
                case "armor":
                    // The id must be an ItemID name containing the lowercase text "armor" and must
                    // not start with "form_".
                    if (!IsEnumName(typeof(Enums.ItemID), a.id)
                        || !a.id.Contains("armor") || a.id.StartsWith("form_"))
                        return "armadura inválida: " + a.id;
                    break;
                case "clear":
                case "heal":
                case "feed":
                case "heal_all":
                case "heal_wounds":
                case "cure_diseases":
                case "sanity":
                case "damage":
                case "message": // texto livre adicionado pelo usuário
                    break;
                default:
                    return "tipo desconhecido: " + a.type;
            }
            return null;
        }

        /// <summary>
        /// The empty check comes first because Enum.IsDefined throws on a null string.
        /// </summary>
        private static bool IsEnumName(Type enumType, string name)
        {
            return !string.IsNullOrEmpty(name) && Enum.IsDefined(enumType, name);
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled. Example: a"b becomes "a\"b".
        /// </summary>
        private static string JsonString(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string JsonArray(string[] values)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonString(values[i]));
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// ContentLength64 is the UTF-8 byte count, not the character count. Example: "não" is 3
        /// characters but 4 bytes. Disposing the output stream sends and closes the response.
        /// </summary>
        private static void SendResponse(HttpListenerContext context, string body, int statusCode = 200)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            using (var output = context.Response.OutputStream)
                output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// running is cleared before Stop, so the exception Stop causes in ListenLoop is not logged
        /// and the loop exits.
        /// </summary>
        private void OnDestroy()
        {
            running = false;
            try { listener?.Stop(); } catch { }
        }
    }
}
