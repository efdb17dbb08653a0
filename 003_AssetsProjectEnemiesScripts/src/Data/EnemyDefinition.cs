/*
 * Holds every tunable value for one enemy kind as a Unity asset, split into nested serializable
 * groups for visuals, body, health, movement, senses, attacks, combat spacing, evasion, parry,
 * posture, poise, death, rewards, sounds, boss fury and patrol brain. Other code reads these
 * fields. A few members derive values on request. The id is normalized through ContentId with
 * "core" as the default namespace, and the display and model names fall back through that id.
 * Attack moves compute their hit count, active window and hyper armor. Posture and poise compute
 * their break thresholds from a health value when left at zero. On load, a serialized legacy enum
 * is turned into the string id once and then cleared.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Items.Scripts.Loot;
using UnityEngine;
using UnityEngine.Serialization;

namespace Assets.Project.Enemies.Scripts.Data
{
    /// <summary>
    /// Ficha editável de um inimigo: tamanho, saúde, velocidades, visão, ataque, modelo 3D e
    /// animações. A cena instancia <see cref="VisualSettings.modelPrefab"/> como filho da raiz.
    /// </summary>
    [CreateAssetMenu(fileName = "Enemy_New", menuName = "Bread And Blades/Enemy Definition")]
    public class EnemyDefinition : ScriptableObject, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Chooses which object gets the Animator: the enemy root or the instantiated model.
        /// VisualSettings defaults to Root.
        /// </summary>
        public enum AnimatorLocation
        {
            Root,
            Model
        }

        /// <summary>
        /// Placement rule for an eruption, read from EruptionSpec.pattern. Only Line uses the lines
        /// and fanAngle fields; the others read spacing as a ring radius or a scatter around the
        /// target.
        /// </summary>
        public enum EruptionPattern
        {
            Line,
            Ring,
            Target,
            Hunt
        }

        public enum EruptionLook
        {
            Spikes,
            Pillar,
            Geyser,
            Flames,
            BurialBones
        }

        public enum ProjectileLook
        {
            Orb,
            Glob,
            Crescent,
            KatanaSlash,
            Arrow,
            Bolt
        }

        /// <summary>
        /// Raw, hand-typed id. Code that looks enemies up should read the normalized Id property
        /// instead. That property returns an empty string when this text cannot be normalized, not
        /// the raw text.
        /// </summary>
        [Header("Identidade")]
        [Tooltip("Id deste inimigo, ex. 'goblin'. Sem namespace vale como 'core:goblin'. É por ele que spawners e o EnemyIdentity encontram a definição.")]
        public string id = "";

        [Tooltip("Nome exibido para o jogador / logs. Se vazio, usa o id.")]
        public string displayName = "";

        /// <summary>
        /// The field initializers give a freshly created asset a default instance of every settings
        /// group, so its fields start at the values declared in each class below.
        /// </summary>
        public VisualSettings visual = new VisualSettings();
        public BodySettings body = new BodySettings();
        public HealthSettings health = new HealthSettings();
        public MovementSettings movement = new MovementSettings();
        public VisionSettings vision = new VisionSettings();
        public AttackSettings attack = new AttackSettings();
        public BrainSettings brain = new BrainSettings();
        public CombatSettings combat = new CombatSettings();
        public EvasionSettings evasion = new EvasionSettings();
        public ParrySettings parry = new ParrySettings();
        public PostureSettings posture = new PostureSettings();
        public PoiseSettings poise = new PoiseSettings();
        public DeathSettings death = new DeathSettings();

        public RewardSettings rewards = new RewardSettings();
        public SoundSettings sounds = new SoundSettings();
        public BossSettings boss = new BossSettings();

        /// <summary>Guarda da regra antiga (um enum fixo no EnemyConfig): converte para o id.</summary>
        [SerializeField]
        [HideInInspector]
        [FormerlySerializedAs("type")]
        private EnemyType legacyType;

        public bool shieldGuard;

        /// <summary>
        /// Normalizes on every read, adding the "core" namespace when none is written. The second
        /// out value from TryNormalize is discarded. Any failure collapses to an empty string, so a
        /// bad id stays visible to callers as "" rather than as a malformed id.
        /// </summary>
        public string Id => ContentId.TryNormalize(id, out var normalized, out _, "core") ? normalized : "";

        /// <summary>
        /// An explicit displayName wins. Otherwise the short form of the normalized Id is shown, so
        /// a namespaced id is not printed in full to the player.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(displayName) ? ContentId.ToShortString(Id) : displayName;

        /// <summary>
        /// Picks the hierarchy name for the model child in fixed priority: explicit
        /// modelObjectName, then the prefab asset's name, then DisplayName, and finally the literal
        /// "Model". The last step covers an asset with no prefab, no display name and an id that
        /// fails normalization.
        /// </summary>
        public string ResolveModelObjectName()
        {
            if (!string.IsNullOrEmpty(visual.modelObjectName)) return visual.modelObjectName;
            // Unity's overloaded null comparison also treats a missing or destroyed prefab
            // reference as null, so that case falls through to the next fallback.
            if (visual.modelPrefab != null) return visual.modelPrefab.name;
            if (!string.IsNullOrEmpty(DisplayName)) return DisplayName;
            return "Model";
        }

        /// <summary>
        /// Left empty because nothing needs converting before save. The legacy field is already
        /// cleared after load, so it serializes as None.
        /// </summary>
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        /// <summary>
        /// One-way migration of the old enum into the string id. It returns at once for assets that
        /// never had the legacy value. An id already typed in is kept, because the enum only fills
        /// an empty id. Clearing the enum afterwards means the conversion is not repeated once the
        /// asset is saved again.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            if (legacyType == EnemyType.None) return;

            if (string.IsNullOrEmpty(id)) id = LegacyEnemyType.ToId(legacyType);
            legacyType = EnemyType.None;
        }

        [Serializable]
        public class VisualSettings
        {
            [Tooltip("Prefab/FBX do modelo. É instanciado como filho direto da raiz do inimigo.")]
            public GameObject modelPrefab;

            [Tooltip("Controller de animação. Precisa expor Speed, Grounded, Jump, FreeFall e o trigger de ataque.")]
            public RuntimeAnimatorController animatorController;

            [Tooltip("Avatar do rig. Obrigatório para rigs Generic/Humanoid.")]
            public Avatar avatar;

            [Tooltip("Onde o Animator é colocado. Root é o padrão do projeto.")]
            public AnimatorLocation animatorLocation = AnimatorLocation.Root;

            public bool applyRootMotion;

            [Tooltip("Ao nascer de um spawner, toca o estado 'Spawn' da camada de ação (ex.: esqueleto saindo da terra) e só age quando ele termina.")]
            public bool playSpawnAnimation;

            [Tooltip("Nome do objeto do modelo na hierarquia. Vazio = nome do prefab.")]
            public string modelObjectName = "";

            /// <summary>
            /// Applied to the instantiated model relative to the enemy root. The defaults leave the
            /// model exactly on the root: zero offset, no rotation, unit scale.
            /// </summary>
            [Header("Transform do modelo")]
            public Vector3 localPosition = Vector3.zero;
            public Vector3 localEulerAngles = Vector3.zero;
            public Vector3 localScale = Vector3.one;

            [Header("Camada")]
            [Tooltip("Layer aplicada na raiz do inimigo e em todo o modelo (por índice). -1 = não mexer.")]
            public int layer = 8;
        }

        /// <summary>
        /// Values copied onto the enemy's CharacterController. With the defaults, center.y 0.4 is
        /// half of height 0.8, so the capsule's bottom sits at the root's origin. Changing height
        /// without center moves the feet off the ground.
        /// </summary>
        [Serializable]
        public class BodySettings
        {
            [Header("CharacterController")]
            public float height = 0.8f;
            public float radius = 0.2f;
            public Vector3 center = new Vector3(0f, 0.4f, 0f);
            public float slopeLimit = 45f;
            public float stepOffset = 0.25f;
            public float skinWidth = 0.002f;

            /// <summary>
            /// Lists mesh names only. An empty array means no extra damage colliders, and only the
            /// capsule takes hits.
            /// </summary>
            [Tooltip("Nomes das malhas que recebem colisores de dano junto dos ossos (cabeça/corpo de bichos grandes). Vazio usa só a cápsula.")]
            public string[] hitboxParts = Array.Empty<string>();

            [Header("Alvo de lock-on")]
            [Tooltip("Altura do filho LockPoint que a mira do jogador procura.")]
            public float lockPointHeight = 0.35f;
        }

        [Serializable]
        public class HealthSettings
        {
            /// <summary>
            /// Besides the health pool, this value is the kind of input PostureSettings.ResolveMax
            /// and PoiseSettings.ResolveMax scale from when their own max is left at 0.
            /// </summary>
            public float maxHealth = 50f;
            public float defaultKnockback = 5f;

            [Header("Flash de dano")]
            public float flashDuration = 0.12f;
            [Range(0f, 1f)] public float flashOpacity = 0.6f;
            public float flashEmission = 0.6f;

            [Header("Animação")]
            [Tooltip("Nome do state de dano no Animator (CrossFade).")]
            public string hurtStateName = "Hurt";

            [Header("Barra de vida")]
            [Tooltip("Deslocamento em mundo da barra de vida acima do inimigo.")]
            public Vector3 healthBarOffset = new Vector3(0f, 2f, 0f);
        }

        [Serializable]
        public class MovementSettings
        {
            /// <summary>
            /// moveSpeed is the walking pace and chaseSpeed the pursuit pace. CombatSettings and
            /// EvasionSettings express several speeds as multipliers of these.
            /// </summary>
            public float moveSpeed = 1.5f;
            public float chaseSpeed = 3.5f;
            public float rotationSmoothTime = 0.12f;
            public float acceleration = 10f;
            public float deceleration = 5f;

            [Header("Pulo e gravidade")]
            public float jumpHeight = 1.2f;
            /// <summary>
            /// Negative because it is a downward acceleration in m/s².
            /// </summary>
            public float gravity = -15f;
            public float jumpTimeout = 0.5f;
            public float fallTimeout = 0.15f;
            public float knockbackDamp = 8f;

            [Header("Navegação")]
            public float pathRecalcInterval = 0.5f;
            public float nodeArrivalThreshold = 0.8f;
            public float stuckResetTime = 1.5f;
        }

        [Serializable]
        public class VisionSettings
        {
            public float detectionRange = 10f;
            [Range(1f, 360f)] public float fieldOfView = 120f;
            public float eyeHeight = 0.8f;
        }

        /// <summary>
        /// The single basic hit, used as is when moves is empty. A hit runs windup, then active,
        /// then recover, and cooldown then spaces it from the next attack. posture and
        /// criticalMultiplier scale the hero-side damage from this hit's damage; for example,
        /// damage 10 with criticalMultiplier 1.75 gives a 17.5 critical.
        /// </summary>
        [Serializable]
        public class AttackSettings
        {
            public float range = 0.8f;
            [Range(1f, 360f)] public float angle = 110f;
            public float damage = 10f;

            [Header("Tempos")]
            public float windupTime = 0.25f;
            public float activeTime = 0.15f;
            public float recoverTime = 0.35f;
            public float cooldown = 1f;

            [Header("Hitbox")]
            public float hitHeight = 0.9f;
            public float hitRadius = 0.9f;
            public float hitOffset = 0.9f;
            public float knockback = 6f;

            [Header("Animação")]
            public float turnSpeed = 540f;
            public string trigger = "Attack";

            [Header("Postura e crítico no herói")]
            [Tooltip("Dano de postura no herói = dano do golpe × isto (golpe básico; os do repertório têm o seu). Postura cheia quebra: o herói fica atordoado e aberto ao crítico.")]
            [Min(0f)] public float posture = 1f;

            [Tooltip("Dano do golpe crítico no herói com a postura quebrada = dano do golpe × isto.")]
            [Min(1f)] public float criticalMultiplier = 1.75f;

            [Header("Hits")]
            [Tooltip("Vazio = um golpe só, com os números acima. Com golpes, cada ataque sorteia um (pelo peso) entre os que alcançam o alvo.")]
            public List<AttackMove> moves = new List<AttackMove>();
        }

        /// <summary>
        /// Um golpe do repertório: o estado que toca, quando acerta e quanto dói.
        /// Sem nenhum, vale o golpe único do ataque.
        /// </summary>
        [Serializable]
        public class AttackMove
        {
            /// <summary>
            /// Multiplier returned by ResolveHyperArmor when the move's own hyperArmor is 0 and the
            /// move is unblockable or is a boss move with any special.
            /// </summary>
            public const float AutoHyperArmor = 2.5f;

            [Tooltip("Nome para logs e para o editor (ex.: 'Cutelada').")]
            public string name = "";

            [Tooltip("Estado da camada Action que este golpe toca (Attack_01..Attack_06). Vazio = dispara o trigger do ataque.")]
            public string state = "";

            /// <summary>
            /// Relative draw weight among the moves that can reach the target. For example, weights
            /// 1 and 3 give the second move three times the first one's share of draws.
            /// </summary>
            [Min(0)] public int weight = 1;

            public float range = 0.8f;
            [Range(1f, 360f)] public float angle = 110f;
            public float damage = 10f;

            [Header("Tempos")]
            [Tooltip("Tempo até o golpe acertar — igual ao instante do impacto na animação.")]
            public float windupTime = 0.25f;
            public float activeTime = 0.15f;
            public float recoverTime = 0.35f;
            public float cooldown = 1f;

            [Header("Hitbox")]
            public float hitHeight = 0.9f;
            public float hitRadius = 0.9f;
            public float hitOffset = 0.9f;
            public float knockback = 6f;
            public float turnSpeed = 540f;

            [Tooltip("Som extra no começo do golpe (além do de ataque do inimigo). Vazio = nenhum. Golpe indefensável sempre toca o aviso padrão, e este som junto (ex. o javali cavando o chão).")]
            public string warningSound = "";

            /// <summary>
            /// Per-move counterpart of AttackSettings.posture. For example, damage 20 with
            /// multiplier 1.5 deals 30 posture to the hero.
            /// </summary>
            [Tooltip("Dano de postura no herói = dano deste golpe × isto (pancadas pesadas quebram a postura mais rápido).")]
            [Min(0f)] public float postureMultiplier = 1f;

            [Header("Defesa")]
            [Tooltip("Para de mirar este tempo antes do impacto e mantém a direção durante o acerto. 0 = acompanha o alvo normalmente.")]
            [Min(0f)] public float aimLockBeforeImpact;

            [Tooltip("Intervalo mínimo entre os começos deste golpe, independente da fúria. 0 = só o cooldown normal.")]
            [Min(0f)] public float reuseCooldown;

            [Tooltip("Indefensável: o escudo não para nem apara (só rolar escapa). Tem aviso vermelho e som próprio no começo.")]
            public bool unblockable;

            [Tooltip("Tremor da câmera no impacto (0 = nenhum).")]
            [Range(0f, 1f)] public float impactShake;

            [Tooltip("Veneno que o golpe acumula em quem leva (barra de 100 envenena). 0 = golpe sem veneno; bloqueado ou aparado não envenena.")]
            [Min(0f)] public float poison;

            [Tooltip("Frio que o golpe acumula em quem leva (barra de 100 congela). 0 = golpe sem gelo; bloqueado ou aparado não gela.")]
            [Min(0f)] public float frost;

            /// <summary>
            /// Stored as entered; ResolveHyperArmor turns it into the multiplier actually applied,
            /// including the automatic case at 0.
            /// </summary>
            [Tooltip("Hiperarmadura: multiplica o equilíbrio do inimigo enquanto ele prepara e desfere este golpe (bater não o interrompe; o herói precisa escolher a hora). 0 = automático: ×2,5 nos indefensáveis e nos golpes especiais de chefe, ×1 nos outros. 1 = sem.")]
            [Min(0f)] public float hyperArmor;

            [Header("Avanço")]
            [Tooltip("Metros que o inimigo avança no fim do aviso (bote, salto, investida). 0 = golpe parado.")]
            [Min(0f)] public float lunge;

            /// <summary>
            /// The lunge ends at impact, so it starts lungeTime seconds before the end of the
            /// windup. The 0.05 s floor keeps the duration from reaching zero.
            /// </summary>
            [Tooltip("Duração do avanço (s), terminando no impacto.")]
            [Min(0.05f)] public float lungeTime = 0.3f;

            [Header("Quando")]
            [Tooltip("Só sorteia este golpe com o alvo a pelo menos esta distância (m): o de longe (cuspe, meia-lua) não sai colado.")]
            [Min(0f)] public float minRange;

            /// <summary>
            /// Compared against the health fraction, so 0.5 on a 200-health enemy lets the move be
            /// drawn only at 100 health or below.
            /// </summary>
            [Tooltip("Só sorteia este golpe com a vida nesta fração ou abaixo (1 = sempre; 0,5 = da metade para baixo, a fúria do chefe).")]
            [Range(0f, 1f)] public float healthBelow = 1f;

            [Tooltip("Chance de emendar o 'followUp' (a fúria do chefe soma a dela).")]
            [Range(0f, 1f)] public float followUpChance;

            [Header("Sequência")]
            [Tooltip("Acertos no mesmo golpe (rajada): o primeiro no fim do aviso, os outros a cada 'hitInterval'. A animação precisa descer nesses instantes.")]
            [Min(1)] public int hits = 1;

            [Min(0.05f)] public float hitInterval = 0.35f;

            [Tooltip("Nome de outro golpe do repertório que pode emendar logo depois deste, sem recuperar (combo). Vazio = nenhum.")]
            public string followUp = "";

            [Header("Especial")]
            public AttackFx fx = new AttackFx();
            public ShockwaveSpec shockwave = new ShockwaveSpec();
            public EruptionSpec eruption = new EruptionSpec();
            public ProjectileSpec projectile = new ProjectileSpec();

            /// <summary>
            /// Clamped hit count used by ActiveDuration in place of the raw field.
            /// </summary>
            public int HitCount => Mathf.Max(1, hits);

            /// <summary>
            /// The active window must cover the whole volley. The span from first to last hit is
            /// (HitCount - 1) × interval, with the interval floored at 0.05, plus a 0.05 s margin,
            /// and activeTime wins if it is longer. For example, 3 hits at 0.35 s give 0.75 s; a
            /// single hit gives 0.05, so activeTime 0.15 is used.
            /// </summary>
            public float ActiveDuration => Mathf.Max(activeTime, (HitCount - 1) * Mathf.Max(0.05f, hitInterval) + 0.05f);

            /// <summary>
            /// True if any of the four special blocks is enabled. The null checks keep a move with
            /// a missing sub-spec from throwing. The fx block alone counts, so a boss move with
            /// only a coloured trail already qualifies for automatic hyper armor.
            /// </summary>
            public bool HasSpecial =>
                (fx != null && fx.Enabled) ||
                (shockwave != null && shockwave.Enabled) ||
                (eruption != null && eruption.Enabled) ||
                (projectile != null && projectile.Enabled);

            /// <summary>
            /// An explicit value above 0 is used but never below 1, so 0.5 becomes 1 and cannot
            /// make the enemy easier to interrupt than normal. At 0, an unblockable move, or any
            /// boss move with a special, gets 2.5; every other move gets 1. For example, a boss
            /// move with a shockwave and hyperArmor 0 resolves to 2.5.
            /// </summary>
            public float ResolveHyperArmor(bool boss)
            {
                if (hyperArmor > 0f) return Mathf.Max(1f, hyperArmor);
                if (unblockable || (boss && HasSpecial)) return AutoHyperArmor;
                return 1f;
            }
        }

        [Serializable]
        public class AttackFx
        {
            [Tooltip("Cor dos efeitos do golpe (rastro, faíscas, ondas, círculos, pilares). Alfa 0 = sem efeito visual.")]
            public Color color = new Color(1f, 1f, 1f, 0f);

            [Tooltip("Osso de onde sai o rastro: 'right_hand' (a arma), 'head' (presas), 'left_hand'... Vazio = sem rastro.")]
            public string trailBone = "";

            [Tooltip("Filamentos de estocada e losango na ponta da lâmina; acompanha os pontos reais da arma.")]
            public bool thrustEcho;

            [Tooltip("Durante o aviso, partículas são puxadas para a arma e uma luz da cor do golpe cresce nela.")]
            public bool charge;

            [Tooltip("Som no começo do aviso (carga). Vazio = nenhum.")]
            public string chargeSound = "";

            [Tooltip("Estouro no chão a cada acerto: anel, faíscas e poeira (raio em m; 0 = nenhum).")]
            [Min(0f)] public float impactBurst;

            [Tooltip("Lascas de pedra pulando do chão no estouro.")]
            public bool debris;

            [Tooltip("Som em cada acerto, além do golpe no ar (pancada no chão, explosão). Vazio = nenhum.")]
            public string impactSound = "";

            [Tooltip("Poeira levantando dos pés durante o avanço (investida, salto).")]
            public bool dashDust;

            /// <summary>
            /// Only the thrust echo, a visible colour, or a charge or impact sound turns the block
            /// on. trailBone, charge, impactBurst, debris and dashDust set on their own leave
            /// Enabled false and do not make the move count as special.
            /// </summary>
            public bool Enabled => thrustEcho || color.a > 0f || !string.IsNullOrEmpty(chargeSound) || !string.IsNullOrEmpty(impactSound);
        }

        [Serializable]
        public class ShockwaveSpec
        {
            [Tooltip("Raio final (m). 0 = sem onda.")]
            [Min(0f)] public float radius;

            [Tooltip("Velocidade da frente da onda (m/s).")]
            [Min(0.5f)] public float speed = 9f;

            [Min(0f)] public float damage;
            [Min(0f)] public float knockback = 8f;

            [Tooltip("Espessura da faixa que machuca (m).")]
            [Min(0.1f)] public float width = 0.7f;

            [Tooltip("O escudo não segura a onda.")]
            public bool unblockable;

            [Tooltip("Frio que acumula em quem leva (onda de gelo).")]
            [Min(0f)] public float frost;

            /// <summary>
            /// The wave exists only with a positive radius. damage defaults to 0 while knockback
            /// defaults to 8.
            /// </summary>
            public bool Enabled => radius > 0f;
        }

        [Serializable]
        public class EruptionSpec
        {
            [Tooltip("Erupções por linha (ou no total, fora do padrão Linha). 0 = nenhuma.")]
            [Min(0)] public int count;

            public EruptionPattern pattern;
            public EruptionLook look;

            [Tooltip("Linha: quantas linhas em leque. Outros padrões: ignorado.")]
            [Min(1)] public int lines = 1;

            [Tooltip("Abertura do leque de linhas (graus).")]
            public float fanAngle = 40f;

            [Tooltip("Distância entre uma e a próxima (linha), raio do anel ou espalhamento em volta do alvo (m).")]
            [Min(0f)] public float spacing = 1.5f;

            /// <summary>
            /// Warning time on the ground before each eruption bursts, with a 0.05 s floor.
            /// interval staggers the next one, so with the defaults the fifth eruption's warning
            /// starts 0.48 s after the first.
            /// </summary>
            [Tooltip("Tempo do aviso no chão até estourar (s).")]
            [Min(0.05f)] public float delay = 0.6f;

            [Tooltip("Tempo entre uma e a próxima (s).")]
            [Min(0f)] public float interval = 0.12f;

            [Min(0.1f)] public float radius = 1f;
            [Min(0f)] public float damage = 20f;
            [Min(0f)] public float knockback = 8f;

            [Tooltip("Altura do efeito (m).")]
            [Min(0.2f)] public float height = 2f;

            [Tooltip("O escudo não segura.")]
            public bool unblockable;

            [Tooltip("Veneno que acumula em quem leva.")]
            [Min(0f)] public float poison;

            [Tooltip("Frio que acumula em quem leva.")]
            [Min(0f)] public float frost;

            /// <summary>
            /// The spec is off while count is 0, whatever its other fields hold.
            /// </summary>
            public bool Enabled => count > 0;
        }

        [Serializable]
        public class ProjectileSpec
        {
            /// <summary>
            /// Counted per hit, so a move with 3 hits and count 2 launches 6 projectiles.
            /// </summary>
            [Tooltip("Quantos por acerto. 0 = nenhum.")]
            [Min(0)] public int count;

            public ProjectileLook look;

            [Tooltip("Abertura do leque (graus) entre o primeiro e o último.")]
            [Min(0f)] public float spread = 30f;

            [Min(0.5f)] public float speed = 10f;
            [Min(0.5f)] public float range = 12f;

            [Tooltip("Raio de acerto (m).")]
            [Min(0.05f)] public float radius = 0.4f;

            [Min(0f)] public float damage = 15f;
            [Min(0f)] public float knockback = 5f;

            [Tooltip("Curva atrás do alvo (graus/s; 0 = reto).")]
            [Min(0f)] public float homing;

            /// <summary>
            /// Measured from the feet in metres and not scaled by the enemy's scale, so a scaled-up
            /// enemy still launches from this fixed height.
            /// </summary>
            [Tooltip("Altura de onde sai, em relação aos pés (m; multiplicada pela escala do inimigo não).")]
            public float launchHeight = 0.9f;

            public bool unblockable;
            [Min(0f)] public float poison;
            [Min(0f)] public float frost;

            /// <summary>
            /// Enabled by count alone, as with EruptionSpec.
            /// </summary>
            public bool Enabled => count > 0;
        }

        /// <summary>
        /// Spacing rings around the target, from nearest to farthest: strike distance, pressure
        /// ring, then wait ring. When deriveIdealFromAttack is on, the strike distance is attack
        /// range minus idealDistanceOffset, so the defaults give 0.8 - 0.1 = 0.7 m instead of
        /// idealDistance. radialTolerance is a dead band around each ring; with 0.35, an enemy
        /// between 1.55 and 2.25 m holds the pressure ring without correcting.
        /// </summary>
        [Serializable]
        public class CombatSettings
        {
            [Header("Distâncias")]
            [Tooltip("Distância do golpe = alcance do ataque - offset.")]
            public bool deriveIdealFromAttack = true;
            public float idealDistance = 0.8f;
            public float idealDistanceOffset = 0.1f;
            [Tooltip("Anel de pressão: perto do alvo, rodeando e esperando a vez de atacar (m).")]
            public float pressureDistance = 1.9f;
            [Tooltip("Anel de espera: quem não está na vez fica aqui, espalhado (m).")]
            public float waitDistance = 3.6f;
            [Tooltip("Folga em volta do anel em que ele não corrige a distância (m).")]
            public float radialTolerance = 0.35f;
            [Header("Velocidades")]
            [Tooltip("Velocidade rodeando o alvo de lado (m/s).")]
            public float strafeSpeed = 0.9f;
            [Tooltip("Multiplica a velocidade de perseguição ao avançar para bater.")]
            public float approachSpeedMultiplier = 1f;
            [Tooltip("Multiplica a velocidade de caminhada ao recuar para o anel.")]
            public float backstepSpeedMultiplier = 0.85f;
            [Header("Ronda")]
            [Tooltip("Cada intenção (rodear, parar, ameaçar) dura entre estes tempos (s).")]
            public float combatModeMin = 0.8f;
            public float combatModeMax = 2.2f;
            [Range(0f, 1f)] public float holdChance = 0.3f;
            [Tooltip("Chance de dar um passo à frente para ameaçar (só no anel de pressão).")]
            [Range(0f, 1f)] public float feintChance = 0.2f;
            [Range(0f, 1f)] public float strafeSwitchChance = 0.35f;
            public float strafeWallCheckDistance = 0.8f;
            public float wallFlipCooldown = 0.5f;
            [Header("Separação entre inimigos")]
            public float separationRadius = 1.1f;
            public float separationWeight = 1.2f;
            [Header("Suavização")]
            public float movementSmoothTime = 0.2f;
            public float rotationSmoothTime = 0.15f;
            /// <summary>
            /// Scaled by 180 degrees per second, so the default 5 allows turns up to 900 degrees
            /// per second.
            /// </summary>
            [Tooltip("Limite de giro (×180 graus/s).")]
            public float combatTurnSpeed = 5f;
        }

        /// <summary>Esquiva: recua de costas quando o herói se aproxima, salta de asas quando ele chega
        /// perto e, sem saída, desfaz-se num véu de penas e reaparece mais longe.</summary>
        [Serializable]
        public class EvasionSettings
        {
            /// <summary>
            /// Off by default, so the whole evasion block does nothing unless this is ticked on the
            /// asset.
            /// </summary>
            public bool enabled;

            /// <summary>
            /// The triggers nest by distance: retreat starts at 5.5 m, retreat ignores a ready shot
            /// at 3.2 m, the wing leap fires under 2.6 m, and the veil fires under 1.9 m while the
            /// leap is on cooldown.
            /// </summary>
            [Tooltip("Começa a recuar quando o herói chega a esta distância (m).")]
            public float keepAway = 5.5f;
            [Tooltip("Velocidade do recuo de costas (× velocidade de caminhada).")]
            public float retreatSpeed = 1.15f;
            [Tooltip("Mais perto que isto, recua mesmo com o tiro pronto (m).")]
            public float panicDistance = 3.2f;

            [Header("Salto de asas")]
            public float leapBelow = 2.6f;
            public float leapDistance = 4.2f;
            public float leapHeight = 0.9f;
            public float leapTime = 0.5f;
            public float leapCooldown = 5f;

            [Header("Véu de penas")]
            [Tooltip("Desfaz-se em penas quando o herói chega a esta distância (m) com o salto em espera.")]
            public float veilBelow = 1.9f;
            [Tooltip("Golpes levados em pouco tempo que também o fazem sumir.")]
            public int veilAfterHits = 3;
            public float hitWindow = 2.5f;
            /// <summary>
            /// x is the minimum and y the maximum reappearance distance in metres.
            /// </summary>
            [Tooltip("Distância do reaparecimento (m, mínimo e máximo).")]
            public Vector2 veilDistance = new Vector2(5f, 8f);
            public float veilHidden = 0.55f;
            public float veilCooldown = 8f;
            /// <summary>
            /// Used instead of veilCooldown once health falls below BossSettings.furyAt; with the
            /// defaults, the veil recharges in 5 s instead of 8.
            /// </summary>
            [Tooltip("Recarga do véu na fúria (abaixo de BossSettings.furyAt).")]
            public float furyVeilCooldown = 5f;
            [Tooltip("Cor da haste acesa das penas.")]
            public Color feathers = new Color(0.68f, 0.22f, 1f);
        }

        /// <summary>
        /// O aparo: o aparo perfeito atordoa o inimigo — a janela do golpe crítico —, o parcial por menos
        /// tempo. Desligado, o escudo só bloqueia os golpes deste inimigo.
        /// </summary>
        [Serializable]
        public class ParrySettings
        {
            [Tooltip("Desligado = o escudo só bloqueia os golpes deste inimigo (ex.: chefes).")]
            public bool canBeParried = true;

            /// <summary>
            /// The perfect stun is twice the partial one with the defaults, which gives a longer
            /// critical-hit window.
            /// </summary>
            [Tooltip("Tempo atordoado (s) depois de um aparo perfeito — a janela do golpe crítico.")]
            public float perfectStun = 2.2f;

            [Tooltip("Tempo atordoado (s) depois de um aparo parcial.")]
            public float partialStun = 1.1f;

            [Tooltip("Depois de levar o golpe crítico, quanto tempo (s) ainda fica caído antes de voltar a lutar.")]
            public float criticalRecoverTime = 0.7f;

            [Tooltip("Empurrão (m/s) para trás ao ter o golpe aparado.")]
            public float pushback = 2.5f;
        }

        /// <summary>
        /// A postura do inimigo: cada golpe do herói enche uma barra de postura; cheia, ele
        /// quebra — atordoado, aberto ao golpe crítico. Depois de uns segundos sem levar golpe,
        /// a barra volta devagar.
        /// </summary>
        [Serializable]
        public class PostureSettings
        {
            /// <summary>
            /// Constants for the automatic break threshold used by ResolveMax when max is 0.
            /// </summary>
            public const float AutoFromHealth = 0.7f;
            public const float AutoMin = 20f;
            public const float AutoMax = 140f;

            [Tooltip("Dano de postura que quebra. 0 = automático (70% da vida máxima, entre 20 e 140).")]
            [Min(0)]
            public float max;

            /// <summary>
            /// A positive max is used as is. Otherwise 70% of the given health is clamped to
            /// 20..140. For example, health 50 gives 35, health 10 gives 7 raised to 20, and health
            /// 300 gives 210 cut to 140.
            /// </summary>
            public float ResolveMax(float maxHealth)
            {
                return max > 0f ? max : Mathf.Clamp(maxHealth * AutoFromHealth, AutoMin, AutoMax);
            }

            [Tooltip("Desligado = os golpes do herói nunca quebram a postura deste inimigo (só o aparo atordoa).")]
            public bool canBreak = true;

            [Tooltip("Segundos sem levar golpe até a postura começar a voltar.")]
            [Min(0)] public float recoveryDelay = 1.5f;

            /// <summary>
            /// Linear refill as a fraction of the maximum. At 0.15 per second, an empty bar is full
            /// again about 6.7 s after the 1.5 s wait ends.
            /// </summary>
            [Tooltip("Fração da postura máxima que volta por segundo depois da espera.")]
            [Range(0f, 1f)] public float recoveryPerSecond = 0.15f;

            [Tooltip("Tempo atordoado (s) com a postura quebrada — a janela do golpe crítico.")]
            [Min(0.1f)] public float breakStun = 2f;
        }

        /// <summary>
        /// O equilíbrio — o que faz o inimigo encolher: os golpes o gastam e, zerado, ele fica parado
        /// um instante. Separado da postura de propósito.
        /// </summary>
        [Serializable]
        public class PoiseSettings
        {
            /// <summary>
            /// Constants for the automatic poise threshold. Bosses use a fixed 250 instead of the
            /// health-based formula.
            /// </summary>
            public const float AutoFromHealth = 0.2f;
            public const float AutoMin = 12f;
            public const float AutoMax = 45f;
            public const float AutoBoss = 250f;

            [Tooltip("Força de interrupção que faz encolher. 0 = automático (20% da vida máxima, entre 12 e 45; chefe 250).")]
            [Min(0)]
            public float max;

            [Tooltip("O equilíbrio volta inteiro quando ele começa um ataque novo (as emendas de um combo não contam). Desligado (padrão, como no Elden Ring): o que ele apanhou antes de atacar conta para interromper o golpe; só a espera sem apanhar enche de novo.")]
            public bool refillOnAttack;

            /// <summary>
            /// A positive max always wins, even for a boss. Otherwise a boss gets 250 whatever its
            /// health, and any other enemy gets 20% of health clamped to 12..45. For example,
            /// health 50 gives 10 raised to 12, 150 gives 30, and 500 gives 100 cut to 45.
            /// </summary>
            public float ResolveMax(float maxHealth, bool boss)
            {
                if (max > 0f) return max;
                return boss ? AutoBoss : Mathf.Clamp(maxHealth * AutoFromHealth, AutoMin, AutoMax);
            }

            [Tooltip("Segundos sem apanhar até o equilíbrio voltar inteiro.")]
            [Min(0)]
            public float resetDelay = 2f;

            [Tooltip("Segundos encolhido (parado, sem atacar) depois de zerar o equilíbrio.")]
            [Min(0.05f)]
            public float flinchTime = 0.5f;
        }

        /// <summary>
        /// Each field holds a sound id, with an empty string meaning no sound. swing and stagger
        /// are the only two that ship with non-empty defaults.
        /// </summary>
        [Serializable]
        public class SoundSettings
        {
            [Tooltip("Ao ver o herói (sai da patrulha para a perseguição).")]
            public string alert = "";
            [Tooltip("No começo do ataque — o aviso para o herói erguer o escudo.")]
            public string attack = "";
            [Tooltip("O golpe no ar, no quadro do acerto.")]
            public string swing = "core:enemy_swing";
            [Tooltip("Ao levar dano (sem morrer).")]
            public string hurt = "";
            public string death = "";
            [Tooltip("Ao surgir de um spawner com animação de surgir (esqueleto saindo da terra).")]
            public string spawn = "";
            [Tooltip("Atordoado pelo aparo.")]
            public string stagger = "core:enemy_stagger";
        }

        [Serializable]
        public class DeathSettings
        {
            /// <summary>
            /// When false, the force, mass and collider settings below have nothing to act on.
            /// </summary>
            [Tooltip("Se falso, o inimigo não se despedaça ao morrer.")]
            public bool explodeOnDeath = true;
            public float explosionForce = 0.2f;
            public float upwardForce = 0.5f;
            public float torque = 1f;
            public float randomSpread = 0.6f;
            public float partMass = 0.2f;

            [Header("Colisores dos pedaços")]
            public bool addBoxColliderIfMissing = true;
            /// <summary>
            /// Extra size added to box colliders generated for pieces that lack one. It only
            /// matters while addBoxColliderIfMissing is on.
            /// </summary>
            public Vector3 boxColliderPadding = new Vector3(0.02f, 0.02f, 0.02f);

            [Header("Limpeza")]
            public float despawnAfter = 3f;
            public float fadeDuration = 1f;
            public bool forceTransparent = true;
        }

        [Serializable]
        public class RewardSettings
        {
            [Tooltip("XP que o jogador ganha ao derrotar este inimigo.")]
            [Min(0f)]
            public float experience = 0f;

            /// <summary>
            /// An integer tally kept apart from experience, which is a float.
            /// </summary>
            [Tooltip("Prática por encontro, independente da XP de nível (comum 8, elite 15, chefe 40).")]
            [Min(0)]
            public int practice = 8;

            [Tooltip("O que pode cair ao morrer. Cada linha é sorteada sozinha; o que cair vai num saquinho no chão.")]
            public List<LootDrop> loot = new List<LootDrop>();
        }

        [Serializable]
        public class BossSettings
        {
            [Tooltip("Chefe de campo: raio de perseguição após engajar (0 = regra normal da arena). Ao fugir, o encontro reinicia protegido.")]
            [Min(0f)]
            public float fieldPursuitRadius = 0f;

            [Tooltip("Fração da vida em que entra em fúria (0 = nunca, não é chefe).")]
            [Range(0f, 1f)]
            public float furyAt = 0f;

            [Tooltip("Vencido, toca o estado do rugido (a saudação do mestre de duelo) e só depois desmancha; o tempo é o roarTime.")]
            public bool saluteOnDefeat;

            /// <summary>
            /// Boss status is derived only from furyAt. A music theme or pursuit radius on an asset
            /// with furyAt 0 still leaves IsBoss false. For example, furyAt 0.5 makes it a boss
            /// that enrages at half health.
            /// </summary>
            public bool IsBoss => furyAt > 0f;

            [Tooltip("Texto em cima dele ao enfurecer (ex.: 'O Carrasco se enfurece!').")]
            public string furyText = "";

            [Tooltip("Som do rugido da fúria (além do grito de alerta dele). Vazio = só o alerta.")]
            public string furySound = "";

            [Tooltip("Música enquanto ele luta com o herói (id do SoundBank, canal de música), por cima da música da área. Vazio = a da área continua. Cada chefe tem o seu tema (core:boss_theme_<id>); core:final_boss_theme é do chefe final.")]
            public string music = "";

            [Tooltip("Cor da aura e da onda do rugido.")]
            public Color auraColor = new Color(1f, 0.3f, 0.1f, 1f);

            [Tooltip("Duração do rugido (s): parado, não ataca.")]
            [Min(0.3f)]
            public float roarTime = 1.6f;

            [Tooltip("Raio do empurrão do rugido (m; 0 = nenhum). Não machuca.")]
            [Min(0)]
            public float roarPushRadius = 4f;

            /// <summary>
            /// The fury multipliers apply once fury starts. For example, a 1 s cooldown becomes 0.7
            /// s, a 10 damage hit becomes 11, and a followUpChance of 0.3 becomes 0.55.
            /// </summary>
            [Tooltip("Multiplica a velocidade de perseguição e de andar.")]
            [Min(0.1f)]
            public float furySpeed = 1.2f;

            [Tooltip("Multiplica a espera entre golpes (menor = mais agressivo).")]
            [Min(0.1f)]
            public float furyCooldown = 0.7f;

            [Tooltip("Multiplica o dano dos golpes e dos especiais.")]
            [Min(0.1f)]
            public float furyDamage = 1.1f;

            [Tooltip("Soma à chance de cada emenda ('followUp') na fúria.")]
            [Range(0f, 1f)]
            public float furyFollowUp = 0.25f;
        }

        /// <summary>
        /// Patrol, search and leash behaviour outside combat; each Min/Max pair bounds a randomly
        /// drawn value.
        /// </summary>
        [Serializable]
        public class BrainSettings
        {
            public float stopDistance = 0.5f;
            public float loseTargetDelay = 1.5f;

            [Header("Patrulha")]
            [Tooltip("Tempo parado ao chegar num ponto de patrulha.")]
            public float patrolPauseMin = 2.5f;
            public float patrolPauseMax = 6f;
            [Tooltip("Chance de ficar olhando em volta durante a pausa.")]
            [Range(0f, 1f)] public float patrolLookAroundChance = 0.75f;
            [Tooltip("Velocidade de giro ao olhar em volta patrulhando (graus/seg).")]
            public float patrolTurnSpeed = 70f;
            [Tooltip("Intervalo entre uma olhada e a próxima.")]
            public float patrolGlanceIntervalMin = 0.8f;
            public float patrolGlanceIntervalMax = 2.2f;
            [Tooltip("Giro de cada olhada (graus).")]
            public float patrolGlanceAngleMin = 45f;
            public float patrolGlanceAngleMax = 130f;

            [Header("Investigar")]
            public float searchDuration = 4f;
            public float investigateArriveDistance = 1f;
            public float lookAroundTurnSpeed = 140f;

            [Header("Território")]
            [Tooltip("Quanto ele tolera ficar fora da área do spawner antes de voltar. O raio em si vem do spawner.")]
            public float leashMargin = 2f;
            [Tooltip("Fração do raio que precisa alcançar para considerar que voltou para casa.")]
            [Range(0.1f, 1f)] public float leashReturnFraction = 0.6f;
        }
    }
}
