using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Items.Scripts;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// The town portal: a scroll (<see cref="EffectId"/>) opens a portal where the
    /// player stands, taking them to <see cref="TownScene"/>; the copy of that portal in town
    /// takes them back to where they left.
    /// </summary>
    [DisallowMultipleComponent]
    public class TownPortalSystem : MonoBehaviour
    {
        public const string EffectId = "core:town_portal";
        public const string TownScene = "World";
        /// <summary>Town gameplay spawn (GameplaySpawns transform name) the way back lands on.</summary>
        public const string TownSpawnId = "town_portal";
        /// <summary>Prefab of the vortex portal (Resources path, without extension).</summary>
        public const string PrefabResource = "Portal/TownPortal";

        /// <summary>Distance in front of the player the portal opens.</summary>
        private const float OpenDistance = 1.6f;
        /// <summary>Distance from <see cref="TownSpawnId"/> the return portal is placed (player side).</summary>
        private const float BehindTownSpawn = 1.8f;
        /// <summary>How far in front of the origin portal the player lands.</summary>
        private const float ArrivalStep = 0.6f;
        private const string TravelCaption = "Passing through the portal";

        /// <summary>Where the last arrival portal opens (no save value — a crossing is one moment). Set when stepping into the portal in town.</summary>
        private static Vector3? _arrivalPortal;
        private static float _arrivalYaw;

        private TownPortal _prefab;
        private Transform _player;
        private TownPortal _portal;
        private bool _portalIsTown;
        private IDisposable _loadedSubscription;
        private Func<ItemData, bool> _useScroll;

        public static TownPortalSystem Current { get; private set; }

        /// <summary>
        /// Town is detected by scene name alone.
        /// </summary>
        private bool IsTown => gameObject.scene.name == TownScene;

        /// <summary>Clean slate per run, like every static across scenes here.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _arrivalPortal = null;
            Current = null;
        }

        // -------------------------------------------------------------------------------
        // One system per gameplay scene, spawned watching for scene loads.
        // -------------------------------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void HookScenes()
        {
            // Removing the handler before adding it keeps a single subscription if this hook runs
            // more than once.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            GameplayScene gs = GameplayScene.Current;
            // Only scenes whose GameplayScene lives in them get a system.
            if (gs == null || gs.gameObject.scene != scene) return;
            if (Current != null && Current.gameObject.scene == scene) return;  // Awake already did it
            GameObject go = new GameObject(nameof(TownPortalSystem));
            // A new GameObject lands in the active scene. It is moved so it belongs to, and
            // unloads with, the loaded scene.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, scene);
            go.AddComponent<TownPortalSystem>();
        }

        private void Awake()
        {
            // The last system to wake becomes Current.
            Current = this;
            _prefab = Resources.Load<TownPortal>(PrefabResource);
        }

        private void OnEnable()
        {
            // The delegate is cached so that UnregisterEffect receives the same instance that was
            // registered.
            _useScroll ??= UseScroll;
            ItemUse.RegisterEffect(EffectId, _useScroll);
            // Loading a save can open or remove the portal, so it is shown again from the restored
            // state.
            _loadedSubscription = EventBus.Subscribe<GameLoadedEvent>(_ => Refresh());
        }

        private void OnDisable()
        {
            ItemUse.UnregisterEffect(EffectId, _useScroll);
            _loadedSubscription?.Dispose();
            _loadedSubscription = null;
        }

        private void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        private void Start()
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            _player = player != null ? player.transform : null;
            Refresh();
            // The arrival portal is played after Refresh, so it is independent of the saved portal
            // shown here.
            PlayArrival();
        }

        // -------------------------------------------------------------------------------
        // Casting
        // -------------------------------------------------------------------------------

        private bool UseScroll(ItemData scroll)
        {
            if (BossArenaState.IsLocked)
            {
                Notice("The mist seals this arena. Defeat the boss first.");
                return false;
            }
            if (SceneLoader.IsLoading || _player == null) return false;
            if (IsTown)
            {
                Notice("The scroll's magic only works far from town.");
                return false;
            }
            if (_prefab == null)
            {
                Debug.LogWarning($"[Portal] Prefab Resources/{PrefabResource} não existe. Rode Bread And Blades > Itens > Gerar portal da cidade.");
                Notice("The scroll doesn't respond.");
                return false;
            }

            // On the player's front, stopped by a wall.
            Vector3 front = Vector3.ProjectOnPlane(_player.forward, Vector3.up);
            // This falls back when the player's forward is vertical and has no horizontal part.
            if (front.sqrMagnitude < 0.0001f) front = Vector3.forward;
            front.Normalize();

            const float reach = 2f;
            Vector3 eye = _player.position + Vector3.up;
            float distance = OpenDistance;
            // The cast starts 1 unit above the feet, with radius 0.3 and reach 2. The portal stops
            // 0.4 short of a hit. For example, a wall at 1.0 gives 0.6. Hits closer than 0.9 fall
            // below 0.5 and open the portal on the player.
            if (Physics.SphereCast(eye, 0.3f, front, out RaycastHit hit, reach, ~0, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(0f, hit.distance - 0.4f);
            Vector3 position = distance < 0.5f
                ? _player.position
                : Ground(_player.position + front * distance, _player.position.y);

            // The portal's yaw faces back toward the player.
            float yaw = Quaternion.LookRotation(-front).eulerAngles.y;
            string place = GameplayScene.Current != null ? GameplayScene.Current.LocationName : gameObject.scene.name;
            // State is saved before spawning, so the portal exists in the save even if spawning
            // fails.
            TownPortalState.Open(gameObject.scene.name, position, yaw, place);
            ShowPortal(position, yaw, town: false, instant: false);
            return true;
        }

        // -------------------------------------------------------------------------------
        // Presence
        // -------------------------------------------------------------------------------

        /// <summary>Shows the saved portal here, if it is in this scene; hides any other.</summary>
        public void Refresh()
        {
            if (!TownPortalState.IsOpen)
            {
                HidePortal();
                return;
            }
            if (IsTown)
            {
                // In town the pose comes from the spawn point, not the saved position, which
                // belongs to the origin scene.
                if (TryTownPose(out Vector3 townPosition, out float townYaw))
                    ShowPortal(townPosition, townYaw, town: true, instant: true);
                else
                    HidePortal();
                return;
            }
            if (TownPortalState.Scene == gameObject.scene.name)
            {
                ShowPortal(TownPortalState.Position, TownPortalState.Yaw, town: false, instant: true);
                return;
            }
            HidePortal();
        }

        private void ShowPortal(Vector3 position, float yaw, bool town, bool instant)
        {
            if (_prefab == null) return;
            // Positions within 0.1 units (squared distance under 0.01) count as the same portal.
            if (_portal != null && !_portal.IsClosing && _portalIsTown == town
                && (_portal.transform.position - position).sqrMagnitude < 0.01f)
                return;   // already this portal (Refresh and a cast firing in the same frame)
            HidePortal();
            string prompt = town
                ? (string.IsNullOrEmpty(TownPortalState.Label) ? "Enter the portal" : $"Return to {TownPortalState.Label}")
                : "Return to town";
            // The town copy leads back to the origin. The origin portal leads to town.
            _portal = TownPortal.Spawn(_prefab, position, yaw, prompt, town ? new Action(EnterFromTown) : EnterFromOrigin, instant);
            _portalIsTown = town;
            // Instantiated into the active scene; kept in this system's scene.
            if (_portal != null) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(_portal.gameObject, gameObject.scene);
        }

        private void HidePortal()
        {
            // Close animates the portal and then destroys it. The reference is dropped now so a
            // new portal can replace it.
            if (_portal != null) _portal.Close();
            _portal = null;
        }

        /// <summary>Where the portal stands in town: near the gameplay spawn the player lands on, on its open side.</summary>
        private bool TryTownPose(out Vector3 position, out float yaw)
        {
            // If there is no portal spawn, the "start" spawn is used.
            SpawnPoint spawn = SpawnPoint.Find(TownSpawnId) ?? SpawnPoint.Find("start");
            if (spawn == null) { position = Vector3.zero; yaw = 0f; return false; }
            // The portal stands 1.8 units behind the spawn, against its forward, and takes the
            // spawn's yaw.
            Vector3 toPlayer = Vector3.ProjectOnPlane(spawn.transform.forward, Vector3.up).normalized;
            position = Ground(spawn.transform.position - toPlayer * BehindTownSpawn, spawn.transform.position.y);
            yaw = spawn.transform.eulerAngles.y;
            return true;
        }

        // -------------------------------------------------------------------------------
        // Travel
        // -------------------------------------------------------------------------------

        /// <summary>Fades to town, spawning on its gameplay spawn with the return portal in front of it.</summary>
        private void EnterFromOrigin()
        {
            if (!Application.CanStreamedLevelBeLoaded(TownScene))
            {
                Notice("The portal flickers, but leads nowhere.");
                return;
            }
            Sfx.Play2D("core:portal_enter");
            SceneTravel.Go(TownScene, TownSpawnId, TravelCaption);
        }

        /// <summary>Fades to the portal's own scene, spawning right in front of where the portal stood.</summary>
        private void EnterFromTown()
        {
            // These values are copied because Close below clears the state.
            string scene = TownPortalState.Scene;
            Vector3 position = TownPortalState.Position;
            float yaw = TownPortalState.Yaw;
            string label = TownPortalState.Label;
            if (!Application.CanStreamedLevelBeLoaded(scene))
            {
                TownPortalState.Close();
                Notice("The portal fades into thin air.");
                Refresh();
                return;
            }
            // The portal is closed before travel, so it is used once and does not reappear in the
            // origin scene.
            TownPortalState.Close();
            _arrivalPortal = position;
            _arrivalYaw = yaw;
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Sfx.Play2D("core:portal_enter");
            // The player lands 0.6 units in front of the portal along its yaw.
            if (SceneTravel.GoTo(scene, position + forward * ArrivalStep, yaw, TravelCaption)) return;
            // If travel did not start, the arrival is cancelled and the portal is reopened as it
            // was.
            _arrivalPortal = null;
            TownPortalState.Open(scene, position, yaw, label);
        }

        /// <summary>The portal the player just came out of: shown on arrival, closing shortly after.</summary>
        private void PlayArrival()
        {
            // This static value survives the scene change and is used once, by the first system to
            // Start.
            if (_arrivalPortal == null) return;
            Vector3 position = _arrivalPortal.Value;
            _arrivalPortal = null;
            // With no prompt or callback, this portal cannot be entered. It closes 0.5 seconds
            // after appearing.
            TownPortal portal = TownPortal.Spawn(_prefab, position, _arrivalYaw, null, null, instant: true);
            if (portal == null) return;
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(portal.gameObject, gameObject.scene);
            portal.Close(delay: 0.5f);
        }

        // -------------------------------------------------------------------------------

        /// <summary>Ground under a point.</summary>
        private static Vector3 Ground(Vector3 point, float fallbackY)
        {
            // Ground is searched from 1.5 units above down to 2.5 below the point. On a miss, the
            // point is kept at the fallback height.
            if (Physics.Raycast(point + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point;
            return new Vector3(point.x, fallbackY, point.z);
        }

        private void Notice(string text)
        {
            Vector3 anchor = _player != null ? _player.position + Vector3.up * 2f : transform.position;
            EventBus.Publish(new NoticeEvent(text, anchor));
        }
    }
}
