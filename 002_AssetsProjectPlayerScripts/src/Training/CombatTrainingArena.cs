/*
 * Runs repeatable practice fights: it spawns enemies around a center point and holds them inert
 * while an optional intro plays, then releases them and watches for every foe dying or the hero
 * falling. OpenSetup raises a one-shot setup flag that other code polls through
 * ConsumeSetupRequest. BeginFight spawns the foes and either passes a TrainingIntro to the static
 * IntroPlayer hook or calls StartBattle directly. Update, or the hero's TrainingDefeated callback,
 * reaches Finish, which counts wins and losses, keeps best times per fight key, and after a delay
 * exposes a TrainingResult through ConsumeResult. EndFight tears a fight down without any result,
 * and between fights the arena also swaps the hero's equipment and build; TrainingArenaExit
 * separately asks CombatTraining to leave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Core.Scripts.Stats;
using Assets.Project.Enemies.Scripts;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Enemies.Scripts.Setup;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Training
{
    [DisallowMultipleComponent]
    public sealed class CombatTrainingArena : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Sentinel EnemyId: each foe's id is drawn at random from TrainingRoster.Monsters()
        /// instead of one fixed id being used.
        /// </summary>
        public const string MixedHorde = "@mixed";
        /// <summary>
        /// Seconds between Finish and the result becoming readable through ConsumeResult; a win
        /// waits longer than a loss.
        /// </summary>
        public const float ResultDelayWon = 2.2f;
        public const float ResultDelayLost = 1.3f;

        /// <summary>
        /// Optional intro hook. Returning true means it took over and must invoke
        /// TrainingIntro.Done to start the battle; if it is unset, returns false or throws,
        /// BeginFight starts the battle at once.
        /// </summary>
        public static Func<TrainingIntro, bool> IntroPlayer;

        public static readonly int[] HordeSizes = { 3, 5, 8 };

        [Tooltip("Raio (m) da roda em que a horda nasce em volta do centro.")]
        [SerializeField, Min(0.5f)] private float hordeRadius = 3.5f;
        [Tooltip("Território (m) dos inimigos em volta do centro: a arena inteira.")]
        [SerializeField, Min(2f)] private float territoryRadius = 30f;
        [SerializeField, Min(1f)] private float interactionRadius = 2.4f;
        [Tooltip("Prefab genérico de inimigo. Vazio = o do EnemyDatabase.")]
        [SerializeField] private GameObject enemyPrefab;
        [Tooltip("Onde os inimigos nascem (o meio da arena). Vazio = 8 m à frente do quadro.")]
        [SerializeField] private Transform fightCenter;
        [Tooltip("Onde o herói fica no começo de cada luta (vazio = o ponto de partida da cena).")]
        [SerializeField] private Transform heroMark;

        /// <summary>
        /// _current is null between fights; _last survives Finish and EndFight so Repeat can
        /// restart the same fight.
        /// </summary>
        private TrainingFight _current;
        private TrainingFight _last;
        /// <summary>
        /// True from spawning until StartBattle; while set, Update skips the win check, so held
        /// foes cannot end the fight during the intro.
        /// </summary>
        private bool _introRunning;
        private bool _setupPending;
        private TrainingResult _pendingResult;
        private float _startedAt;
        private PlayerStats _hero;
        private Coroutine _resultRoutine;
        private readonly List<EnemyHealth> _foes = new List<EnemyHealth>();
        /// <summary>
        /// Fastest winning time in seconds per TrainingFight.Key, kept only for this component's
        /// lifetime.
        /// </summary>
        private readonly Dictionary<string, float> _best = new Dictionary<string, float>();

        public static CombatTrainingArena Current { get; private set; }

        public bool Fighting => _current != null;
        public TrainingFight LastFight => _last;
        public int Wins { get; private set; }
        public int Losses { get; private set; }
        /// <summary>
        /// When set, a hero defeat during a fight restores full health instead of ending the fight
        /// as a loss.
        /// </summary>
        public bool Unfallen { get; set; }

        public Vector3 HeroMark => heroMark != null ? heroMark.position : transform.position;

        /// <summary>
        /// Without a fightCenter, foes gather 8 m along the arena's forward axis.
        /// </summary>
        public Vector3 Center => fightCenter != null
            ? fightCenter.position
            : transform.position + transform.forward * 8f;

        public Transform Transform => transform;
        public float InteractionRadius => interactionRadius;
        public bool CanInteract() => !Fighting;
        public string GetPromptText() => "Prepare a fight";
        public void Configure(GameObject prefab, Transform center, Transform hero) { enemyPrefab = prefab; fightCenter = center; heroMark = hero; }

        private void Awake()
        {
            // Registers globally; OnDestroy undoes each registration only if it still points at
            // this arena.
            Current = this;
            CombatTraining.AllTechniques = CombatTraining.UnlockAll;
            CombatTraining.OpenMenu = OpenSetup;
        }

        private void Start() => StartCoroutine(Arrive());

        private void OnDestroy()
        {
            if (Current == this) Current = null;
            // Delegates compare equal when target and method match, so a menu opener installed by
            // another arena is left in place.
            if (CombatTraining.OpenMenu == (Action)OpenSetup) CombatTraining.OpenMenu = null;
            CombatTraining.AllTechniques = false;
            if (_hero != null) _hero.TrainingDefeated = null;
            MusicPlayer.ReleaseBattle(this);
        }

        private IEnumerator Arrive()
        {
            // Waits one frame, then until a hero exists and no scene load runs, then one more
            // frame before moving the hero.
            yield return null;
            while (PlayerStats.Active == null || SceneLoader.IsLoading) yield return null;
            yield return null;
            _hero = PlayerStats.Active;
            PlaceHero();
            OpenSetup();
        }

        public bool Interact()
        {
            // Always returns false; it only raises the setup request and refuses while a window is
            // open or a fight runs.
            if (GameUi.IsWindowOpen || Fighting) return false;
            OpenSetup();
            return false;
        }

        public void OpenSetup()
        {
            if (Cutscene.IsPlaying) return;
            // Opening setup mid-fight cancels the fight quietly and drops any pending or scheduled
            // result.
            if (Fighting) EndFight(true);
            CancelResult();
            if (_hero == null) _hero = PlayerStats.Active;
            if (_hero != null) { Recover(); PlaceHero(); }
            _setupPending = true;
        }

        public bool ConsumeSetupRequest()
        {
            // One-shot: true once per OpenSetup call, then false until the next one.
            if (!_setupPending) return false;
            _setupPending = false;
            return true;
        }

        public TrainingResult ConsumeResult()
        {
            // Null until ShowResultLater delivers a result; reading it clears it.
            TrainingResult result = _pendingResult;
            _pendingResult = null;
            return result;
        }

        private void Update()
        {
            if (_current == null || _introRunning) return;
            // Prunes destroyed or dead foes each frame; an empty list is a win. Finish nulls
            // _current, so it runs once.
            _foes.RemoveAll(h => h == null || h.CurrentHealth <= 0f);
            if (_foes.Count == 0) Finish(true);
        }

        public bool BeginFight(TrainingFight fight)
        {
            _hero = PlayerStats.Active;
            // Fails without a hero or fight, or during a cutscene; a running fight is replaced
            // without notice.
            if (_hero == null || fight == null || Cutscene.IsPlaying) return false;
            if (Fighting) EndFight(true);
            CancelResult();
            ClearFoes();
            // The serialized prefab wins; otherwise EnemyCatalog.GenericPrefab, and with neither
            // no fight starts.
            GameObject prefab = enemyPrefab != null ? enemyPrefab : EnemyCatalog.GenericPrefab;
            if (prefab == null) { Notice("No enemy prefab in this scene."); return false; }
            Recover();
            PlaceHero();
            Vector3 center = Center;
            Vector3 heroAt = _hero.transform.position;
            List<TrainingRoster.Foe> monsters = fight.EnemyId == MixedHorde ? TrainingRoster.Monsters() : null;
            if (monsters != null && monsters.Count == 0) { Notice("Nobody answered the call."); return false; }
            List<EnemyIdentity> started = new List<EnemyIdentity>();
            for (int i = 0; i < fight.Count; i++)
            {
                // Random.Range with ints excludes the upper bound, so the index stays within the
                // roster.
                string enemyId = monsters != null ? monsters[UnityEngine.Random.Range(0, monsters.Count)].Id : fight.EnemyId;
                // A single foe stands on the center; larger groups are spread on a ring of
                // hordeRadius.
                Vector3 at = center + (fight.Count == 1 ? Vector3.zero : RingOffset(i, fight.Count));
                Vector3 face = heroAt - at;
                face.y = 0f;
                // Foes face the hero on the ground plane; within 0.1 m (squared distance 0.01) the
                // facing falls back to identity.
                EnemyIdentity identity = EnemyIdentity.Spawn(prefab, enemyId,
                    at, face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face) : Quaternion.identity, transform);
                // Failed spawns and ones without EnemyHealth are skipped; the child sweep in
                // ClearFoes still removes any EnemyIdentity left under the arena.
                if (identity == null) continue;
                identity.GetComponent<EnemyBrain>()?.SetTerritory(fightCenter != null ? fightCenter : transform, territoryRadius);
                EnemyHealth foe = identity.GetComponent<EnemyHealth>();
                if (foe == null) continue;
                // Foes give no rewards and stay protected with brains off until StartBattle
                // releases them.
                foe.NoRewards = true;
                Hold(foe);
                _foes.Add(foe);
                started.Add(identity);
                if (identity.Definition != null && identity.Definition.visual.playSpawnAnimation)
                    identity.GetComponent<EnemyController>()?.PlaySpawn();
            }
            // Every spawn may have been skipped, in which case no fight is recorded.
            if (_foes.Count == 0) { Notice("Nobody answered the call."); return false; }
            _current = fight;
            _last = fight;
            _introRunning = true;
            string theme = MusicFor(fight, started);
            if (!string.IsNullOrEmpty(theme)) MusicPlayer.HoldBattle(this, theme);
            TrainingIntro intro = new TrainingIntro
            {
                Arena = this,
                Fight = fight,
                Foes = started,
                Center = center,
                HeroAt = heroAt,
                HeroYaw = _hero.transform.eulerAngles.y,
                Done = StartBattle,
            };
            // An exception in the hook is logged and treated as unhandled, so the battle still
            // starts.
            bool handled = false;
            try { handled = IntroPlayer != null && IntroPlayer(intro); }
            catch (Exception exception) { Debug.LogException(exception); }
            if (!handled) StartBattle();
            return true;
        }

        public bool Repeat()
        {
            // False when no fight has been started yet; otherwise the same TrainingFight object is
            // reused.
            return _last != null && BeginFight(_last);
        }

        private static string MusicFor(TrainingFight fight, List<EnemyIdentity> foes)
        {
            // The first boss foe with its own music wins; otherwise non-boss fights get the
            // default theme and boss fights get none.
            foreach (EnemyIdentity foe in foes)
            {
                EnemyDefinition.BossSettings boss = foe != null ? foe.Definition?.boss : null;
                if (boss != null && boss.IsBoss && !string.IsNullOrEmpty(boss.music)) return boss.music;
            }
            return fight.Boss ? null : "core:iron_march_theme";
        }

        private void StartBattle()
        {
            // Done may arrive after the fight ended or more than once; this guard lets the battle
            // start only once per fight.
            if (_current == null || !_introRunning) return;
            _introRunning = false;
            _startedAt = Time.time;
            if (_hero == null) _hero = PlayerStats.Active;
            // Defeat is routed to the arena only while a battle runs; Finish and EndFight clear it
            // again.
            if (_hero != null) _hero.TrainingDefeated = OnHeroDefeated;
            foreach (EnemyHealth foe in _foes)
            {
                if (foe == null) continue;
                foe.EncounterProtected = false;
                if (_current.Boss) foe.GetComponent<EnemyController>()?.PlayAction("Empty", 0.15f);
                EnemyBrain brain = foe.GetComponent<EnemyBrain>();
                if (brain != null) brain.enabled = true;
                BossHealthBarTarget bar = foe.GetComponent<BossHealthBarTarget>();
                if (bar != null && bar.enabled) bar.EncounterActive = true;
            }
            // Alerting is deferred one frame after the brains are enabled and is skipped if the
            // fight ended in between.
            StartCoroutine(AlertNextFrame());
            Notice(_current.Boss || _foes.Count == 1 ? "Fight!" : $"Fight! {_foes.Count} enemies");
        }

        private Vector3 RingOffset(int index, int count)
        {
            // Half-step offset, e.g. count 4, index 0: angle = 0.5 / 4 × 2π = π/4, giving about
            // (2.47, 0, 2.47) at radius 3.5, so no foe sits on the +Z axis.
            float angle = (index + 0.5f) / count * Mathf.PI * 2f;
            return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * hordeRadius;
        }

        private IEnumerator AlertNextFrame()
        {
            yield return null;
            if (_hero == null || _current == null) yield break;
            foreach (EnemyHealth foe in _foes)
                if (foe != null) foe.GetComponent<EnemyBrain>()?.OnAlerted(_hero.transform.position);
        }

        private static void Hold(EnemyHealth foe)
        {
            // Freezes a foe: damage protection on, brain off, movement stopped, boss bar inactive.
            if (foe == null) return;
            foe.EncounterProtected = true;
            EnemyBrain brain = foe.GetComponent<EnemyBrain>();
            if (brain != null) brain.enabled = false;
            foe.GetComponent<EnemyController>()?.StopMovement();
            BossHealthBarTarget bar = foe.GetComponent<BossHealthBarTarget>();
            if (bar != null) bar.EncounterActive = false;
        }

        private static void Stand(EnemyHealth foe)
        {
            // Used on survivors after Finish, so they stay frozen while the result shows.
            Hold(foe);
            foe?.GetComponent<EnemyController>()?.PlayAction("Empty", 0.1f);
        }

        private void OnHeroDefeated()
        {
            if (_hero == null) return;
            // With Unfallen the fight goes on and the hero is healed to full.
            if (Unfallen) { _hero.currentHealth = _hero.MaxHealth; return; }
            Finish(false);
        }

        private void Finish(bool won)
        {
            if (_current == null) return;
            TrainingFight fight = _current;
            _current = null;
            _introRunning = false;
            // Time counts from StartBattle, so the intro is excluded.
            float seconds = Time.time - _startedAt;
            if (_hero != null) _hero.TrainingDefeated = null;
            TrainingResult result = new TrainingResult { Fight = fight, Won = won, Seconds = seconds };
            if (_hero != null)
                result.HeroHealthLeft = _hero.MaxHealth > 0f ? Mathf.Clamp01(_hero.CurrentHealth / _hero.MaxHealth) : 0f;
            float left = 0f, total = 0f;
            foreach (EnemyHealth foe in _foes)
            {
                // Survivors are counted and frozen. Example: survivors at 30/100 and 20/50 give
                // left 50, total 150, FoesHealthLeft 0.33 on a loss.
                if (foe == null || foe.CurrentHealth <= 0f) continue;
                result.FoesLeft++;
                left += foe.CurrentHealth;
                total += foe.MaxHealth;
                Stand(foe);
            }
            if (!won && total > 0f) result.FoesHealthLeft = Mathf.Clamp01(left / total);
            if (won)
            {
                Wins++;
                // New best when no time is known for this key or the new one is faster; only wins
                // are timed.
                result.NewBest = !_best.TryGetValue(fight.Key, out float known) || seconds < known;
                if (result.NewBest) _best[fight.Key] = seconds;
            }
            else Losses++;
            // 0 when this key has never been won.
            result.BestSeconds = _best.TryGetValue(fight.Key, out float bestNow) ? bestNow : 0f;
            result.Wins = Wins;
            result.Losses = Losses;
            Recover();
            MusicPlayer.ReleaseBattle(this);
            Notice(won ? $"Victory! {FormatTime(seconds)}" : "Defeated.");
            // Drops any older scheduled result before scheduling this one.
            CancelResult();
            _resultRoutine = StartCoroutine(ShowResultLater(result, won ? ResultDelayWon : ResultDelayLost));
        }

        private IEnumerator ShowResultLater(TrainingResult result, float delay)
        {
            yield return new WaitForSeconds(delay);
            _resultRoutine = null;
            // Heals the hero again once the result is due, after the post-fight delay.
            Recover();
            _pendingResult = result;
        }

        private void CancelResult()
        {
            if (_resultRoutine != null) StopCoroutine(_resultRoutine);
            _resultRoutine = null;
            _pendingResult = null;
        }

        public void EndFight(bool quiet = false)
        {
            // Unlike Finish, counts no win or loss, destroys foes and produces no result.
            if (_current == null) return;
            _current = null;
            _introRunning = false;
            if (_hero != null) _hero.TrainingDefeated = null;
            ClearFoes();
            Recover();
            MusicPlayer.ReleaseBattle(this);
            if (!quiet) Notice("The fight is over.");
        }

        private void ClearFoes()
        {
            foreach (EnemyHealth foe in _foes)
            {
                if (foe == null) continue;
                // Deactivated first so foes vanish now, since Destroy only takes effect at the end
                // of the frame.
                foe.EncounterProtected = true;
                foe.gameObject.SetActive(false);
                Destroy(foe.gameObject);
            }
            _foes.Clear();
            // Catches enemies under the arena that never made it into _foes.
            foreach (EnemyIdentity leftover in GetComponentsInChildren<EnemyIdentity>(true))
                if (leftover != null) Destroy(leftover.gameObject);
        }

        private void Recover()
        {
            // Revives the hero and clears hazard, poison, frost and any lock-on.
            if (_hero == null) _hero = PlayerStats.Active;
            if (_hero == null) return;
            _hero.Revive();
            _hero.GetComponent<PlayerHazardEffects>()?.Clear();
            _hero.GetComponent<PlayerPoison>()?.Clear();
            _hero.GetComponent<PlayerFrost>()?.Clear();
            _hero.GetComponent<LockOnSystem>()?.ClearLock();
        }

        public void PlaceHero()
        {
            if (_hero == null) _hero = PlayerStats.Active;
            if (_hero == null) return;
            // Prefers heroMark, then the scene's "start" spawn point, else leaves the hero where
            // it stands.
            Vector3 at = heroMark != null
                ? heroMark.position
                : SpawnPoint.Find("start") is SpawnPoint spot
                    ? spot.transform.position
                    : _hero.transform.position;
            Vector3 face = Center - at;
            face.y = 0f;
            CharacterController controller = _hero.GetComponent<CharacterController>();
            bool wasOn = controller != null && controller.enabled;
            // The CharacterController is turned off for the teleport and restored only if it was
            // on; SyncTransforms pushes the move to physics at once.
            if (wasOn) controller.enabled = false;
            _hero.transform.SetPositionAndRotation(at, face.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(face) : _hero.transform.rotation);
            if (wasOn) controller.enabled = true;
            Physics.SyncTransforms();
            _hero.GetComponent<CameraBoom>()?.SnapBehindHero();
        }

        public static string FormatTime(float seconds)
        {
            // Rounds to whole seconds, e.g. 125.6 → 126 → "2:06"; negative times show "0:00".
            int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return $"{total / 60}:{total % 60:00}";
        }

        private void Notice(string text)
        {
            Vector3 at = _hero != null ? _hero.transform.position : transform.position;
            EventBus.Publish(new NoticeEvent(text, at + Vector3.up * 1.6f));
        }

        public static ItemData Equipped(EquipmentSlot slot)
        {
            EquipmentContainer equipment = InventoryManager.Instance != null ? InventoryManager.Instance.Equipment : null;
            return equipment?.GetEquippedItem(slot)?.data;
        }

        /// <summary>
        /// Returns null on success or a message explaining the refusal, and heals the hero after a
        /// change.
        /// </summary>
        public string SetEquipment(EquipmentSlot slot, ItemData data)
        {
            InventoryManager manager = InventoryManager.Instance;
            EquipmentContainer equipment = manager != null ? manager.Equipment : null;
            if (equipment == null) return "No equipment here.";
            switch (slot)
            {
                case EquipmentSlot.RightHand:
                    // Setting the right hand also clears ranged weapon and ammunition, even when
                    // data is null.
                    foreach (EquipmentSlot other in new[] { EquipmentSlot.RightHand, EquipmentSlot.RangedWeapon, EquipmentSlot.Ammunition })
                        equipment.UnequipItem(other);
                    ItemData leftGrip = Equipped(EquipmentSlot.LeftHand);
                    // The left hand is emptied for a two-handed weapon, or when it holds an
                    // off-hand weapon the new item isn't.
                    if (leftGrip != null && data != null && (data.RequiresBothHands
                        || (leftGrip.IsOffHandWeapon && !data.IsOffHandWeapon)))
                        equipment.UnequipItem(EquipmentSlot.LeftHand);
                    if (data != null)
                    {
                        if (!equipment.RestoreItemInSlot(new Item(data, 1), EquipmentSlot.RightHand))
                            return "That weapon doesn't fit in your hand.";
                        GiveAmmo(manager, data);
                    }
                    break;
                case EquipmentSlot.LeftHand:
                    ItemData rightGrip = Equipped(EquipmentSlot.RightHand);
                    // A two-handed right-hand weapon blocks equipping the left hand but not
                    // emptying it.
                    if (data != null && rightGrip != null && rightGrip.RequiresBothHands)
                        return "Both paws are on the weapon.";
                    equipment.UnequipItem(EquipmentSlot.LeftHand);
                    if (data != null && !equipment.RestoreItemInSlot(new Item(data, 1), EquipmentSlot.LeftHand))
                        return "That doesn't fit in your left paw.";
                    break;
                default:
                    equipment.UnequipItem(slot);
                    if (data != null && !equipment.RestoreItemInSlot(new Item(data, 1), slot))
                        return "That doesn't fit.";
                    break;
            }
            Recover();
            return null;
        }

        private static void GiveAmmo(InventoryManager manager, ItemData weapon)
        {
            // Only ranged weapons with an ammunition id get ammo: one full stack, at least 1.
            if (weapon.weaponCategory != WeaponCategory.RangedWeapon || string.IsNullOrEmpty(weapon.ammunitionId)) return;
            ItemData ammo = ItemCatalog.Find(weapon.ammunitionId);
            if (ammo == null) return;
            manager.GiveToPlayer(new Item(ammo, Mathf.Max(1, ammo.maxStackSize)));
        }

        public void ApplyBuild(int level, AttributeValues attributes)
        {
            if (_hero == null) _hero = PlayerStats.Active;
            if (_hero == null) return;
            // The build is applied via PlayerStats.ApplyTrainingBuild, then hazard effects are
            // cleared.
            _hero.ApplyTrainingBuild(level, attributes);
            _hero.GetComponent<PlayerHazardEffects>()?.Clear();
        }

        public bool LeaveHall()
        {
            // Ends any fight quietly and drops pending results before asking CombatTraining to
            // leave.
            if (Fighting) EndFight(true);
            CancelResult();
            return CombatTraining.Leave();
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider))]
    public sealed class TrainingArenaExit : MonoBehaviour, IInteractable
    {
        [SerializeField, Min(0.5f)] private float interactionRadius = 2.2f;

        public Transform Transform => transform;
        public float InteractionRadius => interactionRadius;
        /// <summary>
        /// Only offered while CombatTraining reports the hero is in the arena.
        /// </summary>
        public bool CanInteract() => CombatTraining.InArena;
        public string GetPromptText() => "Leave the training hall";

        public bool Interact()
        {
            if (GameUi.IsWindowOpen) return false;
            if (CombatTraining.Leave())
                Project.Core.Scripts.Audio.Sfx.Play2D("core:stairs_up");
            return false;
        }
    }

    public sealed class TrainingFight
    {
        public string EnemyId;
        public bool Boss;
        public string Name;
        public int Count = 1;
        public string Key => $"{EnemyId}#{Count}";
    }

    /// <summary>
    /// Health fields are fractions from 0 to 1; FoesHealthLeft is set only on a loss, and
    /// BestSeconds is 0 with no recorded win.
    /// </summary>
    public sealed class TrainingResult
    {
        public TrainingFight Fight;
        public bool Won;
        public float Seconds;
        public float HeroHealthLeft;
        public float FoesHealthLeft;
        public int FoesLeft;
        public float BestSeconds;
        public bool NewBest;
        public int Wins;
        public int Losses;
    }

    /// <summary>
    /// Data passed to IntroPlayer; Done must be invoked once the intro ends to release the held
    /// foes.
    /// </summary>
    public sealed class TrainingIntro
    {
        public CombatTrainingArena Arena;
        public TrainingFight Fight;
        public IReadOnlyList<EnemyIdentity> Foes;
        public Vector3 Center;
        public Vector3 HeroAt;
        public float HeroYaw;
        public Action Done;
    }
}
