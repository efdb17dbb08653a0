using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Project.Core.Scripts.Weather
{
    /// <summary>
    /// Poças de água e o respingo de chuva: a ponte entre o clima e os ambientes.
    /// A cena registra estas funções; sem elas o chão é seco e nada respinga.
    /// </summary>
    public static class Puddles
    {
        /// <summary>Profundidade da poça no ponto. 0 seco, 1 alagada.</summary>
        public static Func<Vector3, float> DepthAt;

        /// <summary>Quanto o chão está molhado no ponto, 0 a 1.</summary>
        public static Func<Vector3, float> WetnessAt;

        /// <summary>Respingo de chuva no ponto.</summary>
        public static Action<Vector3, float> Splash;

        /// <summary>
        /// Handlers from an earlier play session are dropped when play starts, so a scene must
        /// register them again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { DepthAt = null; WetnessAt = null; Splash = null; }

        /// <summary>
        /// With no handler the point is dry. Values a handler returns are clamped to 0..1.
        /// </summary>
        public static float Depth(Vector3 point)
            => DepthAt == null ? 0f : Mathf.Clamp01(DepthAt(point));

        public static float Wetness(Vector3 point)
            => WetnessAt == null ? 0f : Mathf.Clamp01(WetnessAt(point));
    }
}
