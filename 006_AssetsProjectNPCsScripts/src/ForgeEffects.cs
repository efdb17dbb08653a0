using Assets.Project.Core.Scripts.Audio;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    public sealed class ForgeEffects : MonoBehaviour
    {
        [SerializeField] ParticleSystem fire;
        [SerializeField] ParticleSystem smoke;
        [SerializeField] ParticleSystem sparks;
        [SerializeField] ParticleSystem steam;
        [SerializeField] Light glow;
        [SerializeField] Transform bellows;
        Transform player;
        float nextCheck;
        float pump;
        public int HammerHits { get; private set; }

        /// <summary>Se a forja está acesa (jogador por perto).</summary>
        public bool Nearby => near;
        /// <summary>
        /// Starting true means the first check only acts when the player starts out far away.
        /// </summary>
        bool near = true;
        Vector3 bellowsRest = Vector3.one;

        public void Configure(ParticleSystem flame, ParticleSystem chimney, ParticleSystem impact, ParticleSystem waterSteam, Light light, Transform bellow)
        { fire = flame; smoke = chimney; sparks = impact; steam = waterSteam; glow = light; bellows = bellow; }

        void Start()
        {
            player = GameObject.FindGameObjectWithTag("Player")?.transform;
            if (bellows != null) bellowsRest = bellows.localScale;
        }

        void Update()
        {
            if (Time.time >= nextCheck)
            {
                // The distance check runs every 0.4 s, not every frame.
                nextCheck = Time.time + 0.4f;
                // With no Player-tagged object the forge always stays lit. Near means within 32 m,
                // compared squared.
                bool nowNear = player == null || (player.position - transform.position).sqrMagnitude < 32f * 32f;
                if (near != nowNear)
                {
                    near = nowNear;
                    if (near) { fire?.Play(); smoke?.Play(); }
                    else { fire?.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); smoke?.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); sparks?.Clear(); steam?.Clear(); }
                }
            }

            if (glow != null)
            {
                glow.enabled = near;
                // Intensity wavers between 0.86 and 1.34.
                glow.intensity = 1.1f + 0.15f * Mathf.Sin(Time.time * 5.7f) + 0.09f * Mathf.Sin(Time.time * 11.1f);
            }

            // A pump decays from 1 to 0 over 0.5 s and squashes the bellows by up to 30% in
            // height.
            pump = Mathf.MoveTowards(pump, 0f, Time.deltaTime * 2f);
            if (bellows != null)
                bellows.localScale = Vector3.Scale(bellowsRest, new Vector3(1f, 1f - 0.3f * pump, 1f));
        }

        public void Strike()
        {
            // Far from the player, strikes make no effect and are not counted.
            if (!near) return;
            HammerHits++;
            sparks?.Emit(12);
            Sfx.Play("core:anvil_hammer", sparks != null ? sparks.transform.position : transform.position, 1f, 1f);
        }

        public void Pump()
        {
            if (!near) return;
            pump = 1f;
            fire?.Emit(5);
            Sfx.Play("core:forge_bellows", bellows != null ? bellows.position : transform.position, 1f, 1f);
        }

        public void Quench()
        {
            if (!near) return;
            steam?.Emit(16);
            Sfx.Play("core:forge_quench", steam != null ? steam.transform.position : transform.position, 1f, 1f);
        }
    }
}
