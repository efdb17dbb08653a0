/*
 * Keeps a group of enemies alive around this object. Start finds the grid, the player and the
 * prefab, and can fill the area at once. After that, Update prunes dead entries from _spawned and
 * spawns one enemy per spawnInterval while the count is below TargetAlive. SpawnOne picks an id by
 * weight, finds ground inside the ring, spawns through EnemyIdentity.Spawn and gives the brain
 * this transform and TerritoryRadius as its territory. World storage flags control the rest: the
 * defeat key stops spawning, the suspension keys despawn everything and the territory key widens
 * the chase radius. Each is kept current through EventBus subscriptions opened in OnEnable and
 * disposed in OnDisable.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.WorldTime;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Enemies.Scripts.Fx;
using UnityEngine;
using UnityEngine.Serialization;

namespace Assets.Project.Enemies.Scripts.Setup
{
    /// <summary>
    /// Um ponto da cena que nasce inimigos numa área. Não há GameObject por inimigo no Inspector:
    /// coloca este componente onde quer que apareçam, escolhe tipos e pronto. O resto é calculado.
    ///
    /// O que ele faz:
    ///   - nasce inimigos dentro de <see cref="radius"/>, em chão livre, longe do jogador;
    ///   - mantém o número de vivos em <see cref="maxAlive"/>;
    ///   - de noite mantém <see cref="extraAtNight"/> a mais na área.
    /// </summary>
    [DisallowMultipleComponent]
    [SelectionBase]
    public class EnemySpawner : MonoBehaviour
    {
        /// <summary>
        /// If this is left empty, Start falls back to EnemyDatabase.Instance.GenericEnemyPrefab. If
        /// that is also null, Start logs an error and disables the component.
        /// </summary>
        [Header("O que nasce aqui")]
        [Tooltip("Prefab genérico de inimigo. Vazio = procura Enemies/Enemy_Generic em Resources.")]
        public GameObject enemyPrefab;

        /// <summary>
        /// PickEnemy skips entries that are null or have a blank id, and counts negative weights as
        /// zero. If no entry has a positive weight, SpawnOne returns null every time.
        /// </summary>
        [Tooltip("Tipos que este spawner produz. Com uma linha só, sempre nasce aquele tipo.")]
        public List<SpawnEntry> spawnTable = new List<SpawnEntry> { new SpawnEntry() };

        /// <summary>
        /// This radius is used both for choosing spawn points and as the base chase territory.
        /// TerritoryRadius may replace it for the chase.
        /// </summary>
        [Header("Area")]
        [Tooltip("Raio da área: onde os inimigos nascem e o território que eles não abandonam.")]
        [Min(0.5f)]
        public float radius = 8f;

        /// <summary>
        /// Only an exact value of 1 in world storage counts as unlocked. A missing key reads as -1
        /// and keeps the plain radius.
        /// </summary>
        [Tooltip("Flag que amplia o território de perseguição, sem mudar onde os inimigos nascem.")]
        public string territoryUnlockKey = "";

        /// <summary>
        /// This can only widen the territory: because of Mathf.Max, a value below radius has no
        /// effect.
        /// </summary>
        [Min(0)]
        public float unlockedTerritoryRadius;

        /// <summary>
        /// It is clamped to radius when sampling, so a value above radius puts every spawn on the
        /// outer rim.
        /// </summary>
        [Tooltip("Distância mínima do centro, para não empilhar inimigos em cima do spawner.")]
        [Min(0)]
        public float minSpawnDistance = 1.5f;

        /// <summary>
        /// This is the daytime target. If both this and extraAtNight are 0, nothing is ever spawned
        /// automatically.
        /// </summary>
        [Header("População")]
        [Tooltip("Quantos inimigos vivos manter na área.")]
        [Min(0)]
        public int maxAlive = 3;

        /// <summary>
        /// While the area is full, Update keeps pushing the timer forward. So a replacement comes
        /// about one interval after the area stops being full, not at once.
        /// </summary>
        [Tooltip("Segundos entre um nascimento e o próximo.")]
        [Min(0.1f)]
        public float spawnInterval = 8f;

        [Tooltip("Espera antes do primeiro nascimento.")]
        [Min(0)]
        public float initialDelay;

        /// <summary>
        /// The fill runs in Start without checking activationRange, so the area fills even if the
        /// player is far away.
        /// </summary>
        [Tooltip("Começa a cena com a área já cheia, sem esperar o intervalo.")]
        public bool fillOnStart = true;

        /// <summary>
        /// With no WorldClock.Current, night is never detected and this value is ignored.
        /// </summary>
        [Header("Dia e noite")]
        [Tooltip("Inimigos a mais mantidos na área durante a noite. Precisa de um WorldClock na cena. "
               + "Os extras não somem de manhã: só deixam de ser repostos.")]
        [Min(0)]
        public int extraAtNight;

        /// <summary>
        /// The distance is measured horizontally. It is only checked when a Player-tagged object
        /// was found in Start.
        /// </summary>
        [Header("Restrições")]
        [Tooltip("Não faz nascer inimigo a menos que isso do jogador. 0 = sem restrição.")]
        [Min(0)]
        public float minDistanceFromPlayer = 4f;

        /// <summary>
        /// This only gates the timed spawns in Update. If no player can be found, the spawner
        /// counts as active.
        /// </summary>
        [Tooltip("Só funciona com o jogador a esta distância do spawner. 0 = sempre ativo.")]
        [Min(0)]
        public float activationRange;

        [Tooltip("Quantas posições sortear antes de desistir de um nascimento.")]
        [Min(1)]
        public int positionAttempts = 12;

        /// <summary>
        /// The limit is counted in grid cells and only applies on the grid path. The raycast
        /// fallback has no step limit.
        /// </summary>
        [Tooltip(
            "Quantos blocos do grid acima do nível do spawner um inimigo pode nascer. "
          + "0 = só no mesmo nível (não nasce em cima de tendas, caixas e telhados); "
          + "aumente se a área tiver morrinhos.")]
        [Min(0)]
        public int maxSpawnStep = 1;

        /// <summary>
        /// Only an enemy still listed in _spawned sets this key, so enemies from other spawners
        /// never count.
        /// </summary>
        [Header("Chefe")]
        [Tooltip("Chave da storage do mundo gravada (=1) quando um inimigo deste spawner morre. "
               + "Com ela gravada, o spawner não faz nascer mais nada. Vazio = renasce sempre.")]
        public string defeatedStorageKey = "";

        [Tooltip("Suspende esta patrulha enquanto a flag do mundo estiver ativa. Retirada sem morte, loot ou XP.")]
        public string suspendedStorageKey = "";

        [Tooltip("Segunda chave do mundo que também suspende (=1): a de um encontro de pedido "
                 + "vizinho (ScriptedEncounter.QuietKey), para quem já usa a primeira para outra coisa.")]
        public string quietStorageKey = "";

        /// <summary>
        /// When this is false, enemies are created at the scene root but are still tracked in
        /// _spawned.
        /// </summary>
        [Header("Hierarquia")]
        [Tooltip("Coloca os inimigos como filhos do spawner. Deixa a hierarquia limpa, mas mover o spawner "
                 + "arrasta os inimigos junto.")]
        public bool parentToSpawner = true;

        [Header("Debug")]
        public bool drawGizmos = true;

        /// <summary>
        /// Only spawned enemies that have an EnemyHealth are kept here. The count of this list,
        /// after Prune, is what is compared with TargetAlive.
        /// </summary>
        private readonly List<EnemyHealth> _spawned = new List<EnemyHealth>();
        /// <summary>
        /// If no GridSystem was found, TryResolveGround uses a physics raycast instead.
        /// </summary>
        private GridSystem _grid;
        private Transform _player;
        private System.IDisposable _territorySubscription;
        /// <summary>
        /// This is read when an enemy spawns and again in RefreshTerritories, so enemies already
        /// alive pick up an unlock or lock.
        /// </summary>
        public float TerritoryRadius =>
            string.IsNullOrEmpty(territoryUnlockKey) ||
            Storage.World.Get(territoryUnlockKey, -1) != 1
                ? radius
                : Mathf.Max(radius, unlockedTerritoryRadius);
        /// <summary>
        /// This is a Time.time timestamp. Start sets it from initialDelay, and Update moves it
        /// forward after each spawn attempt and every frame the area is full.
        /// </summary>
        private float _nextSpawnTime;
        private System.IDisposable _killedSubscription;
        private System.IDisposable _loadedSubscription;
        private System.IDisposable _suspendedSubscription;

        /// <summary>
        /// An empty key never suspends. Either key reading 1 is enough.
        /// </summary>
        public bool IsSuspended => Raised(suspendedStorageKey) || Raised(quietStorageKey);

        private static bool Raised(string key) =>
            !string.IsNullOrEmpty(key) && Storage.World.Get(key, 0) == 1;

        /// <summary>True quando a flag de chefe derrotado está ativa.</summary>
        public bool IsDefeated =>
            !string.IsNullOrEmpty(defeatedStorageKey)
            && Storage.World.Get(defeatedStorageKey, 0) == 1;

        public int AliveCount
        {
            // Pruning first means enemies at zero health are not counted as alive.
            get { Prune(); return _spawned.Count; }
        }

        public int MaxAlive => maxAlive;

        /// <summary>Quantos a área quer manter agora, contando a noite.</summary>
        public int TargetAlive
        {
            get
            {
                // Example: with maxAlive 3 and extraAtNight 2, the target is 5 at night and 3 by
                // day. At dawn the extra two are not destroyed; spawning simply waits until fewer
                // than 3 remain.
                WorldClock clock = WorldClock.Current;
                bool night = clock != null && clock.IsNight;
                return maxAlive + (night ? extraAtNight : 0);
            }
        }

        void OnEnable()
        {
            // This is opened for every spawner. It reacts only to world-scope changes of
            // territoryUnlockKey, and then re-sends the radius to the tracked brains.
            _territorySubscription = EventBus.Subscribe<StorageChangedEvent>(e =>
            {
                if (e.Scope != StorageScope.World || e.Key != territoryUnlockKey)
                    return;
                RefreshTerritories();
            });

            // This is only subscribed when there is a defeat key to write.
            if (!string.IsNullOrEmpty(defeatedStorageKey))
                _killedSubscription = EventBus.Subscribe<EnemyKilledEvent>(OnEnemyKilled);

            // With no key configured at all, nothing in storage can affect this spawner, so no
            // load or suspension handling is needed.
            if (string.IsNullOrEmpty(defeatedStorageKey)
             && string.IsNullOrEmpty(suspendedStorageKey)
             && string.IsNullOrEmpty(quietStorageKey)
             && string.IsNullOrEmpty(territoryUnlockKey))
                return;

            _loadedSubscription = EventBus.Subscribe<GameLoadedEvent>(_ =>
            {
                // The handler can outlive the component, and Unity's overloaded null check catches
                // a destroyed spawner.
                if (this == null) return;
                // A loaded save can hold different flags, so the territory is re-sent and enemies
                // are cleared if the area is now defeated or suspended.
                RefreshTerritories();
                if (IsDefeated || IsSuspended)
                    DespawnAll();
            });

            if (!string.IsNullOrEmpty(suspendedStorageKey) || !string.IsNullOrEmpty(quietStorageKey))
                _suspendedSubscription = EventBus.Subscribe<StorageChangedEvent>(_ =>
                {
                    // This runs on any storage change, not only the two keys, and re-evaluates
                    // IsSuspended each time. It is limited to play mode.
                    if (this != null && IsSuspended && Application.isPlaying) DespawnAll();
                });
        }

        void RefreshTerritories()
        {
            foreach (EnemyHealth enemy in _spawned)
            {
                if (enemy == null)
                    continue;
                enemy.GetComponent<EnemyBrain>()?.SetTerritory(transform, TerritoryRadius);
            }
        }

        void OnDisable()
        {
            // Every subscription is disposed and nulled, so OnEnable can subscribe again cleanly
            // after the component is re-enabled.
            _territorySubscription?.Dispose();
            _territorySubscription = null;
            _killedSubscription?.Dispose();
            _loadedSubscription?.Dispose();
            _suspendedSubscription?.Dispose();
            _suspendedSubscription = null;
            _killedSubscription = null;
            _loadedSubscription = null;
        }

        void OnEnemyKilled(EnemyKilledEvent e)
        {
            if (e.Enemy == null) return;
            foreach (EnemyHealth enemy in _spawned)
            {
                if (enemy == null) continue;
                // Enemies are matched by GameObject, because the event carries the object and not
                // its EnemyHealth.
                if (enemy.gameObject != e.Enemy) continue;
                Storage.World.Set(defeatedStorageKey, 1);
                break;
            }
        }

        void Start()
        {
            _grid = FindAnyObjectByType<GridSystem>();
            _player = GameObject.FindGameObjectWithTag("Player")?.transform;

            if (enemyPrefab == null)
                enemyPrefab = EnemyDatabase.Instance != null
                    ? EnemyDatabase.Instance.GenericEnemyPrefab
                    : null;

            if (enemyPrefab == null)
            {
                Debug.LogError($"[EnemySpawner] '{name}': nenhum prefab de inimigo. "
                             + "Arraste Enemy_Generic no campo 'Enemy Prefab'.", this);
                enabled = false;
                return;
            }

            _nextSpawnTime = Time.time + initialDelay;
            // A defeated or suspended area starts empty. Update keeps it that way until the flags
            // are cleared.
            if (fillOnStart && !IsDefeated && !IsSuspended)
            {
                // The loop starts from the current count and stops at the first failed spawn, so
                // an area with no valid ground does not keep retrying in Start.
                for (int i = _spawned.Count; i < TargetAlive; i++)
                {
                    if (SpawnOne() == null)
                        break;
                }
                // This adds one full interval on top of initialDelay, so the first timed spawn
                // after a fill waits initialDelay + spawnInterval.
                _nextSpawnTime = Time.time + initialDelay + spawnInterval;
            }
        }

        void Update()
        {
            // Prune runs first so dead enemies do not hold a slot and block their replacement.
            Prune();

            if (IsDefeated || IsSuspended)
                return;

            if (_spawned.Count >= TargetAlive)
            {
                _nextSpawnTime = Time.time + spawnInterval;
                return;
            }

            if (Time.time < _nextSpawnTime)
                return;

            // This check comes after the timer. The timer stays expired while the player is away,
            // so a spawn happens on the first frame the player comes back into range.
            if (!IsActiveForPlayer())
                return;

            SpawnOne();
            // The timer restarts even if SpawnOne failed, so a failed placement waits a full
            // interval before trying again.
            _nextSpawnTime = Time.time + spawnInterval;
        }

        // ===================================================== nascimento

        /// <summary>Faz nascer um inimigo agora. Null se não der (área impossível, sem tipo, suspenso).</summary>
        public EnemyIdentity SpawnOne()
        {
            // SpawnOne does not check IsDefeated or TargetAlive, so a direct call can push the
            // count above the target.
            if (IsSuspended)
                return null;
            if (enemyPrefab == null)
                return null;

            string id = PickEnemy();
            if (id == null)
                return null;

            if (!TryFindSpawnPoint(out Vector3 position))
                return null;

            Quaternion facing = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            Transform parent = parentToSpawner ? transform : null;

            EnemyIdentity spawned = EnemyIdentity.Spawn(enemyPrefab, id, position, facing, parent);
            if (spawned == null)
                return null;

            EnemyBrain brain = spawned.GetComponent<EnemyBrain>();
            if (brain != null)
                brain.SetTerritory(transform, TerritoryRadius);

            EnemyHealth health = spawned.GetComponent<EnemyHealth>();
            // An enemy without EnemyHealth is spawned but not tracked. It never counts toward the
            // population and DespawnAll does not remove it.
            if (health != null)
                _spawned.Add(health);

            EnemyDefinition def = spawned.Definition;
            if (def != null && def.visual.playSpawnAnimation)
                spawned.GetComponent<EnemyController>()?.PlaySpawn();

            return spawned;
        }

        /// <summary>Destrói todos os inimigos desta área. Usado quando a área fica derrotada ou suspensa.</summary>
        public void DespawnAll()
        {
            // Destroy is deferred by Unity, but the list is cleared right away, so AliveCount
            // reads 0 immediately afterwards.
            for (int i = _spawned.Count - 1; i >= 0; i--)
            {
                if (_spawned[i] != null)
                    Destroy(_spawned[i].gameObject);
            }
            _spawned.Clear();
        }

        /// <summary>Tira da lista os que morreram ou foram destruídos.</summary>
        void Prune()
        {
            // Iterating backwards keeps RemoveAt from skipping the next element.
            for (int i = _spawned.Count - 1; i >= 0; i--)
            {
                EnemyHealth health = _spawned[i];
                // An enemy at zero health is dropped even while its object still exists, for
                // example during a death animation, so a replacement can spawn.
                if (health == null || health.CurrentHealth <= 0f)
                    _spawned.RemoveAt(i);
            }
        }

        bool IsActiveForPlayer()
        {
            if (activationRange <= 0f)
                return true;
            if (_player == null)
                _player = GameObject.FindGameObjectWithTag("Player")?.transform;
            if (_player == null)
                return true;
            return HorizontalDistance(_player.position, transform.position) <= activationRange;
        }

        /// <summary>Sorteia o id pelos pesos da tabela. Null se a tabela estiver vazia.</summary>
        string PickEnemy()
        {
            // Example: weights 3 and 1 give a total of 4. A roll of 0, 1 or 2 goes below zero
            // after subtracting 3 and picks the first entry. A roll of 3 reaches 0, then -1 after
            // the second entry, and picks the second.
            int total = 0;
            foreach (SpawnEntry entry in spawnTable)
            {
                if (entry != null && entry.IsValid)
                    total += Mathf.Max(0, entry.weight);
            }
            if (total <= 0)
                return null;

            int roll = Random.Range(0, total);
            foreach (SpawnEntry entry in spawnTable)
            {
                if (entry == null || !entry.IsValid)
                    continue;
                roll -= Mathf.Max(0, entry.weight);
                if (roll < 0)
                    return entry.enemyId;
            }
            return null;
        }

        /// <summary>
        /// Escolhe um ponto da área: entre <see cref="minSpawnDistance"/> e <see cref="radius"/> do centro,
        /// com chão, e a pelo menos <see cref="minDistanceFromPlayer"/> do jogador.
        /// </summary>
        bool TryFindSpawnPoint(out Vector3 position)
        {
            Vector3 origin = transform.position;

            for (int attempt = 0; attempt < positionAttempts; attempt++)
            {
                // The direction comes from a random point in the unit circle, normalized to length
                // 1.
                Vector2 flat = Random.insideUnitCircle.normalized;
                // The square root pushes distances toward the outer rim. Example: u = 0.25 gives
                // 0.5, and with min 1.5 and radius 8 the Lerp gives 4.75.
                float dist = Mathf.Sqrt(Random.Range(0f, 1f));
                dist = Mathf.Lerp(Mathf.Min(minSpawnDistance, radius), radius, dist);
                Vector3 candidate = origin + new Vector3(flat.x, 0f, flat.y) * dist;

                if (!TryResolveGround(candidate, out position))
                    continue;

                // The test uses the resolved ground position, not the raw candidate, and measures
                // horizontally.
                if (minDistanceFromPlayer > 0f && _player != null
                    && HorizontalDistance(position, _player.position) < minDistanceFromPlayer)
                    continue;

                return true;
            }

            // On failure the out value is only the origin and must not be used as a spawn point.
            position = origin;
            return false;
        }

        /// <summary>
        /// Acha o piso onde o candidato cai: pelo grid do jogo quando há um, senão por um raio
        /// para baixo. Sem chão, sem nascimento.
        /// </summary>
        bool TryResolveGround(Vector3 candidate, out Vector3 position)
        {
            if (_grid != null)
            {
                Vector3Int column = _grid.WorldToGrid(candidate);
                // Piso da coluna, recusado se estiver mais de maxSpawnStep blocos acima do candidato.
                if (_grid.TryGetStandableInColumn(column, out Vector3Int cell, 8)
                    && cell.y - column.y <= maxSpawnStep)
                {
                    // The grid path returns the world position of the standable cell itself.
                    position = _grid.GridToWorld(cell);
                    return true;
                }
                position = candidate;
                return false;
            }

            // The ray starts 5 units above the candidate and is 20 long, so it finds surfaces from
            // 5 above to 15 below. It hits every layer and ignores triggers.
            if (Physics.Raycast(candidate + Vector3.up * 5f, Vector3.down, out RaycastHit hit,
                                20f, ~0, QueryTriggerInteraction.Ignore))
            {
                // The small lift keeps the spawn point from sitting exactly on the hit surface.
                position = hit.point + Vector3.up * 0.1f;
                return true;
            }

            position = candidate;
            return false;
        }

        static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            // Height is ignored, so an enemy on a roof directly above the player counts as
            // distance zero.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // ======================================================= editor

        void OnDrawGizmos()
        {
            if (!drawGizmos)
                return;
            // The green ring shows the spawn radius. The orange ring shows the inner zone where
            // nothing spawns.
            DrawCircle(transform.position, radius, new Color(0.2f, 1f, 0.4f, 0.7f));
            if (minSpawnDistance > 0f)
                DrawCircle(transform.position, Mathf.Min(minSpawnDistance, radius),
                           new Color(1f, 0.7f, 0.2f, 0.4f));
        }

        /// <summary>
        /// The blue ring is drawn only when activationRange is above 0. The lines to enemies appear
        /// only in play mode, once _spawned has entries.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            if (activationRange > 0f)
                DrawCircle(transform.position, activationRange, new Color(0.3f, 0.6f, 1f, 0.5f));

            Gizmos.color = new Color(0.2f, 1f, 0.4f, 0.5f);
            foreach (EnemyHealth enemy in _spawned)
            {
                if (enemy != null)
                    Gizmos.DrawLine(transform.position, enemy.transform.position);
            }
        }

        static void DrawCircle(Vector3 center, float circleRadius, Color color)
        {
            Gizmos.color = color;
            const int segments = 48;
            Vector3 prev = center + new Vector3(circleRadius, 0f, 0f);
            // There are 48 segments, and the last angle is exactly 2π, so the circle closes on its
            // starting point.
            for (int i = 1; i <= segments; i++)
            {
                float angle = i / (float)segments * Mathf.PI * 2f;
                Vector3 next = center + new Vector3(Mathf.Cos(angle) * circleRadius, 0f,
                                                    Mathf.Sin(angle) * circleRadius);
                Gizmos.DrawLine(prev, next);
                prev = next;
            }
        }

        /// <summary>Uma linha da tabela: qual inimigo e com que chance.</summary>
        [System.Serializable]
        public class SpawnEntry : ISerializationCallbackReceiver
        {
            [Tooltip("Id do inimigo (ex. goblin, ou meu_mod:dragao).")]
            [ContentId("enemy")]
            public string enemyId = "goblin";

            [Tooltip("Chance relativa. Peso 3 nasce três vezes mais que peso 1. Peso 0 nunca nasce.")]
            [Min(0)]
            public int weight = 1;

            /// <summary>
            /// This reads data saved under the old field name "type".
            /// </summary>
            [SerializeField, HideInInspector, FormerlySerializedAs("type")]
            private EnemyType legacyType = EnemyType.None;

            public bool IsValid => !string.IsNullOrWhiteSpace(enemyId);

            void ISerializationCallbackReceiver.OnBeforeSerialize() { }

            /// <summary>
            /// An old enum value is converted to an id once and then reset to None. The next save
            /// therefore stores only enemyId, and a later load does not overwrite an id edited by
            /// hand.
            /// </summary>
            void ISerializationCallbackReceiver.OnAfterDeserialize()
            {
                if (legacyType == EnemyType.None)
                    return;
                enemyId = LegacyEnemyType.ToId(legacyType);
                legacyType = EnemyType.None;
            }
        }
    }
}
