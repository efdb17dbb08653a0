/*
 * Plays a timed death screen from a UXML prefab loaded from Resources, registered as the player's
 * death-screen factory at startup. Show binds the named elements, fills in the place and a random
 * epitaph, records the unscaled show time and resets the flags. Update then drives a timeline from
 * elapsed real seconds: shade, title unroll, details, the death sting and finally the action
 * buttons. A button click goes through Choose, which runs the caller's callback and re-enables the
 * buttons if it reports failure. The cursor is freed while the screen is shown and relocked on
 * destroy only if the screen was shown.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Death
{
    [RequireComponent(typeof(UIDocument))]
    public class DeathScreenUI : MonoBehaviour, IDeathScreen
    {
        /// <summary>
        /// Resources path of the prefab that Create instantiates.
        /// </summary>
        public const string Resource = "UI/DeathScreen";

        /// <summary>
        /// One entry is picked at random on each Show. A null or empty array gives a blank epitaph.
        /// </summary>
        [Tooltip("Um é sorteado a cada morte.")]
        [SerializeField, TextArea(2, 3)]
        private string[] epitaphs =
        {
            "Even the bravest bear needs a nap.",
            "Every legend has a rough chapter. This was yours.",
            "Dust yourself off: the adventure isn't over yet.",
            "The goblins will be telling this story for weeks.",
            "Rest a little. There's still a long road ahead.",
            "Falling is part of it. Getting up is what makes a hero.",
            "Take a deep breath, fix your ears and try again.",
        };

        /// <summary>
        /// Offsets in real seconds from Show. Start fields say when an element begins and time
        /// fields are durations. The Min attributes keep every divisor above zero.
        /// </summary>
        [Header("Ritmo (s, tempo real)")]
        [SerializeField, Min(0.01f)] private float shadeTime = 1.2f;
        [SerializeField, Min(0f)] private float titleStart = 0.3f;
        [SerializeField, Min(0.01f)] private float titleTime = 2.2f;
        [SerializeField, Min(0f)] private float detailsStart = 1.7f;
        [SerializeField, Min(0f)] private float actionsStart = 2.5f;
        [SerializeField, Min(0.01f)] private float revealTime = 0.6f;

        [Tooltip("Espaçamento das letras do título no começo e no fim (px).")]
        [SerializeField] private Vector2 titleSpacing = new Vector2(46f, 10f);

        private VisualElement _root;
        private VisualElement _shade;
        private VisualElement _vignetteTop;
        private VisualElement _vignetteBottom;
        private VisualElement _band;
        private VisualElement _divider;
        private VisualElement _actions;
        private Label _title;
        private Label _place;
        private Label _epitaph;
        private Label _hint;
        private Button _respawn;
        private Button _menu;

        /// <summary>
        /// Callbacks return true when the choice was carried out. False lets the player choose
        /// again.
        /// </summary>
        private System.Func<bool> _onRespawn;
        private System.Func<bool> _onMenu;

        /// <summary>
        /// A negative value means the screen was never shown. IsVisible, Update and OnDestroy all
        /// test it.
        /// </summary>
        private float _shownAt = -1f;
        private bool _stingPlayed;
        private bool _actionsReady;
        private bool _chosen;

        public bool IsVisible => _shownAt >= 0f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void RegisterWithPlayer()
        {
            // Runs at subsystem registration, before any scene loads, so PlayerDeath can build the
            // screen without a scene reference.
            PlayerDeath.ScreenFactory = () => Create();
        }

        public static DeathScreenUI Create()
        {
            GameObject prefab = Resources.Load<GameObject>(Resource);
            // Returns null when the prefab is missing. It also yields null if the prefab lacks
            // this component.
            if (prefab == null)
            {
                return null;
            }

            GameObject instance = Instantiate(prefab);
            instance.name = prefab.name;
            return instance.GetComponent<DeathScreenUI>();
        }

        public void Show(string place, System.Func<bool> onRespawn, System.Func<bool> onMenu)
        {
            // Does nothing when the elements cannot be bound, for example without a root or
            // without "DeathRoot".
            if (!Bind())
            {
                return;
            }

            _onRespawn = onRespawn;
            _onMenu = onMenu;

            _place.text = string.IsNullOrWhiteSpace(place) ? string.Empty : place.ToUpperInvariant();
            _epitaph.text = epitaphs != null && epitaphs.Length > 0 ? epitaphs[Random.Range(0, epitaphs.Length)] : string.Empty;

            _shownAt = Time.unscaledTime;
            _stingPlayed = false;
            _actionsReady = false;
            _chosen = false;

            // The buttons stay disabled until Update reaches the actions reveal point.
            SetButtonsEnabled(false);
            _root.style.display = DisplayStyle.Flex;

            // Animate(0) sets the starting frame immediately, before Update runs.
            Animate(0f);
            ReleaseCursor();
        }

        private void Awake()
        {
            Bind();
        }

        private bool Bind()
        {
            // Awake and Show both call Bind, and this early return keeps the clicked handlers from
            // being added twice.
            if (_root != null)
            {
                return true;
            }

            UIDocument document = GetComponent<UIDocument>();
            if (document == null || document.rootVisualElement == null)
            {
                return false;
            }

            VisualElement root = document.rootVisualElement;

            _root = root.Q<VisualElement>("DeathRoot");
            if (_root == null)
            {
                Debug.LogError("[DeathScreen] 'DeathRoot' não encontrado no UXML.");
                return false;
            }

            _shade = _root.Q<VisualElement>("DeathShade");
            _vignetteTop = _root.Q<VisualElement>("DeathVignetteTop");
            _vignetteBottom = _root.Q<VisualElement>("DeathVignetteBottom");
            _band = _root.Q<VisualElement>("DeathBand");
            _divider = _root.Q<VisualElement>("DeathDivider");
            _actions = _root.Q<VisualElement>("DeathActions");
            _title = _root.Q<Label>("DeathTitle");
            _place = _root.Q<Label>("DeathPlace");
            _epitaph = _root.Q<Label>("DeathEpitaph");
            _hint = _root.Q<Label>("DeathHint");
            _respawn = _root.Q<Button>("RespawnButton");
            _menu = _root.Q<Button>("MenuButton");

            // The lambdas read the fields at click time, so they use the callbacks passed to the
            // latest Show.
            _respawn.clicked += () => Choose(_onRespawn);
            _menu.clicked += () => Choose(_onMenu);

            UiSounds.Bind(root.panel);

            // Hidden until shown. Show calls Bind before setting _shownAt and then switches the
            // root to Flex itself.
            if (_shownAt < 0f)
            {
                _root.style.display = DisplayStyle.None;
            }

            return true;
        }

        private void Update()
        {
            if (_shownAt < 0f)
            {
                return;
            }

            float t = Time.unscaledTime - _shownAt;

            Animate(t);

            if (!_stingPlayed && t >= titleStart)
            {
                _stingPlayed = true;
                Sfx.Play2D("core:death_sting", 1f);
            }

            // The buttons enable halfway through the actions reveal: with defaults, 2.5 + 0.6 ×
            // 0.5 = 2.8 s after Show.
            if (!_actionsReady && t >= actionsStart + revealTime * 0.5f)
            {
                _actionsReady = true;
                SetButtonsEnabled(true);
                _respawn.Focus();
            }

            // Frees the cursor every frame until a choice is made.
            if (!_chosen)
            {
                ReleaseCursor();
            }
        }

        private void Animate(float t)
        {
            // With shadeTime 1.2, the shade is 0.5 at 0.6 s and full at 1.2 s.
            float shade = Smooth(t / shadeTime);
            _shade.style.opacity = shade;
            _vignetteTop.style.opacity = shade;
            _vignetteBottom.style.opacity = shade;

            float unroll = Mathf.Clamp01((t - titleStart) / titleTime);
            // Ease-out cubic: an unroll of 0.5 gives 0.875, so spacing and scale settle quickly
            // and then slowly.
            float eased = 1f - Mathf.Pow(1f - unroll, 3f);

            // The band starts at half of titleStart, 0.15 s by default, and is fully in after 0.45
            // × titleTime, which is 0.99 s.
            _band.style.opacity = Smooth((t - titleStart * 0.5f) / (titleTime * 0.45f));

            _title.style.opacity = Smooth((t - titleStart) / (titleTime * 0.55f));
            _title.style.letterSpacing = Mathf.Lerp(titleSpacing.x, titleSpacing.y, eased);

            float scale = Mathf.Lerp(1.1f, 1f, eased);
            _title.style.scale = new Scale(new Vector3(scale, scale, 1f));

            // The place leads the divider by 0.3 s and the epitaph trails it by 0.15 s. The hint
            // trails the actions by 0.2 s.
            Reveal(_place, (t - detailsStart + 0.3f) / revealTime);
            Reveal(_divider, (t - detailsStart) / revealTime);
            Reveal(_epitaph, (t - detailsStart - 0.15f) / revealTime);

            Reveal(_actions, (t - actionsStart) / revealTime);
            Reveal(_hint, (t - actionsStart - 0.2f) / revealTime);
        }

        /// <summary>
        /// Fades an element in while sliding it up from 14 px below. Null elements are skipped.
        /// </summary>
        private static void Reveal(VisualElement element, float u)
        {
            if (element == null)
            {
                return;
            }

            float eased = Smooth(u);
            element.style.opacity = eased;
            element.style.translate = new Translate(0f, (1f - eased) * 14f);
        }

        private static float Smooth(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u);
        }

        private void Choose(System.Func<bool> action)
        {
            // Ignores clicks before the buttons are ready and after a choice has been taken.
            if (_chosen || !_actionsReady)
            {
                return;
            }

            _chosen = true;
            SetButtonsEnabled(false);

            // A null or failing callback restores the buttons and focus so the player can pick
            // again.
            if (action == null || !action())
            {
                _chosen = false;
                SetButtonsEnabled(true);
                _respawn.Focus();
            }
        }

        private void SetButtonsEnabled(bool enabled)
        {
            _respawn.SetEnabled(enabled);
            _menu.SetEnabled(enabled);
        }

        private void ReleaseCursor()
        {
            GameUi.HoldCursor(this, true);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        private void OnDestroy()
        {
            GameUi.HoldCursor(this, false);

            // The cursor is only relocked when the screen was shown. An instance that was never
            // shown leaves the cursor as it was.
            if (_shownAt < 0f)
            {
                return;
            }

            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }
}
