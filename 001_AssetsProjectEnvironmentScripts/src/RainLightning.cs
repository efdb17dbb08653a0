using Assets.Project.Core.Scripts.Audio;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Lightning during a storm: a screen flash value, a bolt drawn as two line strips (trunk
    /// and one branch) for close strikes, and thunder delayed by distance.
    /// </summary>
    public sealed class RainLightning
    {
        /// <summary>
        /// Seconds after the flash starts that the bolt stays drawn.
        /// </summary>
        private const float BoltLife = 0.32f;

        private readonly LineRenderer _bolt;
        private readonly LineRenderer _branch;
        private float _flashPower;

        public float Flash { get; private set; }
        private float _next = -1f;
        private float _flashStart = -10f;
        private float _thunderAt = -1f;
        private float _thunderVolume;
        private Vector3 _thunderFrom;
        private bool _boltVisible;

        // A first flicker, a short dark gap, a full flash, then a falloff: not a plain fade,
        // which is what gives lightning its edge.
        public static float FlashCurve(float t)
        {
            // Zero outside 0..1.2 s, so the initial flash start of -10 gives no flash.
            if (t < 0f || t > 1.2f) return 0f;
            if (t < 0.07f) return 0.55f;
            if (t < 0.13f) return 0.08f;
            if (t < 0.22f) return 1f;
            // Falls from 1 at 0.22 s to 0 at 1.2 s. At 0.71 s it is 0.5^2.2 ≈ 0.22.
            return Mathf.Pow(1f - (t - 0.22f) / 0.98f, 2.2f);
        }

        /// <summary>
        /// The gap in seconds is divided by the square root of storm: 16..40 s at storm 1, 32..80 s
        /// at 0.25.
        /// </summary>
        public const float MinGap = 16f;
        public const float MaxGap = 40f;

        /// <summary>Seconds from flash to thunder at metres of distance, with a small floor and lead.</summary>
        public static float ThunderDelay(float distance)
        {
            // 343 m/s is the speed of sound. 600 m gives 1.90 s, and 75 m hits the floor for 0.40
            // s.
            return Mathf.Max(0.25f, distance / 343f) + 0.15f;
        }

        public RainLightning(Transform parent)
        {
            Material material = WeatherMaterials.For(WeatherShape.Bolt);
            // Without the bolt material no lines exist, but flashes and thunder still run.
            if (material == null) return;

            Transform root = new GameObject("Lightning").transform;
            root.SetParent(parent, false);

            _bolt = CreateLine(root, "Bolt", material, 1.4f);

            _branch = CreateLine(root, "Branch", material, 0.7f);
        }

        public void Tick(float storm, Camera camera, float dt)
        {
            float now = Time.time;

            if (storm < 0.25f || camera == null)
            {
                // Cleared so a returning storm waits 6..14 s for its first strike.
                _next = -1f;
            }
            else
            {
                if (_next < 0f) _next = now + Random.Range(6f, 14f);

                if (now >= _next)
                {
                    Strike(camera, storm);
                    _next = now + Random.Range(MinGap, MaxGap) / Mathf.Sqrt(Mathf.Clamp(storm, 0.25f, 1f));
                }
            }

            // Computed even with the storm off, so a running flash finishes.
            Flash = FlashCurve(now - _flashStart) * _flashPower;

            if (_boltVisible && now - _flashStart > BoltLife) ShowBolt(false);

            // Delay is at most 2.4 s against gaps of at least 16 s, so queued thunder plays before
            // the next strike replaces it.
            if (_thunderAt > 0f && now >= _thunderAt)
            {
                _thunderAt = -1f;
                Sfx.Play("core:thunder", _thunderFrom, _thunderVolume, 1f);
            }
        }

        /// <summary>Clears the flash, any queued thunder and the bolt.</summary>
        public void Stop()
        {
            Flash = 0f;
            // Zero power keeps later ticks at zero flash.
            _flashPower = 0f;
            _thunderAt = -1f;
            ShowBolt(false);
        }

        private void Strike(Camera camera, float storm)
        {
            Transform head = camera.transform;

            Vector3 forward = head.forward;
            forward.y = 0f;
            // Looking straight up or down leaves no heading, so world forward stands in.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();

            // Close strikes are the common ones.
            bool cloud = Random.value < 0.55f;
            // Close strikes land 75..150 m away, far ones 180..600 m.
            float distance = cloud ? Random.Range(75f, 150f) : Random.Range(180f, 600f);
            float angle = Random.Range(-70f, 70f);

            Vector3 direction = Quaternion.Euler(0f, angle, 0f) * forward;
            Vector3 ground = head.position + direction * distance;
            ground.y = head.position.y - 6f;

            _flashStart = Time.time;
            // A close strike at storm 0.25 gives 0.7; a far one at storm 1 gives 0.45.
            _flashPower = (cloud ? 1f : 0.45f) * Mathf.Lerp(0.6f, 1f, storm);

            // Only close strikes draw a bolt; far ones are a dimmer flash alone.
            if (cloud) DrawBolt(ground, head.position.y + 62f);

            // Thunder plays from 30 metres along the strike's bearing.
            _thunderFrom = head.position + direction * 30f;
            _thunderAt = Time.time + ThunderDelay(distance) + Random.Range(0f, 0.5f);
            // Volume runs from 1 at 75 m to 0.45 at 600 m; 337.5 m gives 0.725.
            _thunderVolume = Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(75f, 600f, distance));
        }

        private void DrawBolt(Vector3 ground, float top)
        {
            if (_bolt == null) return;

            // Jagged jogs that shrink towards the ground rather than a random walk.
            Vector3 start = new Vector3(ground.x + Random.Range(-12f, 12f), top, ground.z + Random.Range(-12f, 12f));

            // The trunk's top sits up to 12 m off the strike point. Both ends stay fixed and only
            // the 13 inner points jog.
            Vector3[] points = new Vector3[15];
            for (int i = 0; i <= 14; i++)
            {
                float t = i / 14f;
                Vector3 p = Vector3.Lerp(start, ground, t);
                if (i > 0 && i < 14)
                {
                    // About 5 m near the top, shrinking toward 2 m at the ground.
                    float jog = 5f * (1f - t * 0.6f);
                    p += new Vector3(Random.Range(-jog, jog), Random.Range(-1.5f, 1.5f), Random.Range(-jog, jog));
                }
                points[i] = p;
            }

            _bolt.positionCount = points.Length;
            _bolt.SetPositions(points);

            // The branch leaves the trunk and stops: one fork reads as lightning.
            int from = Random.Range(3, 8);
            // Random.Range with ints excludes the top, so the fork leaves trunk point 3 to 7.
            Vector3[] fork = new Vector3[6];
            fork[0] = points[from];
            // Each of the five steps goes 3 to 6 m along this downward-leaning direction, plus up
            // to 2 m sideways.
            Vector3 down = new Vector3(Random.Range(-1f, 1f), -0.9f, Random.Range(-1f, 1f)).normalized;
            for (int i = 1; i < fork.Length; i++)
                fork[i] = fork[i - 1] + down * Random.Range(3f, 6f) + new Vector3(Random.Range(-2f, 2f), 0f, Random.Range(-2f, 2f));

            _branch.positionCount = fork.Length;
            _branch.SetPositions(fork);

            ShowBolt(true);
        }

        private void ShowBolt(bool visible)
        {
            _boltVisible = visible;
            if (_bolt != null) _bolt.enabled = visible;
            if (_branch != null) _branch.enabled = visible;
        }

        private static LineRenderer CreateLine(Transform root, string name, Material material, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);

            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;

            line.widthMultiplier = width;
            // Tapers to 35% width at the end.
            line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.35f);

            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Sharp corners keep the jogs jagged.
            line.numCornerVertices = 0;
            line.enabled = false;

            return line;
        }
    }
}
