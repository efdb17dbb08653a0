/*
 * Lights up an enemy's renderers and a red point light for the length of a windup, and shows a
 * floating warning and a rumble when it starts. Begin caches the emissive materials and builds the
 * light on first use. Update then drives a glow and a light intensity that rise and pulse faster
 * as the windup runs out. End, or a timeout 0.25 s past the duration, switches the light off and
 * writes the cached emission back. The cached materials are the per-renderer instances from
 * Renderer.materials, so OnDestroy destroys them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    /// Avisa, visualmente, um ataque que não pode ser defendido: a arma brilha em
    /// vermelho por todo o "windup" e o inimigo diz "Unblockable!".
    /// Puramente visual: o dano e a defesa são os de sempre.
    [DisallowMultipleComponent]
    public class AttackTelegraph : MonoBehaviour
    {
        public const string WarningText = "Unblockable!";

        /// Tom da ameaça.
        public static readonly Color DangerColor = new Color(1f, 0.12f, 0.06f);

        /// Brilho máximo do corpo (multiplica a cor de perigo).
        [Tooltip("Brilho máximo do corpo (multiplica a cor de perigo).")]
        public float glowIntensity = 1.6f;
        /// Luz da arma.
        [Tooltip("Luz da arma.")]
        public float lightRange = 4.5f;
        public float lightIntensity = 6f;

        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Each entry keeps the material, its emission colour at caching time and whether _EMISSION
        /// was already on, so Restore can undo exactly what SetGlow changed.
        /// </summary>
        private readonly List<(Material material, Color emission, bool wasKeyworded)>
            _materials = new List<(Material, Color, bool)>();
        private Light _light;
        private float _start;
        private float _duration;
        private bool _active;
        /// <summary>
        /// Until this time, Update keeps rewriting the original emission after End.
        /// </summary>
        private float _restoreUntil;

        public bool IsActive => _active;

        /// Liga o aviso pela duração de um windup.
        public void Begin(float duration)
        {
            // Both calls do work only the first time; later calls reuse the cached materials and
            // the same light.
            CacheMaterials();
            EnsureLight();

            _start = Time.time;
            // The 0.1 s floor keeps the division in Update away from zero. Calling Begin again
            // while active restarts the timing from now.
            _duration = Mathf.Max(0.1f, duration);
            _active = true;
            _light.enabled = true;

            // Topo do personagem ≈ topo do CharacterController (root na altura dos pés).
            float topY = 1f;
            var cc = GetComponent<CharacterController>();
            // The top is the centre plus half the height: centre 0.9 and height 1.8 give 1.8, and
            // the text appears 0.35 above that.
            if (cc != null) topY = cc.center.y + cc.height * 0.5f;
            Core.Scripts.Feedback.FloatingText.ShowText(WarningText,
                transform.position + Vector3.up * (topY + 0.35f),
                Core.Scripts.Feedback.FloatingTextStyle.Telegraph);
            Core.Scripts.Haptics.Rumble.Play(Core.Scripts.Haptics.Rumble.Block);
        }

        /// Apaga o aviso (o impacto ocorreu, foi cancelado ou a luta acabou).
        public void End()
        {
            if (!_active) return;
            _active = false;
            if (_light != null) _light.enabled = false;
            // For 0.3 s after End, Update also calls Restore every frame.
            _restoreUntil = Time.time + 0.3f;
            Restore();
        }

        private void Update()
        {
            if (_active)
            {
                // frac goes from 0 to 1 over the windup. At the start the sine turns at 8 rad/s
                // and strength swings about 0.04–0.4 (0.4 × 0.1…1). At the end it turns at 26
                // rad/s and strength swings 0.1–1.0.
                float frac = Mathf.Clamp01((Time.time - _start) / _duration);
                // Cresce em intensidade e pulsa cada vez mais rápido.
                float pulse = 0.55f + 0.45f * Mathf.Sin((Time.time - _start) * Mathf.Lerp(8f, 26f, frac));
                float strength = Mathf.Lerp(0.4f, 1f, frac) * pulse;
                // The glow is added on top of each material's own cached emission, not written in
                // place of it.
                SetGlow(DangerColor * (glowIntensity * strength));
                if (_light != null)
                    _light.intensity = lightIntensity * Mathf.Lerp(0.5f, 1f, frac) * (0.7f + 0.3f * pulse);

                // Salvaguarda: o aviso nunca passa do ataque.
                if (Time.time - _start > _duration + 0.25f) End();
            }
            else if (Time.time < _restoreUntil)
            {
                Restore();
            }
        }

        /// <summary>
        /// End returns early when inactive, so Restore is called here too, which puts the emission
        /// back in either case.
        /// </summary>
        private void OnDisable() { End(); Restore(); }

        private void OnDestroy()
        {
            foreach (var (m, _, _) in _materials) if (m != null) Destroy(m);
            _materials.Clear();
        }

        private void CacheMaterials()
        {
            // Caching happens only once, so renderers added to the hierarchy later are not picked
            // up.
            if (_materials.Count > 0) return;
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                // Particle renderers are skipped, and so are materials without an _EmissionColor
                // property.
                if (r is ParticleSystemRenderer) continue;
                foreach (Material m in r.materials)
                {
                    if (m == null || !m.HasProperty(EmissionColor)) continue;
                    _materials.Add((m, m.GetColor(EmissionColor), m.IsKeywordEnabled("_EMISSION")));
                }
            }
        }

        private void SetGlow(Color color)
        {
            foreach (var (m, emission, _) in _materials)
            {
                if (m == null) continue;
                m.EnableKeyword("_EMISSION");
                m.SetColor(EmissionColor, emission + color);
            }
        }

        private void Restore()
        {
            foreach (var (m, emission, wasKeyworded) in _materials)
            {
                if (m == null) continue;
                m.SetColor(EmissionColor, emission);
                // The keyword is switched off only on materials that did not have it before
                // SetGlow.
                if (!wasKeyworded) m.DisableKeyword("_EMISSION");
            }
        }

        private void EnsureLight()
        {
            if (_light != null) return;
            // If no weapon is found, the light goes on the root, 1.2 units up. On a weapon, it
            // sits at the weapon's own origin.
            Transform weapon = FindWeapon(transform) ?? transform;
            var lightGo = new GameObject("TelegraphLight");
            lightGo.transform.SetParent(weapon, false);
            if (weapon == transform) lightGo.transform.localPosition = Vector3.up * 1.2f;
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = DangerColor;
            _light.range = lightRange;
            // The light starts disabled at zero intensity; Begin enables it and Update sets the
            // intensity each frame.
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            _light.enabled = false;
        }

        private static Transform FindWeapon(Transform root)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>())
            {
                if (t.name != "right_hand") continue;
                // The first transform named "right_hand" in the hierarchy wins, and the root is
                // included in the search. Its first child is taken as the weapon; if it has none,
                // the hand itself is used.
                return t.childCount > 0 ? t.GetChild(0) : t;
            }
            return null;
        }
    }
}
