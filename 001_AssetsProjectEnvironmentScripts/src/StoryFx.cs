using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Haptics;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// Effects story events reach for when discovery alone would miss them: explosions,
    /// ruin collapses, the dry plume that used to mark a set charge. They piggyback on the
    /// weather FX materials, so everything people see blowing up matches the torrents.
    public static class StoryFx
    {
        /// A bright core, a dark fireball, a low billow of dust and chunky debris flung
        /// skyward. Shake plus a hard rumble sell the blast even off-screen.
        public static void Explosion(Vector3 position, float size = 1f, string sound = "core:story_blast")
        {
            // The root lives 6 s, longer than any particle here (2.8 s at most, plus the 0.2 s
            // emission window), so no burst is cut off.
            var root = Root("StoryFx_Explosion", position, 6f);

            // Core flash: few particles, a quarter second, no gravity. Being bolts, they shrink
            // over life instead of growing.
            Burst(root, WeatherShape.Bolt, new Color(1f, 0.78f, 0.4f, 1f),
                count: 6, life: 0.25f, minSize: 1.6f * size, maxSize: 2.6f * size, speed: 0.5f * size,
                upward: 1f, gravity: 0f);
            Burst(root, WeatherShape.Puff, new Color(0.3f, 0.27f, 0.25f, 0.85f),
                count: 26, life: 2.2f, minSize: 0.9f * size, maxSize: 1.7f * size, speed: 2.8f * size,
                upward: 0.9f, gravity: -0.15f);
            Burst(root, WeatherShape.Puff, new Color(0.62f, 0.54f, 0.42f, 0.7f),
                count: 18, life: 2.8f, minSize: 0.6f * size, maxSize: 1.4f * size, speed: 3.6f * size,
                upward: 0.15f, gravity: 0.05f, flat: true);
            // Debris is tiny and fast, with positive gravity, so it arcs up and falls back while
            // the puffs above it still rise.
            Burst(root, WeatherShape.Puff, new Color(0.18f, 0.15f, 0.12f, 1f),
                count: 22, life: 1.4f, minSize: 0.08f * size, maxSize: 0.16f * size, speed: 6.5f * size,
                upward: 0.75f, gravity: 1.6f);

            if (!string.IsNullOrEmpty(sound))
                Sfx.Play(sound, position + Vector3.up, 1f, 1f);
            // Shake grows with size but stays within 0.2..0.9: size 1 gives 0.35, and size 3 would
            // give 1.05 but is held to 0.9.
            CameraShake.Add(Mathf.Clamp(0.35f * size, 0.2f, 0.9f));
            Rumble.Play(Rumble.Slam);
        }

        /// The dark column the axe-crystal charge puts up once set.
        public static void Plume(Vector3 position, float height = 8f)
        {
            // 7 s covers the 5 s top lifetime of the dark column.
            var root = Root("StoryFx_Plume", position, 7f);
            // Rise speed follows the requested height, with a floor of 0.5 m/s. Height 8 gives
            // about 3.1 m/s, used both as start speed and as upward pull.
            float speed = Mathf.Max(0.5f, height / 2.6f);
            Burst(root, WeatherShape.Puff, new Color(0.2f, 0.19f, 0.18f, 1f),
                count: 70, life: 5f, minSize: 2.2f, maxSize: 4.2f, speed: speed,
                upward: speed, gravity: -0.02f, spread: 1f);
            Burst(root, WeatherShape.Puff, new Color(0.42f, 0.38f, 0.34f, 0.9f),
                count: 36, life: 4.5f, minSize: 1.8f, maxSize: 3.4f, speed: speed * 0.75f,
                upward: speed * 0.75f, gravity: -0.02f, spread: 1.6f);
        }

        /// A low drift of dust along the floor: a wind gust sweeping a chamber, a ruin
        /// settling. Wide and flat so it reads from across the room.
        public static GameObject Dust(Vector3 position, float width, string sound = null)
        {
            var root = Root("StoryFx_Dust", position, 5f);
            // Wider drifts throw more dust: width 2 gives 12 + 12 = 24 particles.
            Burst(root, WeatherShape.Puff, new Color(0.58f, 0.52f, 0.44f, 0.75f),
                count: Mathf.RoundToInt(12f + width * 6f), life: 2.6f, minSize: 0.5f, maxSize: 1.2f, speed: 1.4f,
                upward: 0.35f, gravity: -0.05f, flat: true, spread: width);
            if (!string.IsNullOrEmpty(sound))
                Sfx.Play(sound, position + Vector3.up, 1f, 1f);
            // Returned so the caller can hold it. Outside play mode nothing removes it, so the
            // caller must.
            return root.gameObject;
        }

        /// The cave settling overhead: dust drifting down from just below the ceiling,
        /// grit falling fast with it, and a heavier blanket rolling along the floor.
        /// `light` thins the overhead dust and leaves out the floor blanket. The amount
        /// still scales with the width, so a bigger chamber throws more.
        public static void CeilingDust(Vector3 floorPosition, float width, float ceiling, bool light = false)
        {
            var root = Root("StoryFx_CeilingDust", floorPosition, 6f);
            // Overhead dust starts 0.15 m under the ceiling and never below 1 m; a ceiling of 4
            // puts it at 3.85. Any height above 0.3 turns the burst into a box emitter at that
            // height.
            float topHeight = Mathf.Max(1f, ceiling - 0.15f);
            // Light thins both overhead bursts to 45%: width 3 gives (14 + 24) * 0.45 = 17.1,
            // rounded to 17.
            float weight = light ? 0.45f : 1f;
            Burst(root, WeatherShape.Puff, new Color(0.66f, 0.6f, 0.52f, 0.6f),
                count: Mathf.RoundToInt((14f + width * 8f) * weight), life: 3.6f, minSize: 0.18f, maxSize: 0.45f, speed: 0.15f,
                upward: 0f, gravity: 0.09f, spread: width, height: topHeight);
            Burst(root, WeatherShape.Puff, new Color(0.3f, 0.27f, 0.24f, 1f),
                count: Mathf.RoundToInt((10f + width * 6f) * weight), life: 1.4f, minSize: 0.04f, maxSize: 0.09f, speed: 0.1f,
                upward: 0f, gravity: 1.6f, spread: width, height: topHeight);
            if (!light)
                Burst(root, WeatherShape.Puff, new Color(0.62f, 0.56f, 0.48f, 0.5f),
                    count: 10, life: 3f, minSize: 0.5f, maxSize: 1.1f, speed: 0.6f,
                    upward: 0.12f, gravity: -0.02f, flat: true, spread: width * 0.8f);
        }

        /// The floor giving way: a dust cloud, debris falling from above, a shake.
        public static void Collapse(Vector3 position, float width)
        {
            var root = Root("StoryFx_Collapse", position, 6f);
            Burst(root, WeatherShape.Puff, new Color(0.44f, 0.4f, 0.35f, 0.9f),
                count: 34, life: 3.2f, minSize: 0.7f, maxSize: 1.6f, speed: 2.2f,
                upward: 0.6f, gravity: -0.05f, spread: width);
            Burst(root, WeatherShape.Puff, new Color(0.25f, 0.22f, 0.2f, 1f),
                count: 30, life: 1.6f, minSize: 0.07f, maxSize: 0.15f, speed: 1.2f,
                upward: 0.1f, gravity: 2.6f, spread: width, height: 2.6f);
            Sfx.Play("core:tunnel_collapse", position + Vector3.up, 1f, 1f);
            CameraShake.Add(0.8f);
            Rumble.Play(Rumble.Slam);
        }

        /// One-shot emitters that free themselves once their longest-lived particle is
        /// gone, so callers can fire and forget. Outside play (tests, editor tools)
        /// nothing removes them and the caller owns the object, exactly as `Dust` says.
        static Transform Root(string name, Vector3 position, float life)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            // The delayed Destroy is only scheduled in play mode. In the editor the object stays.
            if (Application.isPlaying)
                Object.Destroy(go, life);
            return go.transform;
        }

        /// A one-shot burst in world space that fades out over its life, growing as it
        /// goes (bolts shrink instead).
        static void Burst(Transform root, WeatherShape shape, Color color, int count,
            float life, float minSize, float maxSize, float speed, float upward, float gravity,
            bool flat = false, float spread = 0.3f, float height = 0.3f)
        {
            var mat = WeatherMaterials.For(shape);
            // With no material for the shape, nothing is added, and the root still expires on its
            // own timer.
            if (mat == null)
                return;
            var go = new GameObject(shape.ToString());
            // The local position stays at zero, so the burst sits on the root.
            go.transform.SetParent(root, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing, and Unity rejects a new duration on a
            // playing system. It is stopped and cleared before the main module is set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // With one burst at time 0 and no looping, the short duration only ends emission.
            // Particles outlive it.
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startColor = color;
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Leaves 4 slots of headroom over the burst so none of it is dropped.
            main.maxParticles = count + 4;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // The count is cast to short, so a burst must stay within 32767.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

            var shp = ps.shape;
            shp.shapeType = flat ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Hemisphere;
            shp.radius = Mathf.Max(0.05f, spread);
            // A circle faces along its own axis. Tipped -90 degrees about X, it lies flat on the
            // floor.
            if (flat) shp.rotation = new Vector3(-90f, 0f, 0f);
            // Only heights above the 0.3 default take effect. They replace the circle or
            // hemisphere with a box spread * 2 wide, 0.2 high and 1.2 deep.
            if (height > 0.3f)
            {
                shp.shapeType = ParticleSystemShapeType.Box;
                shp.scale = new Vector3(spread * 2f, 0.2f, 1.2f);
                shp.position = new Vector3(0f, height, 0f);
            }

            var vel = ps.velocityOverLifetime;
            // The upward pull is added in world space on top of the start speed, so it lifts even
            // where the shape points sideways.
            vel.enabled = upward != 0f;
            if (upward != 0f)
            {
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                vel.y = new ParticleSystem.MinMaxCurve(upward * 0.5f, upward);
                vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            }

            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Large puffs (minSize above 0.3) are braked hard so they hang. Grit and bolts keep
            // most of their momentum. The cap is the burst's own top speed.
            limit.dampen = shape == WeatherShape.Puff && minSize > 0.3f ? 0.12f : 0.02f;
            limit.limit = speed;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Bolts drop to 20% of their start size; puffs ease from half to 1.6 times it.
            size.size = new ParticleSystem.MinMaxCurve(1f, shape == WeatherShape.Bolt
                ? AnimationCurve.Linear(0f, 1f, 1f, 0.2f)
                : AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.6f));

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // White keys leave the start color as it is. Alpha stays near full up to 40% of life,
            // then fades to zero.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.SetActiveVertexStreams(new System.Collections.Generic.List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position,
                ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV,
                ParticleSystemVertexStream.Custom1X,
            });

            ps.Play();
        }
    }
}
