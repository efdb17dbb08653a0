using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Efeitos de água do Campo: passa ao shader de ondulação a posição de quem anda na água
    /// (_BB_WaterWader) e o último impacto (_BB_WaterSplash), e dispara respingos/espuma.
    /// Instância única, carregada de Resources/Fx/WaterFx na primeira chamada; sem o prefab,
    /// só as ondulações aparecem.
    /// </summary>
    [DisallowMultipleComponent]
    public class WaterFx : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are looked up once. The shader must declare these exact global names.
        /// </summary>
        static readonly int WaderId = Shader.PropertyToID("_BB_WaterWader");
        static readonly int SplashId = Shader.PropertyToID("_BB_WaterSplash");

        static WaterFx _instance;
        static bool _warned;

        public const string PrefabResource = "Fx/WaterFx";

        // Cubinhos d'água que pulam e caem de volta.
        [Tooltip("Cubinhos d'água que pulam e caem de volta.")]
        [SerializeField] ParticleSystem droplets;
        // Pedacinhos chatos de espuma boiando na superfície.
        [Tooltip("Pedacinhos chatos de espuma boiando na superfície.")]
        [SerializeField] ParticleSystem foam;
        // Gravidade dos respingos (múltiplo de 9,81) — a mesma do módulo do prefab.
        [Tooltip("Gravidade dos respingos (múltiplo de 9,81) — a mesma do módulo do prefab.")]
        [SerializeField] float dropletGravity = 1.4f;

        /// <summary>
        /// Created only in play mode. When the prefab is missing, an empty WaterFx stands in. Its
        /// particle fields are null, so emits return early while ripples still work. Because it
        /// then exists, the load is not retried and the warning shows once.
        /// </summary>
        static WaterFx Instance
        {
            get
            {
                if (_instance == null && Application.isPlaying)
                {
                    GameObject prefab = Resources.Load<GameObject>(PrefabResource);
                    if (prefab != null)
                    {
                        _instance = Instantiate(prefab).GetComponent<WaterFx>();
                        if (_instance != null) _instance.name = "WaterFx";
                    }
                    if (_instance == null)
                    {
                        if (!_warned)
                            Debug.LogWarning($"[Água] Resources/{PrefabResource} não existe: rode 'Ambiente > Gerar efeitos de água'. Só as ondulações aparecem.");
                        _warned = true;
                        _instance = new GameObject("WaterFx").AddComponent<WaterFx>();
                    }
                }
                return _instance;
            }
        }

        void Awake()
        {
            // The first instance wins. Any later one destroys its whole GameObject.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; } // o 1º vence
            _instance = this;
        }

        void OnDestroy()
        {
            if (_instance != this) return;
            _instance = null;
            // Zera a última posição/explosão no shader quando o WaterFx some.
            Shader.SetGlobalVector(WaderId, Vector4.zero);
            Shader.SetGlobalVector(SplashId, Vector4.zero);
        }

        /// <summary>Movimento: ponto de quem anda na superfície (w = força 0..1).</summary>
        public static void SetWader(Vector3 surfacePoint, float strength)
        {
            // Needs no instance, so it also works outside play mode.
            Shader.SetGlobalVector(WaderId, new Vector4(surfacePoint.x, surfacePoint.y, surfacePoint.z, Mathf.Clamp01(strength)));
        }

        /// <summary>Impacto: gotas + espuma; força ≥ 0,5 também dispara o anel no shader.</summary>
        public static void Splash(Vector3 surfacePoint, float strength)
        {
            if (!Application.isPlaying) return;
            strength = Mathf.Clamp01(strength);
            WaterFx fx = Instance;
            if (fx == null) return;
            // Strength 0 gives 5 droplets, radius 0.12, speed 1.1, size 0.6. Strength 1 gives 26,
            // 0.30, 2.6, 1.5. Strength 0.5 gives 16, since 15.5 rounds to even.
            fx.EmitDroplets(surfacePoint, Mathf.RoundToInt(Mathf.Lerp(5f, 26f, strength)),
                Mathf.Lerp(0.12f, 0.30f, strength), Mathf.Lerp(1.1f, 2.6f, strength), Mathf.Lerp(0.6f, 1.5f, strength));
            fx.EmitFoam(surfacePoint, Mathf.RoundToInt(Mathf.Lerp(2f, 9f, strength)), Mathf.Lerp(0.15f, 0.45f, strength));
            // Packs (x, z, time, strength), unlike the wader's (x, y, z, strength). Time counts
            // from the level load, so it restarts with each scene.
            if (strength >= 0.5f)
                Shader.SetGlobalVector(SplashId, new Vector4(surfacePoint.x, surfacePoint.z, Time.timeSinceLevelLoad, strength));
        }

        /// <summary>Espuma boiando em volta do ponto.</summary>
        public static void Foam(Vector3 surfacePoint, int count, float radius)
        {
            if (!Application.isPlaying) return;
            Instance?.EmitFoam(surfacePoint, count, radius);
        }

        /// <summary>Gotejar: cubinhos que NÃO saltam — tombam com a gravidade e pingam na água.</summary>
        public static void Drip(Vector3 point, int count, float radius)
        {
            if (!Application.isPlaying) return;
            WaterFx fx = Instance;
            if (fx == null || fx.droplets == null) return;
            // One EmitParams is reused. Every field set below is rewritten on each pass, so no
            // value leaks between particles.
            ParticleSystem.EmitParams p = default;
            for (int i = 0; i < count; i++)
            {
                Vector2 c = Random.insideUnitCircle * radius;
                p.position = point + new Vector3(c.x, Random.Range(0f, 0.35f), c.y); // começam um pouco acima do ponto
                p.velocity = new Vector3(0f, Random.Range(-0.4f, 0f), 0f); // sem pulo nem empurrão: gota pesada
                p.startLifetime = Random.Range(0.32f, 0.48f);
                p.startSize = Random.Range(0.026f, 0.043f);
                p.rotation3D = new Vector3(0f, Random.Range(0f, 90f), 0f);
                p.startColor = DropletColor();
                fx.droplets.Emit(p, 1);
            }
        }

        void EmitDroplets(Vector3 point, int count, float radius, float speed, float size)
        {
            if (droplets == null) return;
            // The 0.1 floor keeps g positive so the lifetime below stays finite.
            float g = 9.81f * Mathf.Max(0.1f, dropletGravity); // gravidade efetiva dos respingos
            ParticleSystem.EmitParams p = default;
            for (int i = 0; i < count; i++)
            {
                Vector2 ring = Random.insideUnitCircle;
                Vector3 outward = new Vector3(ring.x, 0f, ring.y);
                float v0 = speed * Random.Range(0.55f, 1f); // pulo do cubinho
                p.position = point + outward * radius + Vector3.up * 0.02f;
                p.velocity = outward * (speed * Random.Range(0.25f, 0.6f)) + Vector3.up * v0;
                // Time of flight up and back: v0 = 2 with gravity 1.4 gives 4 / 13.73 ≈ 0.29 s,
                // plus 0.03. It only matches the path if the prefab's gravity modifier equals
                // dropletGravity.
                p.startLifetime = 2f * v0 / g + 0.03f; // dura o voo todo até cair de volta na água
                p.startSize = Random.Range(0.03f, 0.055f) * size;
                p.rotation3D = new Vector3(Random.Range(0f, 90f), Random.Range(0f, 90f), Random.Range(0f, 90f));
                p.startColor = DropletColor();
                droplets.Emit(p, 1);
            }
        }

        void EmitFoam(Vector3 point, int count, float radius)
        {
            if (foam == null) return;
            ParticleSystem.EmitParams p = default;
            for (int i = 0; i < count; i++)
            {
                Vector2 r = Random.insideUnitCircle;
                p.position = point + new Vector3(r.x * radius, 0.012f, r.y * radius);
                p.velocity = new Vector3(r.x, 0f, r.y) * Random.Range(0.05f, 0.25f);
                p.startLifetime = Random.Range(0.9f, 1.8f);
                float sz = Random.Range(0.05f, 0.11f); // só pedacinho de espuma, nada de mega tapete
                // A Y size of 0.012 keeps foam a flat flake on the surface.
                p.startSize3D = new Vector3(sz, 0.012f, sz * Random.Range(0.7f, 1.3f));
                p.rotation3D = new Vector3(0f, Random.Range(0f, 90f), 0f);
                p.startColor = Color.Lerp(new Color(0.9f, 0.98f, 1f), Color.white, Random.value);
                foam.Emit(p, 1);
            }
        }

        static Color DropletColor() => Color.Lerp(new Color(0.62f, 0.90f, 0.96f), new Color(0.93f, 1f, 1f), Random.value);
    }
}
