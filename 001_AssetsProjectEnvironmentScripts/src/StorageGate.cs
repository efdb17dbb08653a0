using System.Collections;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Haptics;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A world gate that opens when its storage keys are all 1 and lets the player past.
    /// It reads only the world scope. It animates from its closed transform to its open
    /// transform; an open scale of zero makes it vanish, and its renderers and colliders
    /// switch off when it's done. A live change animates, a load snaps.
    /// </summary>
    [DisallowMultipleComponent]
    public class StorageGate : MonoBehaviour
    {
        /// <summary>
        /// The gate watches this key and extraKeys together, and all must be 1 to open. They are
        /// merged and normalized into _keys once, in Awake, so changing them later does not change
        /// which keys the gate watches.
        /// </summary>
        [Tooltip("Chave da storage do mundo que abre (=1). Ex.: core:catacomb/executioner_defeated")]
        [SerializeField]
        private string storageKey = "";

        [Tooltip("Outras chaves que também precisam valer 1 (todas juntas abrem).")]
        [SerializeField]
        private string[] extraKeys = new string[0];

        [Tooltip("Deslocamento (local) da grade aberta.")]
        [SerializeField]
        private Vector3 openOffset = new Vector3(0f, 3.6f, 0f);

        [Tooltip("Giro (graus, local) quando aberta.")]
        [SerializeField]
        private Vector3 openEuler = Vector3.zero;

        [Tooltip("Escala (multiplica) quando aberta; zero = some (colisores e malhas desligam no fim).")]
        [SerializeField]
        private Vector3 openScale = Vector3.one;

        [SerializeField]
        [Min(0.05f)]
        private float openTime = 2.2f;

        [SerializeField]
        private string openSound = "core:gate_raise";

        [Tooltip("Tempo para fechar de novo quando a chave volta a 0 (s).")]
        [SerializeField]
        [Min(0.05f)]
        private float closeTime = 0.45f;

        [SerializeField]
        private string closeSound = "core:gate_slam";

        [Tooltip("Aviso quando abre ao vivo (vazio = sem aviso).")]
        [SerializeField]
        private string openMessage = "";

        [Header("Grade pesada")]
        [Tooltip("Ao abrir ao vivo, tudo treme, um ronco grave corre pela pedra e cai pó do teto (em volta do herói e da grade).")]
        [SerializeField]
        private bool heavy;

        [Tooltip("Altura do teto (m) de onde o pó cai.")]
        [SerializeField]
        private float ceilingHeight = 3.2f;

        /// <summary>
        /// The closed transform is captured in Awake, and every pose is built from it. Apply(0)
        /// always returns the gate exactly here.
        /// </summary>
        private Vector3    _closedPosition;
        private Quaternion _closedRotation;
        private Vector3    _closedScale;
        private bool       _open;
        private float      _linear;
        /// <summary>
        /// This is raw progress, 0 closed and 1 open, before any easing. Set snaps it to an end,
        /// and Update moves it toward one.
        /// </summary>
        private bool       _animating;
        private bool       _partsVisible = true;
        private float      _scriptedTime = 1f;
        private string[]   _keys;
        private System.IDisposable _changedSubscription;
        private System.IDisposable _loadedSubscription;
        private bool       _scripted;
        private bool       _closedOverride;

        /// <summary>Whether the gate is open.</summary>
        public bool IsOpen => _open;

        /// <summary>Holds the gate closed no matter what its storage keys say, until set back.</summary>
        public void SetClosedOverride(bool value)
        {
            // Refresh snaps without animating, so turning the override on shuts the gate at once,
            // even mid-move.
            _closedOverride = value;
            Refresh();
        }

        /// <summary>Open offset in world space, in case a collider needs to follow it.</summary>
        public Vector3 OpenOffsetWorld => transform.parent != null
            ? transform.parent.TransformVector(openOffset)
            : openOffset;

        /// <summary>Whether a storage key drives this gate.</summary>
        public bool Uses(string key) => _keys != null && StorageKeys.Contains(_keys, key);

        /// <summary>
        /// Move along the gate's own track, from wherever it stands, for `seconds`, eased in and out.
        /// Storage still decides the end: open when its keys are all set, or the reverse when inverted.
        /// </summary>
        /// <param name="inverted">True moves it away when its keys are set.</param>
        /// <param name="seconds">How long the trip takes.</param>
        /// <param name="sound">Played on the move, nothing when empty.</param>
        public void ScriptedMove(bool inverted, float seconds, string sound = null)
        {
            // Without keys, AllSet of an empty list is true, so the gate would open. Doing nothing
            // leaves it where it stands.
            if (_keys == null || _keys.Length == 0) return;

            bool set = StorageKeys.AllSet(_keys);
            // The override beats inversion too: an overridden gate always heads closed.
            _open = !_closedOverride && (inverted ? !set : set);
            _scripted = true;
            // The floor of 0.05 s keeps Time.deltaTime / _scriptedTime finite, so a zero or
            // negative duration cannot divide by zero.
            _scriptedTime = Mathf.Max(0.05f, seconds);
            _animating = true;
            ShowParts(true);
            if (!string.IsNullOrEmpty(sound))
                Sfx.Play(sound, transform.position + Vector3.up * 1.5f);
        }

        /// <summary>Put a gate back where storage has it, with no animation.</summary>
        public void SnapToSavedState() => Refresh();

        /// <summary>
        /// True when the gate's open transform shrinks it to nothing: an open-then-vanish gate. A gate that only slides
        /// or turns keeps scale 1, so it reads false.
        /// </summary>
        private bool Vanishes => openScale.sqrMagnitude < 0.0001f;

        /// <summary>
        /// Set both the lone key and the offset in one call, for a gate that only slides open.
        /// </summary>
        public void Configure(string key, Vector3 offset, string message = null)
            => Configure(new[] { key }, offset, Vector3.zero, Vector3.one, message, null, 0f, 0f);

        /// <summary>
        /// Configure keys, the open transform and, optionally, a line, sound, open time and close time. A null sound and
        /// times of zero keep their Inspector values.
        /// </summary>
        public void Configure(string[] keys, Vector3 offset, Vector3 euler, Vector3 scale,
            string message = null, string sound = null, float time = 0f, float closing = 0f)
        {
            // The first key becomes storageKey and the rest become extras. For example,
            // {"a","b","c"} gives storageKey "a" and extras {"b","c"}. Null entries turn into "",
            // which Normalize later drops.
            storageKey = (keys == null || keys.Length == 0) ? "" : (keys[0] ?? "");
            extraKeys = new string[Mathf.Max(0, (keys == null ? 0 : keys.Length) - 1)];
            if (keys != null)
                for (int i = 1; i < keys.Length; i++) extraKeys[i - 1] = keys[i] ?? "";
            openOffset = offset;
            openEuler = euler;
            openScale = scale;
            openMessage = message ?? "";
            if (sound != null) openSound = sound;
            if (time > 0f) openTime = time;
            if (closing > 0f) closeTime = closing;
        }

        /// <summary>
        /// Grade pesada ou não, e até onde o pó sobe (no mínimo 1,5 m).
        /// </summary>
        public void SetHeavy(bool value, float ceiling)
        {
            heavy = value;
            // Example: a ceiling of 0.8 stores 1.5.
            ceilingHeight = Mathf.Max(1.5f, ceiling);
        }

        private void Awake()
        {
            // This runs before Start's Refresh applies any pose, so the captured values are the
            // authored, closed ones.
            _closedPosition = transform.localPosition;
            _closedRotation = transform.localRotation;
            _closedScale = transform.localScale;
            var merged = new string[extraKeys.Length + 1];
            merged[0] = storageKey;
            System.Array.Copy(extraKeys, 0, merged, 1, extraKeys.Length);
            _keys = StorageKeys.Normalize(merged);
        }

        private void OnEnable()
        {
            // With no valid keys the gate subscribes to nothing. Refresh returns early too, so it
            // keeps its authored transform.
            if (_keys == null || _keys.Length == 0)
            {
                return;
            }

            _changedSubscription = EventBus.Subscribe<StorageChangedEvent>(OnStorageChanged);
            _loadedSubscription = EventBus.Subscribe<GameLoadedEvent>(_ => Refresh());
        }

        private void OnDisable()
        {
            _changedSubscription?.Dispose();
            _loadedSubscription?.Dispose();
            _changedSubscription = null;
            _loadedSubscription = null;
        }

        private void Start()
        {
            Refresh();
        }

        private void OnStorageChanged(StorageChangedEvent e)
        {
            // Unity's overloaded == reports a destroyed component as null. Only world-scope
            // changes to a watched key go on.
            if (this == null || e.Scope != StorageScope.World || !StorageKeys.Contains(_keys, e.Key))
            {
                return;
            }

            // The decision is compared with _open, so a repeated event with the same outcome
            // neither restarts the animation nor replays the sound. Clearing _scripted makes a
            // live change use openTime/closeTime and their curves, carrying on from the current
            // _linear.
            bool shouldBeOpen = !_closedOverride && StorageKeys.AllSet(_keys);
            _scripted = false;
            if (shouldBeOpen && !_open)
            {
                Open();
            }
            else if (!shouldBeOpen && _open)
            {
                Close();
            }
        }

        private void Refresh()
        {
            if (this == null || _keys == null || _keys.Length == 0)
            {
                return;
            }

            // A load or Start always snaps: no sound, message or quake.
            Set(!_closedOverride && StorageKeys.AllSet(_keys));
        }

        private void Set(bool open)
        {
            _scripted = false;
            _open = open;
            _animating = false;
            // Keeping _linear at the end value lets the next live move start from the pose just
            // shown.
            _linear = open ? 1f : 0f;
            Apply(_linear);
        }

        private void Open()
        {
            _open = true;
            _animating = true;
            // An open-then-vanish gate can still be hidden from the last load or save:
            // this open has to make it show again before the animation runs.
            ShowParts(true);
            // A heavy gate plays its own rise sound inside Quake, and openSound is not played.
            if (heavy)
            {
                Quake();
            }
            else
            {
                Sfx.Play(openSound, transform.position + Vector3.up * 1.5f);
            }

            if (!string.IsNullOrEmpty(openMessage))
            {
                EventBus.Publish(new NoticeEvent(openMessage, transform.position + Vector3.up * 1.2f));
            }
        }

        /// <summary>
        /// The camera shake, a grating rumble over <c>openTime</c>, dust falling around the gate and the hero,
        /// and one answering thud when it settles. Only when opened live: on a reload there is nothing to reveal.
        /// </summary>
        private void Quake()
        {
            Vector3 at = transform.position;

            // Centred on the grate: it is loudest at the wall where it rose.
            Sfx.Play("core:heavy_grate_rise", at + Vector3.up * 1.5f);

            // The same rumble from the player's side too, once it is far enough that `at + 1.5` has stopped being the source.
            Assets.Project.Player.Scripts.Movement.ThirdPersonController hero = Object.FindFirstObjectByType<Assets.Project.Player.Scripts.Movement.ThirdPersonController>();
            // The second source is used only beyond 14 m, and it sits 6 m from the hero toward the
            // gate. Example: with the gate 20 m away, it plays 14 m short of the gate.
            if (hero != null)
            {
                Vector3 towards = at - hero.transform.position;
                if (towards.magnitude > 14f)
                    Sfx.Play("core:heavy_grate_rise",
                        hero.transform.position + Vector3.up * 1.5f + towards.normalized * 6f, 0.7f);
            }
            // The coroutine belongs to this component, so deactivating the gate's GameObject stops
            // the shaking.
            StartCoroutine(Shaking(hero != null ? hero.transform : null));
        }

        private IEnumerator Shaking(Transform hero)
        {
            Rumble.Play(Rumble.Slam);
            CameraShakeAdd(0.75f);

            // The first fall of dust: over the grate and, wider, over the hero.
            StoryFx.CeilingDust(transform.position, 1.6f, ceilingHeight, false);
            if (hero != null)
                StoryFx.CeilingDust(hero.position, 2.2f, ceilingHeight, false);

            // Time is counted in fixed 0.45 s steps rather than measured. With openTime 2.2 the
            // limit is 2.6, so there are six waves (the last at 2.7). Dust falls on waves 1, 3 and
            // 5, and the final wave's Lerp clamps to 0.20.
            float elapsed = 0f;
            int wave = 0;
            while (elapsed < openTime + 0.4f)
            {
                yield return new WaitForSeconds(0.45f);
                elapsed += 0.45f;
                ++wave;

                // The rumble fades while the grate keeps rising.
                CameraShakeAdd(Mathf.Lerp(0.42f, 0.20f, elapsed / (openTime + 0.4f)));

                // Every other wave, a smaller fall somewhere in a ring around the hero.
                if (hero != null && wave % 2 == 1)
                {
                    // A rare zero vector from insideUnitCircle normalizes to zero, and the dust
                    // then lands on the hero.
                    Vector2 around = Random.insideUnitCircle.normalized * Random.Range(1.2f, 2.8f);
                    StoryFx.CeilingDust(hero.position + new Vector3(around.x, 0f, around.y), 1.2f, ceilingHeight, true);
                }
            }

            CameraShakeAdd(0.5f);
            Rumble.Play(Rumble.BodyFall);
            if (hero != null)
                StoryFx.CeilingDust(hero.position, 1.6f, ceilingHeight, true);
        }

        private static void CameraShakeAdd(float trauma)
        {
            Assets.Project.Core.Scripts.Combat.CameraShake.Add(trauma);
        }

        private void Close()
        {
            // ShowParts(true) comes first so a vanished gate reappears before it grows back.
            _open = false;
            _animating = true;
            ShowParts(true);
            Sfx.Play(closeSound, transform.position + Vector3.up * 1.2f);
        }

        private void Apply(float t)
        {
            // t arrives already eased. Rotation is the closed rotation turned by openEuler scaled
            // by t, in local space.
            transform.localPosition = _closedPosition + openOffset * t;
            transform.localRotation = _closedRotation * Quaternion.Euler(openEuler * t);
            // Max with a sliver so it never reaches zero (a zero scale would blow downstream inverses up into infinity),
            // while it gets close enough to be invisible: ShowParts then hides the parts at the end of the move.
            transform.localScale = Vector3.Scale(
                _closedScale,
                Vector3.Max(Vector3.Lerp(Vector3.one, openScale, t), Vector3.one * 0.001f));

            // An open-then-vanish gate shrinks away, so its colliders follow: the hero never walks into an invisible door.
            if (Vanishes) ShowParts(t < 1f);
        }

        /// <summary>
        /// Colliders and mesh switch off together when the gate has vanished. Done on the transitions rather than by
        /// polling in Update.
        /// </summary>
        private void ShowParts(bool visible)
        {
            // This is a no-op for gates that never vanish. _partsVisible caches the state so the
            // children are searched only on a real change, inactive children included.
            if (!Vanishes || visible == _partsVisible) return;

            _partsVisible = visible;
            var renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = visible;
            var colliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++) colliders[i].enabled = visible;
        }

        private void Update()
        {
            if (!_animating)
            {
                return;
            }

            float target = _open ? 1f : 0f;
            if (_scripted)
            {
                // The rate is 1/_scriptedTime per second no matter where the move starts. Example:
                // from 0.5 with 2 s, it arrives in 1 s.
                _linear = Mathf.MoveTowards(_linear, target, Time.deltaTime / _scriptedTime);
                Apply(_linear * _linear * (3f - 2f * _linear));
                if (Mathf.Approximately(_linear, target)) _animating = false;
                return;
            }
            _linear = Mathf.MoveTowards(_linear, target, Time.deltaTime / (_open ? openTime : closeTime));

            // Opening eases in and out; closing drops fast at first and settles at the end.
            float t = _linear;
            // On a close, t falls from 1 to 0. Halfway (t = 0.5) the gate stands at 0.75 of its
            // open pose, and at t = 0.9 it stands at 0.99.
            Apply(_open ? t * t * (3f - 2f * t) : 1f - (1f - t) * (1f - t));
            if (Mathf.Approximately(_linear, target))
            {
                _animating = false;
            }
        }
    }
}
