using Assets.Project.Core.Scripts.Combat.Interfaces;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.HUD
{
    /// <summary>
    /// Barra de postura do jogador: some com a postura vazia, enche conforme ela se gasta,
    /// entra em alerta perto do limite e marca quando a postura quebra. Cria os próprios
    /// elementos na raiz do HUD.
    /// </summary>
    public sealed class PostureHUD
    {
        private const string VisibleClass = "posture-bar--visible";
        private const string DangerClass = "posture-bar--danger";
        private const string BrokenClass = "posture-bar--broken";

        /// <summary>A partir desta fração preenchida a barra entra em alerta.</summary>
        public const float DangerFraction = 0.75f;

        private readonly VisualElement _bar;
        private readonly VisualElement _fill;

        private float _shown = -1f;     // -1 força o primeiro set
        private bool _shownBroken;

        public PostureHUD(VisualElement root)
        {
            _bar = new VisualElement { name = "PostureBar", pickingMode = PickingMode.Ignore };
            _bar.AddToClassList("posture-bar");

            _fill = new VisualElement { name = "PostureFill", pickingMode = PickingMode.Ignore };
            _fill.AddToClassList("posture-bar__fill");
            _bar.Add(_fill);

            root.Add(_bar);
        }

        /// <summary>True com a barra aparecendo (alvo com postura gasta ou aberto).</summary>
        public bool IsVisible => _bar.ClassListContains(VisibleClass);

        /// <summary>Fração mostrada na barra (0 antes do primeiro set).</summary>
        public float Shown => Mathf.Max(0f, _shown);

        /// <summary>A cada quadro com o alvo casado — nulo ou destruído (cena trocando) só esconde.</summary>
        public void Tick(IPostureTarget posture)
        {
            // A destroyed Unity object is non-null as a C# reference but compares equal to null.
            // This check treats it as absent.
            bool active = posture != null && (posture is not UnityEngine.Object obj || obj != null);
            float fraction = active ? Mathf.Clamp01(posture.PostureFraction) : 0f;
            bool broken = active && posture.IsPostureBroken;
            // Changes under 0.2% are skipped. The -1 start value guarantees the first call writes.
            if (Mathf.Abs(fraction - _shown) < 0.002f && broken == _shownBroken) return;

            _shown = fraction;
            _shownBroken = broken;
            // Width in percent, unlike the scaled main bars, so this bar triggers layout whenever
            // it changes.
            _fill.style.width = Length.Percent(fraction * 100f);
            // Below 1% the bar hides, unless posture is broken.
            _bar.EnableInClassList(VisibleClass, fraction > 0.01f || broken);
            // Danger is off while broken, so the two state classes are never set together.
            _bar.EnableInClassList(DangerClass, !broken && fraction >= DangerFraction);
            _bar.EnableInClassList(BrokenClass, broken);
        }
    }
}
