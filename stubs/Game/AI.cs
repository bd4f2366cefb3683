// Stand-in for the game's creature classes (namespace AIs). Each frame a live AI calls its
// EnemyModule.UpdateEnemy() (by default a predator or human takes the player as enemy when near, else none),
// walks toward its enemy (runs after a creature) and, in reach, attacks: DamageModule.OnAnimEvent (a side hit hurts a
// near player) then DamageModule.GivePlayerDamage (hurts a near player). A human attacks only when
// its attack goal's ShouldPerform() is true (enemy in its sight list, which holds the player).
// The methods the plugin patches are never inlined, so its Harmony prefixes always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Enums;
using UnityEngine;

namespace AIs
{
    public class AIParams
    {
        public float m_Health = 100f, m_Damage = 20f, m_Speed = 3f, m_AttackRange = 1.5f;
        public bool m_BigAnimal;
        public DamageType m_DamageType = DamageType.Claws;
    }

    public class AI : Being
    {
        public enum AIID
        {
            None = -1, Jaguar, Puma, BlackCaiman, SeaTurtle, GreenAnaconda, BrazilianWanderingSpider, Scorpion,
            Capybara, KidRunner, Hunter, BambooCrab, Fish9, Armadillo, AI_NUM
        }

        public AIID m_ID;
        public AIParams m_Params = new AIParams();
        public float m_Health;
        public EnemyModule m_EnemyModule;
        public DamageModule m_DamageModule;
        public SightModule m_SightModule;
        public GoalsModule m_GoalsModule;
        float nextAttack;

        public static bool IsCaiman(AIID id) => id == AIID.BlackCaiman;
        public static bool IsSnake(AIID id) => id == AIID.GreenAnaconda;
        public static bool IsSpider(AIID id) => id == AIID.BrazilianWanderingSpider;
        public static bool IsScorpion(AIID id) => id == AIID.Scorpion;
        public bool IsCaiman() => IsCaiman(m_ID);
        public bool IsPredator() => m_ID == AIID.Jaguar || m_ID == AIID.Puma;
        public bool IsHuman() => this is HumanAI;
        public bool IsKid() => m_ID == AIID.KidRunner;
        public object GetFarm() => null; // no farms in the stand-in world
        public override bool IsDead() => m_Health <= 0f;

        void Awake()
        {
            m_Health = m_Params.m_Health;
            m_EnemyModule = GetComponent<EnemyModule>();
            m_DamageModule = GetComponent<DamageModule>();
            m_SightModule = GetComponent<SightModule>();
            m_GoalsModule = GetComponent<GoalsModule>();
            m_SightModule.m_InSightBeings.Add(Player.Get());
            if (this is HumanAI human) human.m_AttackGoal = new GoalHumanAttack(this);
            AIManager.Get().m_ActiveAIs.Add(this);
            GameLog.Line($"{name} appeared at {transform.position}");
        }

        void OnDestroy()
        {
            AIManager.Get()?.m_ActiveAIs.Remove(this);
            GameLog.Line($"{name} removed");
        }

        void Update()
        {
            if (IsDead()) return;
            m_EnemyModule.UpdateEnemy();
            Being enemy = m_EnemyModule.m_Enemy;
            if (enemy == null || enemy.IsDead()) return;
            Vector3 to = enemy.transform.position - transform.position;
            to.y = 0f;
            float dist = to.magnitude;
            if (dist > 0.01f) transform.rotation = Quaternion.LookRotation(to);
            if (dist > m_Params.m_AttackRange)
            {
                float speed = enemy is AI ? 2f * m_Params.m_Speed : m_Params.m_Speed; // runs after creatures, stalks the player
                float step = Mathf.Min(speed * Time.deltaTime, dist - m_Params.m_AttackRange);
                transform.position += to.normalized * step;
                dist -= step;
            }
            if (dist > m_Params.m_AttackRange + 0.1f || Time.time < nextAttack) return;
            nextAttack = Time.time + 1f;
            if (this is HumanAI human)
            {
                if (!human.m_AttackGoal.ShouldPerform()) return;
                m_GoalsModule.m_ActiveGoal = human.m_AttackGoal;
            }
            m_DamageModule.OnAnimEvent(AnimEventID.SideHit);
            m_DamageModule.GivePlayerDamage(to.normalized);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TakeDamage(DamageInfo info)
        {
            if (IsDead()) return false;
            m_Health = Mathf.Max(0f, m_Health - info.m_Damage);
            GameLog.Line($"{name} took {info.m_Damage:0.#} damage from {info.m_Damager?.name} (health {m_Health:0.#})");
            if (IsDead()) GameLog.Line($"{name} died");
            return true;
        }
    }

    public class HumanAI : AI
    {
        public Item m_CurrentWeapon;
        public GoalHumanAttack m_AttackGoal;
    }

    public class AIManager : MonoBehaviour
    {
        static AIManager s_Instance;
        public static int s_WalkableAreaMask = 1, s_WaterAreaMask = 1 << 3;
        public readonly List<AI> m_ActiveAIs = new List<AI>();
        void Awake() { s_Instance = this; }
        public static AIManager Get() => s_Instance;
    }

    public class AIModule : MonoBehaviour
    {
        private AI m_AI;
        void Awake() { m_AI = GetComponent<AI>(); }
        internal AI Owner => m_AI;

        internal bool PlayerInReach(out Player player)
        {
            player = Player.Get();
            return player != null && !player.IsDead()
                && Vector3.Distance(Owner.transform.position, player.transform.position) <= Owner.m_Params.m_AttackRange + 1f;
        }
    }

    public class EnemyModule : AIModule
    {
        const float SightRange = 40f;
        public Being m_Enemy, m_PriorityEnemy;

        public void SetEnemy(Being enemy) { m_Enemy = enemy; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateEnemy()
        {
            Player player = Player.Get();
            bool near = player != null && !player.IsDead()
                && Vector3.Distance(Owner.transform.position, player.transform.position) <= SightRange;
            SetEnemy((Owner.IsPredator() || Owner.IsHuman()) && near ? player : null);
        }
    }

    public class DamageModule : AIModule
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GivePlayerDamage(Vector3 world_hit_dir)
        {
            if (!PlayerInReach(out Player player)) return false;
            PlayerConditionModule.Get().ChangeHP(-Owner.m_Params.m_Damage, $" ({Owner.name} attacked)");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAnimEvent(AnimEventID id)
        {
            bool side = id == AnimEventID.SideHit || id == AnimEventID.SideLeftAttack || id == AnimEventID.SideRightAttack;
            if (side && PlayerInReach(out Player player))
                PlayerConditionModule.Get().ChangeHP(-5f, $" (side hit of {Owner.name})");
        }
    }

    public class SightModule : AIModule
    {
        public List<Being> m_InSightBeings = new List<Being>();
    }

    public class GoalsModule : AIModule
    {
        public AIGoal m_ActiveGoal;
    }

    public class AIGoal
    {
        private AI m_AI;
        public bool m_WasDamage;
        public AIGoal(AI ai) { m_AI = ai; }
        protected bool EnemyInSight() =>
            m_AI.m_EnemyModule.m_Enemy != null && m_AI.m_SightModule.m_InSightBeings.Contains(m_AI.m_EnemyModule.m_Enemy);
    }

    public class GoalHumanAttack : AIGoal
    {
        public GoalHumanAttack(AI ai) : base(ai) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldPerform() => EnemyInSight();
    }

    public class GoalHumanJumpAttack : AIGoal
    {
        public GoalHumanJumpAttack(AI ai) : base(ai) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldPerform() => EnemyInSight();
    }
}
