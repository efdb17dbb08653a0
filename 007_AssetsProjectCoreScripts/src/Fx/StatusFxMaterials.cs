using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx
{
    // Material dos efeitos de status: mesmo shader, so muda a forma. Um
    // material por forma (cacheado e compartilhado - nao mude, clone antes).
    //   var material = StatusFxMaterials.For(StatusFxShape.Flame);
    public static class StatusFxMaterials
    {
        // o shader vem de Resources (vai pra build via Resources.Load);
        // Shader.Find pelo nome e o plano B
        public const string ShaderResource = "Fx/StatusFx";
        public const string ShaderName = "Bread And Blades/StatusFx";

        static readonly int ShapeId = Shader.PropertyToID("_Shape");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly int LitId = Shader.PropertyToID("_Lit");
        static readonly int PushId = Shader.PropertyToID("_Push");
        /// <summary>
        /// One material per shape, shared by every caller. Changing one changes every effect of
        /// that shape.
        /// </summary>
        static readonly Dictionary<StatusFxShape, Material> Cache = new Dictionary<StatusFxShape, Material>();
        static bool _warned;

        // reset de estatica com domain reload desligado: sem cache velho
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Cache.Clear();
            _warned = false;
        }

        // Material da forma (cacheado).
        // Pode devolver null se o shader sumiu (e avisa o console uma vez).
        public static Material For(StatusFxShape shape)
        {
            // A destroyed cached material reads as null and is rebuilt.
            if (Cache.TryGetValue(shape, out var cached) && cached != null)
                return cached;
            var shader = Resources.Load<Shader>(ShaderResource);
            if (shader == null)
                shader = Shader.Find(ShaderName);
            // A shader that exists but is unsupported on this device also yields null.
            if (shader == null || !shader.isSupported)
            {
                if (!_warned)
                    Debug.LogWarning($"[Efeitos] Shader '{ShaderName}' (Resources/{ShaderResource}) não encontrado ou sem suporte.");
                // The warning prints once per session; ResetStatics re-arms it.
                _warned = true;
                // Failures are not cached, so every call tries the load again.
                return null;
            }
            var material = new Material(shader);
            material.name = $"StatusFx_{shape}";
            // DontSave keeps it out of saved scenes and assets and from
            // Resources.UnloadUnusedAssets.
            material.hideFlags = HideFlags.DontSave;
            // The shader receives the enum's numeric value, so reordering StatusFxShape changes
            // what it draws.
            material.SetFloat(ShapeId, (float)shape);
            material.SetFloat(GlowId, Glow(shape));
            material.SetFloat(LitId, Lit(shape));
            material.SetFloat(PushId, Push(shape));
            Cache[shape] = material;
            return material;
        }

        // brilho por forma: fogo, brasa e fogo-fatuo brilham mais
        static float Glow(StatusFxShape shape)
        {
            switch (shape)
            {
                case StatusFxShape.Flame: return 1.7f;
                case StatusFxShape.Ember: return 2.2f;
                case StatusFxShape.Wisp: return 1.9f;
                case StatusFxShape.Bubble:
                case StatusFxShape.Cloud: return 1.15f;
                default: return 1f;
            }
        }

        // deslocamento por forma
        static float Push(StatusFxShape shape)
        {
            switch (shape)
            {
                case StatusFxShape.Smoke:
                case StatusFxShape.Wisp: return 0f;
                case StatusFxShape.Feather: return 0.05f;
                case StatusFxShape.Flame: return 0.08f;
                default: return 0.12f;
            }
        }

        /// <summary>
        /// Lit is how much scene lighting tints the shape.
        /// </summary>
        static float Lit(StatusFxShape shape)
        {
            switch (shape)
            {
                case StatusFxShape.Flame:
                case StatusFxShape.Ember:
                case StatusFxShape.Wisp: return 0f;     // fogo e brilho nao tem sombra
                case StatusFxShape.Feather: return 0.35f;
                case StatusFxShape.Bubble:
                case StatusFxShape.Cloud: return 0.45f;
                default: return 0.85f;
            }
        }
    }
}
