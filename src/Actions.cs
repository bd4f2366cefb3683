/*
 * Plain serializable data holders used by the event commands: the action to run for an event, the
 * tunable settings with their defaults, the icon-export request, a spawn held until the player is
 * back in the world, and a record of each spawned AI.
 */
using System;
using AIs;
using UnityEngine;

namespace GreenHellTikTokMod
{
    /// Uma ação a ser executada num evento do TikTok. Vem do comando "register".
    [Serializable]
    public class GameAction
    {
        public string type;            // give | spawn | set
        public string id;              // ID do item, do animal (AIID) ou da config
        public string user;
        public string label;           // Texto exibido no HUD
        public int amount = 1;         // Para "give"
        public float distMin, distMax; // Para "spawn": raio em volta do jogador
        public bool ally = false;      // Para "spawn": bicho aliado
        public float allyDamage = 0f;  // Para "spawn": dano do aliado
    }

    [Serializable]
    public class GameSettings
    {
        public bool infiniteStamina = false;
        public bool instantBuild = false;
        public int maxAlive = 40;
        public int maxPerAction = 20;
        public float stepInterval = 0.25f; // intervalo entre spawns do mesmo comando
        public float spawnMin = 6f, spawnMax = 14f; // distância dos animais ao jogador
        public float despawnMinutes = 5f;  // Reaproveita IAs suficientemente longe do jogador
        public bool hud = true;
        public float maxWeight = 50f;
        public bool dropWhenHeavy = true;
        public bool names = true;          // Tabuleta com o @ da live sobre os animais
    }

    /// Pedido de exportação da biblioteca de ícones.
    [Serializable]
    public class ExportRequest
    {
        public string dir;
    }

    /// Uma ação aguardando a próxima vez que o jogador estiver no mundo.
    internal class WaitingSpawn
    {
        /// <summary>
        /// Carries the spawn fields of GameAction, without type, label or amount.
        /// </summary>
        public string id;
        public float distMin;
        public float distMax;
        public bool ally;
        public float allyDamage;
        public string user;
    }

    /// Rastreia IAs spawnadas
    internal class SpawnedAI
    {
        /// <summary>
        /// Keeps both the spawned GameObject and its AI component, plus a time value, for each
        /// tracked creature.
        /// </summary>
        public GameObject obj;
        public AI ai;
        public float time;
    }
}
