using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.Project.Core.Scripts.Scenes;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Tela de carregamento: cobre a tela com um fade antes da troca de cena e mostra
    /// o progresso real da troca, uma arte em movimento lento e uma dica ou a lista
    /// de controles básicos.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class LoadingScreenUI : MonoBehaviour, ILoadingScreen
    {
        [SerializeField]
        private float fadeDuration = 0.35f;

        [Tooltip("Duração do zoom lento da imagem (s). Cargas mais longas param no fim do movimento.")]
        [SerializeField] private float driftDuration = 14f;

        private VisualElement _root;
        private VisualElement _art;
        private VisualElement _fill;
        private VisualElement _ember;
        private VisualElement _emberHalo;
        private Label _tip;
        private VisualElement _basics;
        private VisualElement _tipRow;
        /// <summary>Se a lista de controles aparece nesta carga no lugar da dica útil —
        /// decidido no Show até somar <see cref="LoadingTips.BasicsReadingSeconds"/> de leitura.</summary>
        private bool _showingBasics;
        private float _basicsExposure;
        private LoadingArtDrift _drift;

        // Progresso que a barra persegue com velocidade limitada.
        private float _target;
        private float _shown;
        private bool _visible;

        /// <summary>
        /// Resets the shared tip index at game start. Without it, a static can carry over between
        /// editor play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetTips() => _lastTip = -1;

        private void Start()
        {
            Bind();
        }

        private static int _lastTip = -1;

        private void OnDestroy()
        {
            RecordExposure();
            _drift?.Release();
        }

        /// <summary>Grava o tempo de leitura da rodada. Chamado no <see cref="Hide"/> e
        /// no destroy.</summary>
        private void RecordExposure()
        {
            if (_showingBasics) LoadingTips.RecordBasicsExposure(_basicsExposure);
            // Zeroed after recording, so a later OnDestroy does not count the same load twice.
            _basicsExposure = 0f;
        }

        private bool Bind()
        {
            // Idempotent: Start and Show both call it, and Show can run before Start.
            if (_root != null) return true;
            var doc = GetComponent<UIDocument>();
            // The document root may not exist yet. Show then exits without displaying anything,
            // and a later call retries.
            if (doc == null || doc.rootVisualElement == null) return false;

            _root = doc.rootVisualElement.Q<VisualElement>("LoadingRoot");
            _art = _root?.Q<VisualElement>("LoadingArt");
            _fill = _root?.Q<VisualElement>("LoadingFill");
            _ember = _root?.Q<VisualElement>("LoadingEmber");
            _emberHalo = _root?.Q<VisualElement>("LoadingEmberHalo");
            _tip = _root?.Q<Label>("LoadingTip");
            _tipRow = _root?.Q("LoadingTipRow");
            _basics = _root?.Q("LoadingBasics");

            // Controles montados em código, com o glifo atual de cada ação.
            if (_basics != null)
            {
                _basics.Add(new Windows.Common.InputGlyphPrompt("Getting started",
                    null){name = "LoadingBasicsTitle"});
                AddControl("Move", "{0} Move");
                AddControl("Jump", "{0} Jump");
                AddControl("Attack", "{0} Light attack");
                AddControl("HeavyAttack", "{0} Heavy attack");
                AddControl("Block", "{0} Guard");
            }
            _drift = new LoadingArtDrift(_art, driftDuration);
            if (_root == null)
            {
                Debug.LogError("[LoadingScreen] 'LoadingRoot' não encontrado no UXML.");
                return false;
            }
            // Hidden only if no Show has made it visible yet, so a late Bind cannot blank an open
            // screen.
            if (!_visible)
            {
                // Começa transparente e fora do layout até o primeiro Show.
                _root.style.opacity = 0f;
                _root.style.display = DisplayStyle.None;
            }
            return true;
        }

        /// <summary>Cobre a tela com o fade e espera terminar.</summary>
        public IEnumerator Show(string caption)
        {
            if (!Bind()) yield break;
            _drift.Begin(SceneLoader.TargetScene);
            // Decided once per Show, so the list never swaps for a tip in the middle of a load.
            _showingBasics = LoadingTips.NeedsBasics;
            _basicsExposure = 0f;
            if (_basics != null)
                _basics.style.display = _showingBasics ? DisplayStyle.Flex : DisplayStyle.None;
            // A dica útil só aparece quando a lista de controles não aparece.
            if (_tipRow != null) _tipRow.style.display = _showingBasics ? DisplayStyle.None : DisplayStyle.Flex;
            if (_tip != null)
            {
                // Duas dicas seguidas nunca repetem.
                _lastTip = LoadingArt.PickIndex(LoadingTips.Useful.Length, _lastTip, Random.value);
                _tip.text = LoadingTips.Useful[_lastTip];
            }
            // The bar restarts at 0, so the previous load's full bar never appears during the
            // fade-in.
            _shown = 0f;
            _target = 0f;
            ApplyProgress();

            _visible = true;
            _root.style.display = DisplayStyle.Flex;
            yield return Fade(0f, 1f);
        }

        /// <summary>0..1 do que esta troca está carregando agora (do
        /// <see cref="SceneLoader.Progress"/>); a barra persegue o valor no Update.</summary>
        public void SetProgress(float progress) => _target = Mathf.Clamp01(progress);

        public IEnumerator Hide()
        {
            if (_root == null) yield break;
            // Snaps to 100% before fading out, whatever the last reported progress was.
            _shown = 1f;
            ApplyProgress();
            yield return Fade(1f, 0f);
            // Recorded once the fade ends. Update keeps counting during the fade, but only while
            // opacity is at least 0.95.
            RecordExposure();
            // opacity:0 sozinho só deixa de pintar; display:none tira a tela do layout.
            _root.style.display = DisplayStyle.None;
            _visible = false;
            // The art is released only after the screen is out of the layout, so it never vanishes
            // while visible.
            _drift.Release();
        }

        private void Update()
        {
            if (!_visible) return;
            // Tempo de leitura: só conta com a tela praticamente opaca. unscaledDeltaTime
            // e não time — a troca pode deixar timeScale em zero no meio disso.
            float dt = Time.unscaledDeltaTime;
            if (_showingBasics && _root.resolvedStyle.opacity >= 0.95f) _basicsExposure += dt;

            // Move no máximo 1.6/s: um salto de 0→100% de uma vez não informa nada.
            _shown = Mathf.MoveTowards(_shown, _target, dt * 1.6f);
            ApplyProgress();
            _drift.Apply();
            if (_emberHalo != null)
            {
                // The halo pulses faster (7 against 3 rad/s) while the bar still lags behind the
                // target by more than 1%.
                float activity = Mathf.Abs(_target - _shown) > 0.01f ? 7f : 3f;
                float phase = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * activity);
                _emberHalo.style.scale = new Scale(Vector2.one * Mathf.Lerp(0.75f, 1.2f, phase));
                _emberHalo.style.opacity = Mathf.Lerp(0.55f, 1f, phase);
            }
        }

        private void ApplyProgress()
        {
            Length width = Length.Percent(_shown * 100f);
            if (_fill != null) _fill.style.width = width;
            // The ember uses the same percentage as the fill, so it rides the fill's right edge.
            if (_ember != null) _ember.style.left = width;
        }

        /// <summary>Linha de controle ligada ao glifo atual da ação.</summary>
        private void AddControl(string action, string pattern)
        {
            var control = new Windows.Common.InputGlyphPrompt(pattern,
                () => Windows.Common.BindingPresentation.ActionGlyph(action));
            control.name = "LoadingControl" + action;
            _basics.Add(control);
        }

        /// <summary>Interpolação manual, não USS <c>transition</c>: Show é um coroutine
        /// que precisa medir o fade em tempo real (unscaledDeltaTime), independente de
        /// a troca deixar o timeScale em zero, e aguardar o término para sair.</summary>
        private IEnumerator Fade(float from, float to)
        {
            // With fadeDuration at 0 or below the loop never runs, and the final assignment
            // applies the end opacity at once.
            float t = 0f;
            while (t < fadeDuration)
            {
                t += Time.unscaledDeltaTime;
                float k = Mathf.SmoothStep(0f, 1f, t / fadeDuration);
                _root.style.opacity = Mathf.Lerp(from, to, k);   // from/to explícitos, não style.opacity.value
                yield return null;
            }
            // Sets the exact end value, whether the loop ended early or never ran.
            _root.style.opacity = to;
        }
    }
}
