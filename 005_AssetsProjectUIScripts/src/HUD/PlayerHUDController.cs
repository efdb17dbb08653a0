using System;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine;
using UnityEngine.UIElements;
using DisplayStyle = UnityEngine.UIElements.DisplayStyle;

namespace Assets.Project.UI.Scripts.HUD
{
    /// <summary>
    /// Barra inferior do jogador: vida, mana, estâmina, experiência e nível, mais os painéis
    /// auxiliares do HUD.
    /// </summary>
    public class PlayerHUDController : MonoBehaviour
    {
        /// <summary>
        /// Reads rootVisualElement in Awake, so the UIDocument must be on this object or assigned
        /// in the inspector.
        /// </summary>
        [Header("UI Document")]
        [SerializeField] UIDocument uiDocument;

        [Header("Animation")]
        [SerializeField] float smoothSpeed = 8f;
        [Tooltip("Velocidade com que a barra de vida cai ao apanhar (mais rápida que o rastro).")]
        [SerializeField] float damageDropSpeed = 18f;
        [Tooltip("Tempo que o rastro do dano fica parado antes de escorrer (s).")]
        [SerializeField] float chipHoldTime = 0.45f;
        [Tooltip("Velocidade com que o rastro escorre (fração da barra por segundo).")]
        [SerializeField] float chipDrainSpeed = 0.7f;
        [Tooltip("Abaixo desta fração da vida o aro vermelho pulsa.")]
        [SerializeField, Range(0f, 1f)] float lowHealthFraction = 0.3f;
        [Tooltip("Quanto tempo o nome da área fica na tela ao entrar nela (s).")]
        [SerializeField] float areaBannerSeconds = 3.2f;
        [Tooltip("Nos últimos segundos da batalha o emblema pisca e fica vermelho.")]
        [SerializeField] float battleEndingSeconds = 3f;

        // Onde a coluna da direita começa quando nada ocupa o canto.
        private const float RightColumnTop = 112f;
        private const float RightColumnGap = 12f;

        private void Awake()
        {
            if (uiDocument == null) uiDocument = GetComponent<UIDocument>();

            var root = uiDocument.rootVisualElement;

            // Moedas no HUD de cena — o overlay ignora cliques e só desenha o que está dentro dele.
            _coinPanel = UnityEngine.Object.Instantiate(uiDocument.panelSettings);
            _coinPanel.name = "CoinGainPanel (scene)";
            _coinPanel.sortingOrder = 200f;  // acima do documento nativo desta cena
            var coinObject = new GameObject("CoinGainOverlay");
            // Keeps the overlay in this HUD's scene, so it unloads with that scene.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                coinObject, gameObject.scene);
            _coinOverlay = coinObject.AddComponent<UIDocument>();
            _coinOverlay.panelSettings = _coinPanel;
            // Clicks pass through the coin overlay to whatever is underneath.
            _coinOverlay.rootVisualElement.pickingMode = PickingMode.Ignore;
            _coinOverlay.rootVisualElement.styleSheets.Add(Resources.Load<StyleSheet>("CoinGainHUD"));

            // CarryHUD is built first because RangedWeaponHUD and WeaponSwapHUD take its SpellSlot
            // and QuickAccess.
            _carryHUD = new CarryHUD(root, _coinOverlay.rootVisualElement);
            _rangedHUD = new RangedWeaponHUD(root, _carryHUD.SpellSlot);
            _trainingHUD = new TrainingHUD(root);
            _ailmentHUD = new AilmentHUD(root);
            _postureHUD = new PostureHUD(root);
            _weaponSwapHUD = new WeaponSwapHUD(_carryHUD.QuickAccess);
            _bossHUD = new BossHealthBarHUD(root);

            _hpBar = root.Q<VisualElement>("HPBar");
            _hpFill = root.Q<VisualElement>("HPFill");
            _hpChip = root.Q<VisualElement>("HPChip");
            _hpGlow = root.Q<VisualElement>("HPGlow");
            _mpFill = root.Q<VisualElement>("MPFill");
            _stFill = root.Q<VisualElement>("STFill");
            _stBar = root.Q<VisualElement>("STBar");
            _medal = root.Q<VisualElement>("Medal");
            // Needs _medal, so it must stay after the Medal query.
            _pointsHUD = new AttributePointsHUD(root, _medal);
            _masteryHUD = new MasteryNoticeHUD(root);
            _levelRing = root.Q<LevelMedallion>("LevelRing");
            _hpLabel = root.Q<Label>("HPLabel");
            _mpLabel = root.Q<Label>("MPLabel");
            _stLabel = root.Q<Label>("STLabel");
            _expLabel = root.Q<Label>("EXPLabel");
            _levelLabel = root.Q<Label>("LevelLabel");
            _heroNameLabel = root.Q<Label>("HeroNameLabel");
            _battleBadge = root.Q("BattleBadge");
            _battleEmblem = root.Q("BattleEmblem");
            _battleFill = root.Q("BattleFill");
            _areaBanner = root.Q<VisualElement>("AreaBanner");
            _areaName = root.Q<Label>("AreaName");
            _areaSubtitle = root.Q<Label>("AreaSubtitle");
        }

        private void OnDestroy()
        {
            _carryHUD?.Dispose();
            if (_coinOverlay != null) Destroy(_coinOverlay.gameObject);
            if (_coinPanel != null) Destroy(_coinPanel);
            // Unhooks from PlayerStats, which can outlive this HUD and would otherwise keep
            // calling into it.
            if (_stats != null) _stats.Changed -= ShowStats;
        }

        private void ShowStats(PlayerStats stats)
        {
            SetHealth(stats.CurrentHealth, stats.MaxHealth);
            SetMana(stats.CurrentMana, stats.MaxMana);
            SetStaminaExhausted(stats.IsStaminaExhausted);
            SetStamina(stats.CurrentStamina, stats.MaxStamina);
            // The XP target is the requirement for the current level, not a running total.
            SetExperience(stats.CurrentLevel, stats.CurrentExperience,
                PlayerStats.ExperienceToNextLevel(stats.CurrentLevel));
        }

        private void OnEnable()
        {
            // Both subscriptions are disposed and nulled in OnDisable, so an enable/disable cycle
            // never leaves a duplicate handler.
            _areaSubscription = EventBus.Subscribe<AreaChangedEvent>(ShowArea);
            // Um save carregado pode trazer outro nome que o da sessão anterior — refresca ao chegar um.
            _loadedSubscription = EventBus.Subscribe<GameLoadedEvent>(_ =>
            {
                RefreshHeroName();
                _trainingHUD?.Reset();
                _carryHUD?.ResetCoinEffects();
            });
            _trainingHUD?.Enable();
        }

        private void OnDisable()
        {
            _areaSubscription?.Dispose();
            _areaSubscription = null;
            _loadedSubscription?.Dispose();
            _loadedSubscription = null;
            _trainingHUD?.Disable();
            _bossHUD?.Reset();
            _carryHUD?.Suspend();
        }

        // Nome da área no topo — aparece, mantém, some. Evento sem Announce passa batido.
        private void ShowArea(AreaChangedEvent area)
        {
            // An area event with Announce off leaves any banner already showing untouched.
            if (_areaBanner == null || _areaName == null || !area.Announce) return;

            _areaName.text = (area.DisplayName ?? "").ToUpperInvariant();
            if (_areaSubtitle != null)
            {
                _areaSubtitle.text = string.IsNullOrEmpty(area.Subtitle) ? "" : area.Subtitle.ToUpperInvariant();
                _areaSubtitle.style.display = string.IsNullOrEmpty(area.Subtitle)
                    ? DisplayStyle.None
                    : DisplayStyle.Flex;
            }

            // Cancels the pending hide. Otherwise a banner shown again would be removed early by
            // the older timer.
            _areaHide?.Pause();
            _areaBanner.AddToClassList(AreaVisibleClass);
            _areaHide = _areaBanner.schedule
                .Execute(() => _areaBanner.RemoveFromClassList(AreaVisibleClass))
                .StartingIn((long)(areaBannerSeconds * 1000f));
        }

        private void Start()
        {
            // Looked up once. If the player is absent at Start, the bars stay empty and are never
            // retried.
            _combat = FindAnyObjectByType<CombatController>();
            _stats = FindAnyObjectByType<PlayerStats>();

            if (_stats != null)
            {
                // Atualiza as barras sempre que os atributos mudam e pinta já o estado atual.
                _stats.Changed += ShowStats;
                // Paints the current values now instead of waiting for the first change.
                ShowStats(_stats);
            }

            RefreshHeroName();
        }

        // Empilha no canto direito, abaixo do rastreador de missões, o aviso de pontos, o aviso
        // de perícia e o painel de treino — cada um abaixo do último que de fato aparece.
        private void StackRightColumn()
        {
            if (_pointsHUD == null || _trainingHUD == null) return;

            float missionBottom = Windows.Quests.QuestLogUI.TrackerBottomIn(uiDocument.rootVisualElement);
            // A tracker bottom of 0 or less means no tracker is laid out, so the column starts at
            // the fixed 112.
            float y = missionBottom > 0f ? missionBottom + RightColumnGap : RightColumnTop;

            SetTop(_pointsHUD.Toast, y);
            // Layout height is 0 until the first layout pass. A toast with no height, or one that
            // is hidden, takes no space.
            float bottom = _pointsHUD.Toast.layout.height;
            if (_pointsHUD.ToastVisible && bottom > 0f) y += bottom + RightColumnGap;

            if (_masteryHUD != null)
            {
                SetTop(_masteryHUD.Toast, y);
                float masteryBottom = _masteryHUD.Toast.layout.height;
                if (_masteryHUD.ToastVisible && masteryBottom > 0f) y += masteryBottom + RightColumnGap;
            }

            SetTop(_trainingHUD.Panel, y);
        }

        // Só reescreve o top se mudou, pra não marcar estilo inline a todo quadro.
        private static void SetTop(VisualElement element, float top)
        {
            // Rounding to whole pixels stops sub-pixel jitter from rewriting the style every
            // frame.
            top = Mathf.Round(top);
            // Keyword Undefined means an inline value is already set. A Null keyword (nothing set)
            // always falls through and writes.
            if (element.style.top.keyword == StyleKeyword.Undefined
                && Mathf.Approximately(element.style.top.value.value, top)) return;
            element.style.top = top;
        }

        // O player pode nomear o herói na criação — o nome tem de aparecer de facto.
        private void RefreshHeroName()
        {
            if (_heroNameLabel == null) return;
            // Nome digitado pelo próprio jogador — nunca passa pelo locale.
            _heroNameLabel.AddToClassList("no-loc");
            // Falls back to a fixed name when no session exists.
            _heroNameLabel.text = GameSession.Current != null ? GameSession.Current.CharacterName : "Adventurer";
        }

        private void Update()
        {
            _bossHUD?.Tick(_stats != null && _stats.CurrentHealth > 0f);
            _rangedHUD?.Tick();
            _trainingHUD?.Tick();
            _ailmentHUD?.Tick();
            _weaponSwapHUD?.Tick();
            _carryHUD?.Tick();

            // Retried every frame until the combat object exposes a posture target.
            if (_posture == null && _combat != null) _posture = _combat.GetComponent<IPostureTarget>();
            _postureHUD?.Tick(_posture);
            _pointsHUD?.Tick(_stats);
            _masteryHUD?.Tick(_combat);
            // Runs after the points and mastery ticks, so this frame's toast visibility decides
            // the spacing.
            StackRightColumn();
            UpdateBattleState();

            float t = Time.deltaTime;

            // A vida tem dois tons; o de trás é um rastro que escorre um instante mais
            // tarde — a leitura clássica de "o golpe tirou isso aqui".
            _hpCurrent = Mathf.Lerp(_hpCurrent, _hpTarget, t * (_hpTarget < _hpCurrent ? damageDropSpeed : smoothSpeed));
            // The chip never sits below the live bar. After the hold it drains at chipDrainSpeed
            // bars per second: with 0.7, a 0.35 drop clears in 0.5 s after the 0.45 s hold.
            if (_hpChipValue < _hpCurrent) _hpChipValue = _hpCurrent;  // curar puxa o rastro junto
            else if (Time.time >= _chipHoldUntil)
                _hpChipValue = Mathf.MoveTowards(_hpChipValue, _hpCurrent, chipDrainSpeed * t);
            SetWidth(_hpFill, _hpCurrent);
            SetWidth(_hpChip, _hpChipValue);
            _mpCurrent = Mathf.Lerp(_mpCurrent, _mpTarget, t * smoothSpeed);
            _stCurrent = Mathf.Lerp(_stCurrent, _stTarget, t * smoothSpeed);
            _expCurrent = Mathf.Lerp(_expCurrent, _expTarget, t * smoothSpeed);

            SetWidth(_mpFill, _mpCurrent);
            SetWidth(_stFill, _stCurrent);
            if (_levelRing != null) _levelRing.progress = _expCurrent;

            // O aro de vida baixa pulsa vermelho abaixo do limiar.
            if (_hpGlow != null)
            {
                // A target of exactly 0 (dead) shows no glow.
                bool low = _hasHealth && _hpTarget > 0f && _hpTarget <= lowHealthFraction;

                // Com o batimento ativo o aro segue o pulso do PlayerHeartbeat; senão usa um
                // seno próprio, mais rápido quanto menor a vida.
                if (low && PlayerHeartbeat.Beating)
                {
                    _hpGlow.style.opacity = 0.3f + 0.7f * PlayerHeartbeat.Pulse;
                    // This return ends Update, which is only fine because the glow is the last
                    // step. Anything added after it would be skipped on heartbeat frames.
                    return;
                }

                // Pulse rate runs from 6 rad/s at empty to 3 at the threshold. With a threshold of
                // 0.3 and health at 0.15, it is 4.5. The 0.01 floor avoids dividing by zero when
                // the threshold is 0.
                float rate = Mathf.Lerp(6f, 3f, _hpTarget / Mathf.Max(lowHealthFraction, 0.01f));
                _hpGlow.style.opacity = low ? 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(Time.time * rate)) : 0f;
            }
        }

        // O emblema aparece com a batalha e some com ela. A trilha mostra o tempo restante e
        // o emblema pisca nos últimos segundos.
        private void UpdateBattleState()
        {
            if (_battleBadge == null) return;

            bool inBattle = _combat != null && _combat.IsInBattle;
            if (inBattle != _battleShown)
            {
                _battleShown = inBattle;
                _battleBadge.style.display = inBattle ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (!inBattle) return;

            float left = _combat.BattleSecondsRemaining;
            // The trail is remaining time over 15 s: 7.5 s left gives half a bar. A non-positive
            // remainder (no timer) shows it full.
            float window = left > 0f ? Mathf.Clamp01(left / 15f) : 1f;
            SetWidth(_battleFill, window);

            bool ending = left > 0f && left <= battleEndingSeconds;
            if (ending != _battleEnding)
            {
                _battleEnding = ending;
                _battleBadge.EnableInClassList(BattleEndingClass, ending);
                // The blink overwrote opacity, so leaving the ending state restores it.
                if (!ending && _battleEmblem != null) _battleEmblem.style.opacity = 1f;
            }

            // O pisca é na opacidade do próprio emblema.
            if (ending && _battleEmblem != null)
                _battleEmblem.style.opacity = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Cos(Time.time * 9f));
        }

        public void SetMana(float current, float max)
        {
            // A max of 0 or less gives an empty bar instead of dividing by zero.
            _mpTarget = max > 0f ? Mathf.Clamp01(current / max) : 0f;
            SetAmount(_mpLabel, current, max, ref _mpShown);
        }

        // Os números só são reescritos na virada do inteiro mostrado — a barra segue contínua.
        public void SetStamina(float current, float max)
        {
            _stTarget = max > 0f ? Mathf.Clamp01(current / max) : 0f;
            SetAmount(_stLabel, current, max, ref _stShown);
        }

        private static void SetAmount(Label label, float current, float max, ref Vector2Int shown)
        {
            if (label == null) return;
            // Ceiling, so any remainder above zero never reads as 0: 49.1 of 100 shows "50 / 100".
            // The -1 start values make the first call always write.
            var whole = new Vector2Int(Mathf.CeilToInt(current), Mathf.CeilToInt(max));
            if (whole == shown) return;
            shown = whole;
            label.text = $"{whole.x} / {whole.y}";
        }

        // ---------- vida ----------

        public void SetHealth(float current, float max)
        {
            float fraction = max > 0f ? Mathf.Clamp01(current / max) : 0f;

            // A primeira leitura — e as do primeiro meio segundo da cena — assentam direto no
            // valor, sem animar desde zero nem disparar o flash de dano.
            if (!_hasHealth || Time.timeSinceLevelLoad < 0.5f)
            {
                _hasHealth = true;
                _hpCurrent = _hpChipValue = fraction;
            }
            else if (fraction < _hpTarget - 0.0001f)
            {
                // O rastro espera um instante antes de escorrer; o flash curto na borda é
                // o "foi acertado" da leitura — cura não faz nada disto.
                _chipHoldUntil = Time.time + chipHoldTime;
                FlashHit();
            }
            _hpTarget = fraction;
            SetAmount(_hpLabel, current, max, ref _hpShown);
        }

        // O flash do dano liga uma classe e a remove pouco depois; a transição fica no USS.
        private void FlashHit()
        {
            if (_hpBar == null) return;
            _hpBar.AddToClassList(HitClass);
            // Cancels the older removal so a second hit within 140 ms keeps the flash for its full
            // length.
            _hitFlash?.Pause();
            _hitFlash = _hpBar.schedule.Execute(() => _hpBar.RemoveFromClassList(HitClass)).StartingIn(140);
        }

        public void SetStaminaExhausted(bool exhausted)
        {
            // The class lists are touched only on a change in state.
            if (_staminaExhausted == exhausted) return;
            _staminaExhausted = exhausted;
            _stBar?.EnableInClassList(StaminaExhaustedClass, exhausted);
            _stFill?.EnableInClassList(StaminaExhaustedClass, exhausted);
            _stLabel?.EnableInClassList(StaminaExhaustedClass, exhausted);
        }

        // ---------- experiência / nível ----------

        // Ao subir de nível a barra recomeça do zero e o medalhão pulsa; a primeira leitura
        // não conta como subida.
        public void SetExperience(int level, float current, float max)
        {
            _expTarget = max > 0f ? Mathf.Clamp01(current / max) : 0f;

            // Os textos só são reescritos quando mudam.
            int xpPercent = Mathf.RoundToInt(_expTarget * 100f);
            if (_expLabel != null && xpPercent != _shownXpPercent)
            {
                _shownXpPercent = xpPercent;
                _expLabel.text = $"XP {xpPercent}%";
            }
            if (_levelLabel != null && level != _shownLevelText)
            {
                _shownLevelText = level;
                _levelLabel.text = level.ToString();
                // The digit-count classes are exclusive. Levels under 100 carry neither.
                _levelLabel.EnableInClassList(LevelThreeDigitsClass, level >= 100 && level < 1000);
                _levelLabel.EnableInClassList(LevelFourDigitsClass, level >= 1000);
            }

            if (level != _level)
            {
                // _level starts at -1, so the first reading is not a level-up. A lower level, as
                // after loading a save, updates without a pulse.
                bool levelUp = _level >= 0 && level > _level;
                _level = level;
                if (levelUp)
                {
                    // Restarts the displayed bar from zero so it fills up rather than sliding back
                    // from near full.
                    _expCurrent = 0f;
                    PulseMedal();
                }
            }
        }

        private void PulseMedal()
        {
            if (_medal == null) return;
            _medal.AddToClassList(PulseClass);
            // As with the hit flash, a new pulse replaces the pending removal.
            _pulseEnd?.Pause();
            _pulseEnd = _medal.schedule.Execute(() => _medal.RemoveFromClassList(PulseClass)).StartingIn(320);
        }

        // Barra viva é scale com pivô à esquerda: não recalcula o layout a cada quadro.
        private static void SetWidth(VisualElement bar, float fraction)
        {
            if (bar == null) return;
            // Clamped so the fill never scales past its track or inverts.
            bar.style.scale = new Scale(new Vector3(Mathf.Clamp01(fraction), 1f, 1f));
        }

        private const string HitClass = "hp-bar--hit";
        private const string PulseClass = "hud-medal--pulse";
        private const string StaminaExhaustedClass = "st-exhausted";
        private const string AreaVisibleClass = "area-banner--visible";
        private const string BattleEndingClass = "hud-battle--ending";
        private const string LevelThreeDigitsClass = "hud-medal__level--3";
        private const string LevelFourDigitsClass = "hud-medal__level--4";

        private VisualElement _areaBanner;
        private Label _areaName, _areaSubtitle;
        private IVisualElementScheduledItem _areaHide;
        private IDisposable _areaSubscription;
        private IDisposable _loadedSubscription;

        private VisualElement _hpBar, _hpFill, _hpChip, _hpGlow, _mpFill, _stFill, _stBar, _medal;
        private LevelMedallion _levelRing;
        private Label _hpLabel, _mpLabel, _stLabel, _expLabel, _levelLabel, _heroNameLabel;
        private VisualElement _battleBadge, _battleEmblem, _battleFill;
        private CombatController _combat;
        private PlayerStats _stats;
        private bool _battleShown;
        private bool _battleEnding;

        private float _hpCurrent, _hpTarget, _hpChipValue, _chipHoldUntil, _mpCurrent, _mpTarget, _stCurrent, _stTarget, _expCurrent, _expTarget;
        // Texto só é reescrito quando o inteiro mostrado muda — a barra segue contínua,
        // mas o label não é re-serializado e re-medido todo quadro.
        private Vector2Int _hpShown = new Vector2Int(-1, -1);
        private Vector2Int _mpShown = new Vector2Int(-1, -1);
        private Vector2Int _stShown = new Vector2Int(-1, -1);
        private int _level = -1;
        private int _shownXpPercent = -1;
        private int _shownLevelText = -1;
        private bool _hasHealth;
        private bool _staminaExhausted;
        private IVisualElementScheduledItem _hitFlash, _pulseEnd;

        private RangedWeaponHUD _rangedHUD;
        private TrainingHUD _trainingHUD;
        private AilmentHUD _ailmentHUD;
        private PostureHUD _postureHUD;
        private WeaponSwapHUD _weaponSwapHUD;
        private AttributePointsHUD _pointsHUD;
        private MasteryNoticeHUD _masteryHUD;
        private CarryHUD _carryHUD;
        private BossHealthBarHUD _bossHUD;
        private UIDocument _coinOverlay;
        private PanelSettings _coinPanel;

        private IPostureTarget _posture;
    }
}
