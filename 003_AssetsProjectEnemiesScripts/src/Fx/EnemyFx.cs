/*
 * Draws boss special attacks (expanding shockwave rings, delayed ground eruptions and flying
 * projectiles) and applies each attack's damage, knockback, poison and frost to whatever they
 * catch. Shockwave, Erupt and Launch only add records to lists; Update then moves flashes, waves,
 * eruptions and projectiles forward every frame, and each record removes itself when its time or
 * travel runs out. Mesh visuals are pooled objects handed out by Rent and Return and tinted
 * through one reused MaterialPropertyBlock, while sparks, embers, debris, dust and glow are single
 * particles emitted into serialized particle systems. One instance per scene is reached through
 * Instance, which loads or builds it on first use. Awake builds the meshes the pool draws with, so
 * renting depends on Awake having run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Fx
{
    /// <summary>
    /// Os efeitos dos golpes especiais dos chefes: ondas de choque, erupções, projéteis.
    /// Também aplica o dano, o empurrão, o veneno e o gelo de cada golpe a quem for atingido.
    /// </summary>
    [DisallowMultipleComponent]
    public class EnemyFx : MonoBehaviour
    {
        /// <summary>
        /// Built on the first CrowArrowMesh call and kept for reuse; OnDestroy destroys it with the
        /// other generated meshes.
        /// </summary>
        private UnityEngine.Mesh arrowMesh;
        /// <summary>
        /// Built on the first BurialBones call, then shared by every bone rented afterwards.
        /// </summary>
        private UnityEngine.Mesh _burialBone;

        /// <summary>
        /// Path under a Resources folder that Instance loads the prefab from.
        /// </summary>
        public const string PrefabResource    = "Fx/EnemyFx";

        /// <summary>
        /// Any of these particle systems may be left unassigned; the matching emitter method then
        /// returns without emitting anything.
        /// </summary>
        [Tooltip("Faíscas: cubinhos que brilham, saltam e caem.")] [SerializeField] private ParticleSystem sparks;
        [Tooltip("Brasas: cubinhos que brilham e sobem devagar, tremendo.")]       [SerializeField] private ParticleSystem embers;
        [Tooltip("Lascas de pedra e terra: cubos sólidos, pesados.")]              [SerializeField] private ParticleSystem debris;
        [Tooltip("Poeira, fumaça e névoa: cubos grandes e moles que crescem e somem.")]
        [SerializeField] private ParticleSystem dust;
        [Tooltip("Brilho sem gravidade: carga puxada para a arma, línguas de fogo, rastro dos projéteis.")]
        [SerializeField] private ParticleSystem glow;
        /// <summary>
        /// When the material a visual needs is missing, Rent returns null and every ring, pillar,
        /// disc, bone and projectile body that needs it is skipped.
        /// </summary>
        [Tooltip("Aditivo, cor por vértice (anéis, colunas, rastros, projéteis).")] [SerializeField] private Material glowMaterial;
        [Tooltip("Transparente comum, cor por vértice (miolo dos círculos de aviso).")] [SerializeField] private Material shadeMaterial;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy by the instance that owns it; Instance creates one
        /// on demand.
        /// </summary>
        private static EnemyFx _instance;
        /// <summary>
        /// Static, so the missing-prefab warning is logged once even if the fallback object is
        /// created again later.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Created in Awake and reused by every Paint call, so Paint can only be used after Awake.
        /// </summary>
        private UnityEngine.MaterialPropertyBlock _block;
        /// <summary>
        /// _ring and _thinRing differ only in the argument Awake passes to EnemyFxMeshes.Ring;
        /// Ring() picks between them with its thin flag.
        /// </summary>
        private UnityEngine.Mesh _ring;
        private UnityEngine.Mesh _thinRing;
        private UnityEngine.Mesh _disc;
        private UnityEngine.Mesh _pillar;
        private UnityEngine.Mesh _arc;
        /// <summary>
        /// Body of the default projectile look; Awake takes it from the sparks renderer when that
        /// has a mesh.
        /// </summary>
        private UnityEngine.Mesh _cube;
        /// <summary>
        /// Shader property id looked up once and reused by every Paint call.
        /// </summary>
        private static readonly int BaseColor = UnityEngine.Shader.PropertyToID("_BaseColor");
        // máscaras de camada lidas na primeira vez que são pedidas
        private static int _playerMask = -1;
        private static int _wallMask = -1;
        private static int _groundMask = -1;

        /// <summary>
        /// A flecha do corvo: haste de quatro faixas, ponta de quatro faces e duas aletas cruzadas na cauda,
        /// cada aleta com face dos dois lados.
        /// </summary>
        private UnityEngine.Mesh CrowArrowMesh()
        {
            if (arrowMesh != null) return arrowMesh;
            var v = new List<UnityEngine.Vector3>();
            var tris = new List<int>();
            void Face(UnityEngine.Vector3 a, UnityEngine.Vector3 b, UnityEngine.Vector3 c, UnityEngine.Vector3 d)
            {
                int at = v.Count;
                v.AddRange(new[] { a, b, c, d });
                tris.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            }
            for (int i = 0; i < 4; i++) // as quatro faixas da haste (z -0,32 → 0,23) e as quatro faces da ponta
            {
                float a0 = i * Mathf.PI / 2f, a1 = (i + 1) * Mathf.PI / 2f;
                UnityEngine.Vector3 n0 = new UnityEngine.Vector3(Mathf.Cos(a0) * 0.022f, Mathf.Sin(a0) * 0.022f, -0.32f);
                UnityEngine.Vector3 n1 = new UnityEngine.Vector3(Mathf.Cos(a1) * 0.022f, Mathf.Sin(a1) * 0.022f, -0.32f);
                Face(n0, n1, n1 + UnityEngine.Vector3.forward * 0.55f, n0 + UnityEngine.Vector3.forward * 0.55f);
                UnityEngine.Vector3 f0 = new UnityEngine.Vector3(Mathf.Cos(a0) * 0.09f, Mathf.Sin(a0) * 0.09f, 0.18f);
                UnityEngine.Vector3 f1 = new UnityEngine.Vector3(Mathf.Cos(a1) * 0.09f, Mathf.Sin(a1) * 0.09f, 0.18f);
                Face(f0, f1, new UnityEngine.Vector3(0, 0, 0.36f), new UnityEngine.Vector3(0, 0, 0.36f));
            }
            bool[] swaps = { false, true }; // as duas aletas da cauda, em cruz, com face dos dois lados
            for (int k = 0; k < 2; k++)
            {
                bool swap = swaps[k];
                UnityEngine.Vector3 q(float x, float z) => swap ? new UnityEngine.Vector3(0, x, z) : new UnityEngine.Vector3(x, 0, z);
                Face(q(-0.085f, -0.28f), q(0.085f, -0.28f), q(0.035f, -0.12f), q(-0.035f, -0.12f));
                Face(q(-0.035f, -0.12f), q(0.035f, -0.12f), q(0.085f, -0.28f), q(-0.085f, -0.28f));
            }
            arrowMesh = new UnityEngine.Mesh { name = "Hollow crow broadhead" };
            arrowMesh.SetVertices(v);
            arrowMesh.SetTriangles(tris, 0);
            var col = new UnityEngine.Color[v.Count];
            for (int i = 0; i < col.Length; i++) col[i] = UnityEngine.Color.white;
            arrowMesh.colors = col;
            arrowMesh.RecalculateNormals();
            arrowMesh.RecalculateBounds();
            return arrowMesh;
        }


        /// <summary>Três ossos que saem do chão e afundam, com pó e luz.</summary>
        private void BurialBones(UnityEngine.Vector3 at, float radius, float height, UnityEngine.Color spirit, UnityEngine.Color soil)
        {
            if (_burialBone == null)
            {
                var box = EnemyFxMeshes.Cube();
                var parts = new[]
                {
                    new UnityEngine.CombineInstance { mesh = box, transform = UnityEngine.Matrix4x4.TRS(UnityEngine.Vector3.up * 0.5f, UnityEngine.Quaternion.identity, new UnityEngine.Vector3(0.13f, 0.8f, 0.13f)) },
                    new UnityEngine.CombineInstance { mesh = box, transform = UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(-0.055f, 0.1f, 0f), UnityEngine.Quaternion.identity, new UnityEngine.Vector3(0.16f, 0.2f, 0.22f)) },
                    new UnityEngine.CombineInstance { mesh = box, transform = UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(0.055f, 0.1f, 0f), UnityEngine.Quaternion.identity, new UnityEngine.Vector3(0.16f, 0.2f, 0.22f)) },
                    new UnityEngine.CombineInstance { mesh = box, transform = UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(-0.055f, 0.9f, 0f), UnityEngine.Quaternion.identity, new UnityEngine.Vector3(0.16f, 0.2f, 0.22f)) },
                    new UnityEngine.CombineInstance { mesh = box, transform = UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(0.055f, 0.9f, 0f), UnityEngine.Quaternion.identity, new UnityEngine.Vector3(0.16f, 0.2f, 0.22f)) },
                };
                _burialBone = new UnityEngine.Mesh { name = "Burial bone" };
                _burialBone.CombineMeshes(parts); // osso branco, com nódulo nas duas pontas
                var col = new UnityEngine.Color[_burialBone.vertexCount];
                for (int i = 0; i < col.Length; i++) col[i] = UnityEngine.Color.white;
                _burialBone.colors = col;
            }
            for (int i = 0; i < 3; i++) // um em cada terça do círculo
            {
                float yaw = i * 120f + 25f;
                UnityEngine.Vector3 off = UnityEngine.Quaternion.Euler(0f, yaw, 0f) * UnityEngine.Vector3.forward * radius * 0.45f;
                var v = Rent(_burialBone, false);
                if (v == null) continue;
                UnityEngine.Vector3 c = at + off;
                v.T.SetPositionAndRotation(c, UnityEngine.Quaternion.Euler(i == 1 ? 12 : -9, yaw, i == 2 ? 14 : -6));
                // sobe, fica um instante e afunda
                AddFlash(v, FlashKind.BurialBone, c, 1f, 1f, height * (i == 0 ? 1f : 0.75f), 0.8f, new UnityEngine.Color(0.84f, 0.87f, 0.72f, 0.95f));
            }
            GroundFlash(at, radius * 0.8f, 0.2f, new UnityEngine.Color(spirit.r, spirit.g, spirit.b, 0.4f));
            Ring(at, radius * 0.4f, radius * 1.2f, 0.35f, spirit, false);
            Debris(at, radius, 12, soil);
            Dust(at, radius, 5, soil, 0.45f, 1.1f);
        }

        /// <summary>
        /// -1 means not read yet. GetMask returns 0 rather than a negative value when the layer is
        /// missing, so the result is still cached and the queries then match nothing.
        /// </summary>
        private static int PlayerMask => _playerMask < 0 ? _playerMask = UnityEngine.LayerMask.GetMask("Player") : _playerMask;

        /// <summary>
        /// Layers that block line of sight for waves, stop eruptions from being placed and stop
        /// projectiles.
        /// </summary>
        private static int WallMask => _wallMask < 0
            ? _wallMask = UnityEngine.LayerMask.GetMask("Ground", "Obstacle", "Barrier")
            : _wallMask;

        /// <summary>
        /// Layers that TryGround accepts as floor.
        /// </summary>
        private static int GroundMask => _groundMask < 0
            ? _groundMask = UnityEngine.LayerMask.GetMask("Ground", "Obstacle", "Default")
            : _groundMask;

        // ------------------------------------------------------------------
        // Onda de choque

        // O que o disparo ataca e como.
        public struct Strike { public EnemyHealth Owner; public float Damage; public float Knockback; public float Poison; public float Frost; public bool Unblockable; }

        /// <summary>
        /// A null or disabled spec does nothing. Otherwise the wave only registers here, and
        /// TickWaves grows it, draws it and tests for hits from the next Update on.
        /// </summary>
        public void Shockwave(UnityEngine.Vector3 origin, Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ShockwaveSpec spec,
                              Strike strike, UnityEngine.Color color, UnityEngine.Color dustColor)
        {
            if (spec == null || !spec.Enabled) return;
            // DoneAt = -1 marks a wave that is still growing. Front and Glow may come back null
            // when a material or mesh is missing, and the wave then runs without visuals but can
            // still hit.
            var w = new Wave
            {
                Origin = origin, Radius = spec.radius, Speed = spec.speed, Width = spec.width,
                Start = UnityEngine.Time.time, Strike = strike, Color = color, DustColor = dustColor, DoneAt = -1f,
                Front = Rent(_ring, glow: true),  // a frente: o halo mais grosso
                Glow  = Rent(_thinRing, glow: true),
            };
            // The front ring sits just above the ground and the glow ring higher, at 0.3, so they
            // don't z-fight.
            if (w.Front != null) w.Front.T.SetPositionAndRotation(origin + UnityEngine.Vector3.up * 0.06f, UnityEngine.Quaternion.identity);
            if (w.Glow  != null) w.Glow.T.SetPositionAndRotation(origin  + UnityEngine.Vector3.up * 0.3f, UnityEngine.Quaternion.identity);
            _waves.Add(w);
        }

        private void TickWaves(float now)
        {
            // Walks backwards because finished waves are removed by moving the last entry into
            // slot i. That entry has already been handled this frame.
            for (int i = _waves.Count - 1; i >= 0; i--)
            {
                var w = _waves[i];
                // Radius grows linearly and stops at the limit. Example: Speed 8 and Radius 6 give
                // r = 4 at 0.5 s and r = 6 from 0.75 s on.
                float r = UnityEngine.Mathf.Min(w.Radius, (now - w.Start) * w.Speed);
                // o anel some aos poucos depois de chegar no limite
                float fade = w.DoneAt < 0f ? 1f : 1f - (now - w.DoneAt) / 0.20f;
                // Once DoneAt is set the ring fades out over 0.2 s, then both visuals go back to
                // the pool and the wave is removed.
                if (fade <= 0f) { Return(w.Front); Return(w.Glow); _waves[i] = _waves[_waves.Count - 1]; _waves.RemoveAt(_waves.Count - 1); continue; }
                // Alpha runs from 1 at the centre down to 0.45 at the limit. With r = 3 of 6 it is
                // 0.725, then multiplied by the fade.
                float a = UnityEngine.Mathf.Lerp(1f, 0.45f, r / w.Radius) * fade; // bem forte de início, clareando na borda
                if (w.Front != null)
                {
                    // Scale never drops below 0.05, so the first frames (r near 0) don't collapse
                    // the ring to zero size.
                    w.Front.T.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.05f, r);
                    var c = w.Color; c.a *= a; Paint(w.Front, c);
                }
                if (w.Glow != null)
                {
                    // The glow ring is scaled only in x and z, at 97% of the front, so it sits
                    // just inside the front while its height stays 1.
                    w.Glow.T.localScale = new UnityEngine.Vector3(UnityEngine.Mathf.Max(0.05f, r * 0.97f), 1f, UnityEngine.Mathf.Max(0.05f, r * 0.97f));
                    var g = w.Color; g.a *= a * 0.5f; Paint(w.Glow, g);
                }
                // Ground particles are only emitted while the wave is growing and past 0.3, so no
                // dust piles up at the origin.
                if (w.DoneAt < 0f && r > 0.3f)
                {
                    // poeira e faísca subindo do chão onde a onda passa
                    int n = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(r * 1.2f), 1, 6);
                    // n = round(r × 1.2) clamped to 1..6: r = 2 gives 2 points and r = 5 already
                    // reaches 6. Even k emits a spark and odd k a dust puff, so n = 1 gives a
                    // single spark.
                    for (int k = 0; k < n; k++)
                    {
                        float ang = UnityEngine.Random.Range(0f, UnityEngine.Mathf.PI * 2f);
                        UnityEngine.Vector3 p = w.Origin + new UnityEngine.Vector3(UnityEngine.Mathf.Sin(ang), 0f, UnityEngine.Mathf.Cos(ang)) * r;
                        if (k % 2 == 1) Dust(p, 0.3f, 1, w.DustColor, 0.6f, 0.7f);
                        if (k % 2 == 0) Sparks(p, 0.2f, w.Color, 1, 1.4f);
                    }
                }
                // Stops testing after the first hit (or a strike with nothing to apply) and once
                // growth ends. This runs before DoneAt is set below, so the frame that reaches the
                // full radius is still tested.
                if (!w.HeroDone && w.DoneAt < 0f) w.HeroDone = TryWaveHit(w, r);
                // Previous keeps last frame's radius, so the next test covers the ring swept
                // between two frames and a fast wave can't skip over the target.
                w.Previous = r;
                if (r >= w.Radius && w.DoneAt < 0f) w.DoneAt = now;
            }
        }

        private bool TryWaveHit(Wave wave, float radius)
        {
            // A strike with neither damage nor knockback counts as done at once, so no physics
            // queries are made for it.
            if (wave.Strike.Damage <= 0f && wave.Strike.Knockback <= 0f) return true;
            // A coarse sphere around the origin, big enough for the whole ring plus its width and
            // a margin. The result is capped at the 8 slots of _hits.
            int n = UnityEngine.Physics.OverlapSphereNonAlloc(wave.Origin + UnityEngine.Vector3.up * 0.6f,
                                                              radius + wave.Width + 1f, _hits, PlayerMask, UnityEngine.QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                // The receiver can sit on a parent of the collider that was hit, so it is searched
                // upward from the collider.
                var recv = _hits[i].GetComponentInParent<Assets.Project.Core.Scripts.Combat.Interfaces.IAttackReceiver>();
                if (recv == null) continue;
                var p = ((UnityEngine.Component)recv).transform.position;
                // Distance from the centre is measured on the ground plane; height is checked
                // separately by OnWaveGround.
                var off = p - wave.Origin; off.y = 0f;
                // Any failed check ends this frame's test with false, so the wave keeps testing on
                // later frames while it grows.
                if (!EnemyFxMath.WaveCrosses(wave.Previous, radius, wave.Width, off.magnitude, 0.3f)) return false;
                if (!EnemyFxMath.OnWaveGround(p.y, wave.Origin.y)) return false;
                // A wall between the origin and the target, at waist height 0.5, shields the
                // target.
                if (UnityEngine.Physics.Linecast(wave.Origin + UnityEngine.Vector3.up * 0.5f,
                                                 p + UnityEngine.Vector3.up * 0.5f, WallMask, UnityEngine.QueryTriggerInteraction.Ignore)) return false;
                // Returning true here sets HeroDone, so one wave strikes at most once.
                Apply(recv, _hits[i], wave.Strike, wave.Origin);
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Erupções em pista

        public void Erupt(Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionSpec spec, UnityEngine.Vector3 origin, UnityEngine.Vector3 forward,
                          UnityEngine.Transform target, Strike strike, UnityEngine.Color color, UnityEngine.Color dustColor)
        {
            // A null or disabled spec does nothing. Otherwise each point becomes an Eruption
            // record that TickEruptions places, sets off and removes later.
            if (spec == null || !spec.Enabled) return;
            // With no target, the aim point is one spacing straight ahead along forward.
            var toTarget = target != null ? target.position : origin + forward * spec.spacing;
            // The points are laid out by a System.Random seeded from Unity's generator, so the
            // layout changes on every cast.
            var points = EnemyFxMath.EruptionPoints(spec, origin, forward, toTarget, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
            float now = UnityEngine.Time.time;
            var placed = new List<UnityEngine.Vector3>(); // no leque: as direções já barradas
            foreach (var p in points)
            {
                UnityEngine.Vector3 spot = p.Position;
                // Points that follow the target skip the wall and ground checks here; Place puts
                // them under the target when their time comes.
                if (!p.FollowsTarget)
                {
                    // ponto fixo: no leque, uma direção já barrada não volta a nascer
                    var dir = spot - origin; dir.y = 0f;
                    bool spread = false;
                    // Only in the Line pattern are blocked directions remembered, so later points
                    // along a blocked direction are dropped.
                    if (spec.pattern == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionPattern.Line)
                    {
                        var u = dir.normalized;
                        // A dot above 0.999 means the two directions are within about 2.6 degrees
                        // of each other, close enough to count as the same direction.
                        foreach (var at in placed) if (UnityEngine.Vector3.Dot(at, u) > 0.999f) spread = true;
                        if (spread) continue;
                    }
                    // parede no caminho ou sem chão embaixo: não nasce
                    if (UnityEngine.Physics.Linecast(origin + UnityEngine.Vector3.up * 0.6f, spot + UnityEngine.Vector3.up * 0.6f, WallMask, UnityEngine.QueryTriggerInteraction.Ignore)
                        || !TryGround(spot, out spot))
                    {
                        // Recording the direction of a blocked point makes a wall or drop-off cut
                        // off every later point along that direction in the Line pattern.
                        if (spec.pattern == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionPattern.Line) placed.Add(dir.normalized);
                        continue;
                    }
                }
                // Each point starts Step × interval seconds after the cast. Example: Step 2 and
                // interval 0.15 start the warning 0.3 s later; it erupts delay seconds after that,
                // and the record ends 0.6 s after the eruption.
                float at0 = now + p.Step * spec.interval;
                _eruptions.Add(new Eruption
                {
                    Position = spot, Follow = p.FollowsTarget ? target : null,
                    SpawnAt = at0, EruptAt = at0 + spec.delay, EndAt = at0 + spec.delay + 0.6f,
                    Radius = spec.radius, Height = spec.height, Look = spec.look, Strike = strike, Color = color, DustColor = dustColor,
                });
            }
        }

        /// <summary>
        /// Runs each eruption through three phases: waiting until SpawnAt, showing a pulsing
        /// warning circle until EruptAt, then a fading aftermath until EndAt.
        /// </summary>
        private void TickEruptions(float now)
        {
            for (int i = _eruptions.Count - 1; i >= 0; i--)
            {
                var e = _eruptions[i];
                // Records whose turn hasn't come stay in the list untouched.
                if (now < e.SpawnAt) continue;
                // Placement and the blast each happen once per record, guarded by the Placed and
                // Erupted flags.
                if (!e.Placed) Place(e);
                if (!e.Erupted && now >= e.EruptAt) Blow(e);
                // When the record ends, its rim and fill go back to the pool (Return ignores
                // nulls) and the record is removed by swapping in the last entry.
                if (now >= e.EndAt) { Return(e.Rim); Return(e.Fill); _eruptions[i] = _eruptions[_eruptions.Count - 1]; _eruptions.RemoveAt(_eruptions.Count - 1); continue; }
                if (!e.Erupted)
                {
                    // t is warning progress from 0 to 1. The 0.05 floor keeps a zero delay from
                    // dividing by zero.
                    float t = UnityEngine.Mathf.Clamp01((now - e.SpawnAt) / UnityEngine.Mathf.Max(0.05f, e.EruptAt - e.SpawnAt));
                    // pulse stays between 0.5 and 1, and its speed rises from 10 to 30 radians per
                    // second as t grows, so the blinking quickens toward the blast.
                    float pulse = 0.75f + 0.25f * UnityEngine.Mathf.Sin((now - e.SpawnAt) * UnityEngine.Mathf.Lerp(10f, 30f, t)); // pisca mais rápido a cada batida
                    if (e.Rim != null)
                    {
                        e.Rim.T.localScale = UnityEngine.Vector3.one * e.Radius;
                        // Rim alpha climbs from half to full over the warning, then the pulse
                        // multiplies it.
                        var c = e.Color; c.a *= UnityEngine.Mathf.Lerp(0.5f, 1f, t) * pulse; Paint(e.Rim, c);
                    }
                    if (e.Fill != null)
                    {
                        // The fill disc grows from nothing to the full radius as a countdown; its
                        // alpha goes from 0.35 to 0.6.
                        e.Fill.T.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.02f, e.Radius * t);
                        var c = e.Color; c.a *= 0.35f + 0.25f * t; Paint(e.Fill, c);
                    }
                }
                else
                {
                    // After the blast, t runs over the remaining 0.6 s of the record.
                    float t = UnityEngine.Mathf.Clamp01((now - e.EruptAt) / UnityEngine.Mathf.Max(0.05f, e.EndAt - e.EruptAt));
                    if (e.Rim != null)
                    {
                        // The rim widens to 1.35 times the radius while fading out linearly.
                        e.Rim.T.localScale = UnityEngine.Vector3.one * e.Radius * UnityEngine.Mathf.Lerp(1f, 1.35f, t);
                        var c = e.Color; c.a *= 1f - t; Paint(e.Rim, c);
                    }
                    if (e.Fill != null)
                    {
                        // The fill fades faster, with the square of (1 - t), starting from 0.4 of
                        // the colour's alpha.
                        var c = e.Color; c.a *= 0.4f * (1f - t) * (1f - t); Paint(e.Fill, c);
                    }
                }
            }
        }

        private void Place(Eruption e) // com o alvo ainda andando, o círculo segue o pé: o que importa é onde ele está na hora
        {
            // Marked first so that TickEruptions calls Place once per record.
            e.Placed = true;
            // For a following point, the ground under the target's current position is used, or
            // the raw position if no ground is found under it.
            if (e.Follow != null) e.Position = TryGround(e.Follow.position, out var here) ? here : e.Follow.position;
            // The rim uses the glow material and the fill uses the plain transparent one; either
            // may be null and is then skipped.
            e.Rim = Rent(_thinRing, glow: true);
            e.Fill = Rent(_disc, false);
            // The rim is lifted 0.05 and the fill 0.04, so the rim draws over the fill.
            if (e.Rim != null) e.Rim.T.SetPositionAndRotation(e.Position + UnityEngine.Vector3.up * 0.05f, UnityEngine.Quaternion.identity);
            if (e.Fill != null) e.Fill.T.SetPositionAndRotation(e.Position + UnityEngine.Vector3.up * 0.04f, UnityEngine.Quaternion.identity);
            // o pilar avisa com o selo; o resto, com o aviso da erupção
            Assets.Project.Core.Scripts.Audio.Sfx.Play(e.Look == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionLook.Pillar ? "core:boss_seal" : "core:boss_eruption_warn", e.Position);
        }

        private void Blow(Eruption e)
        {
            // Set first so that the blast and its damage happen once per record.
            e.Erupted = true;
            UnityEngine.Vector3 at = e.Position;
            float radius = e.Radius;

            // cada aparência tem a sua composição
            switch (e.Look)
            {
                // Each look only changes what is drawn and heard. A look not listed in this switch
                // draws nothing, but the damage below still runs.
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionLook.BurialBones:
                    BurialBones(at, radius, e.Height, e.Color, e.DustColor);
                    Assets.Project.Core.Scripts.Audio.Sfx.Play("core:boss_eruption", at);
                    break;
                // só espinhos: nada de pedra cinza no meio
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionLook.Spikes:
                    // Seven glow streaks start inside 60% of the radius and shoot straight up at 3
                    // to 5 units per second.
                    for (int i = 0; i < 7; i++)
                    {
                        UnityEngine.Vector2 q = UnityEngine.Random.insideUnitCircle * radius * 0.6f;
                        Glow(at + new UnityEngine.Vector3(q.x, 0.1f, q.y), UnityEngine.Vector3.up * UnityEngine.Random.Range(3f, 5f), 0.18f, UnityEngine.Random.Range(0.12f, 0.2f), e.Color);
                    }
                    Debris(at, radius * 1.4f, 14, e.DustColor);
                    Dust(at, radius, 6, e.DustColor, 0.5f, 1.2f);
                    Ring(at, radius * 0.4f, radius * 1.3f, 0.3f, e.Color, false);
                    Assets.Project.Core.Scripts.Audio.Sfx.Play("core:boss_eruption", at);
                    break;
                // coluna de luz no lugar exato que o chefe marcou
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionLook.Pillar:
                    // The pillar is twice the eruption height, 70% of its radius, and at 45% of
                    // the colour's alpha.
                    Pillar(at, radius * 0.7f, e.Height * 2f, 0.6f, new UnityEngine.Color(e.Color.r, e.Color.g, e.Color.b, e.Color.a * 0.45f));
                    GroundFlash(at, radius * 1.1f, 0.3f, e.Color);
                    Ring(at, radius * 0.5f, radius * 1.6f, 0.4f, e.Color, false);
                    Sparks(at + UnityEngine.Vector3.up * 0.2f, radius, e.Color, 16, 3.4f);
                    Embers(at + UnityEngine.Vector3.up * e.Height * 0.4f, new UnityEngine.Vector3(radius * 0.5f, e.Height * 0.5f, radius * 0.5f), e.Color, 10, 1.2f);
                    Assets.Project.Core.Scripts.Audio.Sfx.Play("core:boss_pillar", at);
                    break;
                // só a água: um jato reto, grosso e alto, que cede depressa
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionLook.Geyser:
                    // Fourteen jets start inside 40% of the radius. Their sideways speed is 1.5
                    // times their start offset, so the column flares outward as it rises.
                    for (int i = 0; i < 14; i++)
                    {
                        UnityEngine.Vector2 q = UnityEngine.Random.insideUnitCircle * radius * 0.4f;
                        Glow(at + new UnityEngine.Vector3(q.x, 0.1f, q.y), new UnityEngine.Vector3(q.x * 1.5f, UnityEngine.Random.Range(3.5f, 6f), q.y * 1.5f), UnityEngine.Random.Range(0.25f, 0.4f), UnityEngine.Random.Range(0.07f, 0.13f), e.Color);
                    }
                    Debris(at, radius, 8, e.Color * 0.6f);
                    Dust(at, radius * 1.2f, 6, new UnityEngine.Color(e.Color.r * 0.55f, e.Color.g * 0.7f, e.Color.b * 0.45f, 0.35f), 0.6f, 1.1f);
                    Ring(at, radius * 0.4f, radius * 1.25f, 0.35f, e.Color, false);
                    Assets.Project.Core.Scripts.Audio.Sfx.Play("core:boss_venom_splash", at);
                    break;
                // só labaredas: subindo e se largando, com as brasas e a fuligem por baixo
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionLook.Flames:
                    for (int i = 0; i < 16; i++)
                    {
                        UnityEngine.Vector2 q = UnityEngine.Random.insideUnitCircle * radius * 0.55f;
                        // Each of the sixteen flames gets a colour shifted up to 60% of the way
                        // toward a warm yellow, with the colour's own alpha.
                        Glow(at + new UnityEngine.Vector3(q.x, 0.05f, q.y), new UnityEngine.Vector3(q.x * 0.4f, UnityEngine.Random.Range(2.5f, 4.5f), q.y * 0.4f), UnityEngine.Random.Range(0.25f, 0.45f), UnityEngine.Random.Range(0.1f, 0.2f), UnityEngine.Color.Lerp(e.Color, new UnityEngine.Color(1f, 0.85f, 0.4f, e.Color.a), UnityEngine.Random.value * 0.6f));
                    }
                    Embers(at + UnityEngine.Vector3.up * 0.4f, new UnityEngine.Vector3(radius * 0.5f, 0.4f, radius * 0.5f), e.Color, 12, 1.5f);
                    Dust(at, radius, 5, new UnityEngine.Color(0.18f, 0.14f, 0.12f, 0.6f), 0.9f, 1.3f);
                    GroundFlash(at, radius, 0.35f, e.Color);
                    Assets.Project.Core.Scripts.Audio.Sfx.Play("core:boss_flames", at);
                    break;
            }

            // dano a quem está na coluna, da base até a altura
            UnityEngine.Vector3 from = at + UnityEngine.Vector3.up * 0.1f;
            // The capsule reaches at least 1.2 up even for low eruptions, so a standing target is
            // still caught.
            UnityEngine.Vector3 to = at + UnityEngine.Vector3.up * UnityEngine.Mathf.Max(1.2f, e.Height);
            int n = UnityEngine.Physics.OverlapCapsuleNonAlloc(from, to, radius, _hits, PlayerMask, UnityEngine.QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var recv = _hits[i].GetComponentInParent<Assets.Project.Core.Scripts.Combat.Interfaces.IAttackReceiver>();
                // Only the first collider that has a receiver is struck; the loop stops after it.
                if (recv == null) continue;
                Apply(recv, _hits[i], e.Strike, at);
                break;
            }
            // Allies are hit separately, and only when the strike has damage, so a knockback-only
            // strike never reaches them.
            if (e.Strike.Damage > 0f) Assets.Project.Core.Scripts.Combat.AllyTargets.HitInSphere(at, radius, e.Strike.Damage, at, e.Strike.Knockback, false); // aliado no chão também sai chamuscado
            // Shakes the camera when the player is within 7 units; see NearShake.
            NearShake(at, 0.12f);
        }

        // ------------------------------------------------------------------
        // Projéteis

        public void Launch(Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileSpec spec, UnityEngine.Vector3 from,
                           UnityEngine.Vector3 forward, UnityEngine.Transform target, Strike strike, UnityEngine.Color color)
        {
            // A null or disabled spec does nothing. Otherwise one projectile record is made per
            // fan direction, and TickProjectiles moves them from the next Update on.
            if (spec == null || !spec.Enabled) return;
            var dir = forward;
            // com alvo, mira no peito dele, com a inclinação limitada
            if (target != null)
            {
                // Aims 0.8 above the target's position, near the chest.
                dir = target.position + UnityEngine.Vector3.up * 0.8f - from;
                float len = new UnityEngine.Vector2(dir.x, dir.z).magnitude;
                // Pitch is the rise over the flat distance, clamped to ±0.35. Example: 10 flat and
                // 5 up gives 0.5, clamped to 0.35. A target almost straight above or below gives
                // 0.
                float pitch = len > 0.01f ? UnityEngine.Mathf.Clamp(dir.y / len, -0.35f, 0.35f) : 0f; // no mesmo ângulo dos leques
                // The result is a flat unit vector plus the pitch; it is normalized later, per
                // projectile.
                dir.y = 0f; dir = dir.normalized + UnityEngine.Vector3.up * pitch;
            }
            // The fan is spread on the ground plane, and the same pitch is added back to every
            // direction.
            UnityEngine.Vector3 flat = new UnityEngine.Vector3(dir.x, 0f, dir.z);
            float pitch2 = dir.y;
            // Every projectile in the fan shares the strike, so each one can hit on its own.
            foreach (var d in EnemyFxMath.FanDirections(flat, spec.count, spec.spread))
            {
                var p = new Projectile
                {
                    Position = from, Direction = (d + UnityEngine.Vector3.up * pitch2).normalized,
                    Target = target, Speed = spec.speed, Range = spec.range,
                    Radius = spec.radius, Homing = spec.homing, Look = spec.look,
                    Strike = strike, Color = color, Spin = UnityEngine.Random.Range(0f, 360f), Born = UnityEngine.Time.time,
                };
                // Na mão do boss, as mesmas versões dos golpes do jogador: o corpo da mágica é a carga enfeitada.
                if (spec.look == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Bolt)
                    p.Magic = Assets.Project.Core.Scripts.Fx.MagicFxPool.Flight(Assets.Project.Core.Scripts.Fx.MagicFxPool.StyleForColor(color), from, p.Direction, UnityEngine.Mathf.Max(0.22f, spec.radius * 2f), color);
                // A KatanaSlash gets a pooled slash visual instead of a mesh body; hits for it are
                // found by SweepSlash.
                if (spec.look == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.KatanaSlash)
                    p.Slash = RentSlash();
                // The mesh body is used only when there is neither a magic flight nor a slash, so
                // a Bolt whose flight comes back null falls back to the cube. Arrows use the crow
                // arrow and crescents use the arc.
                if (p.Magic == null && p.Slash == null)
                    p.Core = Rent(spec.look == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Arrow ? CrowArrowMesh() : spec.look == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Crescent ? _arc : _cube, glow: true);
                _projectiles.Add(p);
                // Drawn right away so the body shows at the muzzle on the launch frame.
                DrawProjectile(p, UnityEngine.Time.time);
            }
            // One burst of muzzle sparks per Launch call, not per projectile.
            Sparks(from, 0.3f, color, 8, 2f);
        }

        /// <summary>
        /// Each frame, every projectile turns toward its target, moves one step and checks what it
        /// hits in a set order (walls, enemies of another faction, the slash sweep, the player,
        /// allies). On a hit or when out of range, it pops and its visuals go back to their pools.
        /// </summary>
        private void TickProjectiles(float now, float dt)
        {
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                var p = _projectiles[i];
                // Homing is in degrees per second. Example: 90 with dt 0.02 turns at most 1.8
                // degrees this frame. With no target or zero homing it flies straight.
                if (p.Homing > 0f && p.Target != null)
                {
                    var want = (p.Target.position + UnityEngine.Vector3.up * 0.8f) - p.Position;
                    if (want.sqrMagnitude > 0.01f)
                        p.Direction = UnityEngine.Vector3.RotateTowards(p.Direction, want.normalized, p.Homing * UnityEngine.Mathf.Deg2Rad * dt, 0f);
                }
                // step is the distance wanted this frame; the checks below can shorten it to the
                // first thing hit.
                float step = p.Speed * dt;
                bool hit = false;
                var at = p.Position + p.Direction * step;
                // Walls are swept with 40% of the projectile's radius, so it can graze a corner
                // without stopping.
                if (UnityEngine.Physics.SphereCast(p.Position, p.Radius * 0.4f, p.Direction, out var wall, step, WallMask, UnityEngine.QueryTriggerInteraction.Ignore)) { at = wall.point; hit = true; }
                // limit is how far the projectile really travels this frame: to the wall if one
                // was hit, otherwise the full step.
                float limit = hit ? UnityEngine.Mathf.Max(0f, wall.distance) : step;
                // com dono, o projétil acerta o inimigo de outra facção que estiver no caminho
                int ff = p.Strike.Owner != null
                    ? UnityEngine.Physics.SphereCastNonAlloc(p.Position, p.Radius, p.Direction, _factionHits, limit, UnityEngine.LayerMask.GetMask("Enemy"), UnityEngine.QueryTriggerInteraction.Ignore) : 0;
                // The loop keeps the nearest enemy within limit that CanFight the owner. A cast is
                // only made when the strike has an owner.
                EnemyHealth deadFoe = null;
                float deadhit = limit;
                for (int f = 0; f < ff; f++) { var h = _factionHits[f]; var eh = h.collider.GetComponentInParent<EnemyHealth>(); if (h.distance <= deadhit && EnemyFactionCombat.CanFight(p.Strike.Owner, eh)) { deadFoe = eh; deadhit = h.distance; } }
                // An enemy from another faction takes faction damage, from a point one unit behind
                // the projectile, and the projectile stops at that enemy.
                if (deadFoe != null) { deadFoe.TakeFactionDamage(p.Strike.Damage, p.Position - p.Direction, p.Strike.Knockback, p.Strike.Owner); limit = deadhit; at = p.Position + p.Direction * limit; hit = true; }
                float dealt = limit;
                // The slash sweep runs only when no faction enemy was hit, and it can shorten
                // limit to the player it struck.
                bool slashHit = deadFoe == null && p.Slash != null && SweepSlash(p, limit, out dealt);
                if (slashHit) { limit = dealt; at = p.Position + p.Direction * limit; hit = true; }
                // Position moves only as far as limit, but Traveled always adds the full step, so
                // range counts the distance the projectile tried to cover.
                p.Position += p.Direction * limit; p.Traveled += step;
                // The player overlap is skipped when a faction enemy or the slash already struck,
                // so one projectile deals damage once.
                int n = slashHit || deadFoe != null ? 0
                    : UnityEngine.Physics.OverlapSphereNonAlloc(p.Position, p.Radius, _hits, PlayerMask, UnityEngine.QueryTriggerInteraction.Ignore);
                for (int k = 0; k < n; k++)
                {
                    var recv = _hits[k].GetComponentInParent<Assets.Project.Core.Scripts.Combat.Interfaces.IAttackReceiver>();
                    if (recv == null) continue;
                    // The hit comes from one unit behind the projectile along its flight
                    // (Direction is unit length), so knockback pushes along the path.
                    Apply(recv, _hits[k], p.Strike, p.Position - p.Direction);
                    at = p.Position; hit = true; break;
                }
                // não achou o herói, mas pode ter pegado um aliado
                if (!hit && p.Strike.Damage > 0f && Assets.Project.Core.Scripts.Combat.AllyTargets.HitInSphere(p.Position, p.Radius, p.Strike.Damage, p.Position - p.Direction, p.Strike.Knockback, false) > 0) { at = p.Position; hit = true; }
                // A hit or a spent range ends the projectile: Pop plays the impact, and the mesh
                // body and slash go back to their pools.
                if (hit || p.Traveled >= p.Range) { Pop(p, at); Return(p.Core); ReturnSlash(p.Slash); _projectiles[i] = _projectiles[_projectiles.Count - 1]; _projectiles.RemoveAt(_projectiles.Count - 1); continue; }
                DrawProjectile(p, now);
                Trail(p, dt);
            }
        }

        /// <summary>
        /// Positions whichever visual the projectile has: a slash or a magic flight takes the
        /// update itself and returns early, and otherwise the mesh body is placed according to
        /// Look.
        /// </summary>
        private void DrawProjectile(Projectile p, float now)
        {
            // The slash is given the projectile's age, now minus Born.
            if (p.Slash != null) { p.Slash.Sample(p.Position, p.Direction, p.Radius, now - p.Born); return; }
            if (p.Magic != null) { p.Magic.Move(p.Position, p.Direction); return; }
            if (p.Core == null) return;
            // A zero direction falls back to world forward, so LookRotation gets a valid
            // direction.
            var rot = UnityEngine.Quaternion.LookRotation(p.Direction.sqrMagnitude > 0f ? p.Direction : UnityEngine.Vector3.forward, UnityEngine.Vector3.up);
            switch (p.Look)
            {
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Crescent:
                    // a lâmina do arco deitada: o fio na frente, a curva de lado, o vento ficando para trás e descendo
                    float len = UnityEngine.Mathf.Max(1f, p.Radius * 2.2f);
                    // Rolls the arc 55 degrees about its flight axis.
                    var lean = rot * UnityEngine.Quaternion.Euler(0f, 0f, 55f);
                    // The arc is placed len behind the projectile's position, so the blade trails
                    // the point that collides.
                    p.Core.T.SetPositionAndRotation(p.Position - p.Direction * len, lean);
                    p.Core.T.localScale = UnityEngine.Vector3.one * len;
                    break;
                // The arrow mesh is built at its final size, so its scale is reset to 1.
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Arrow:
                    p.Core.T.SetPositionAndRotation(p.Position, rot);
                    p.Core.T.localScale = UnityEngine.Vector3.one;
                    break;
                default:
                    // o bafo pulsa; todos giram
                    float pulse = p.Look == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Glob
                        ? 1f + 0.18f * UnityEngine.Mathf.Sin(now * 22f) : 1f;
                    // The body is 75% of the radius. A Glob pulses by ±18% at 22 radians per
                    // second, squashing one axis while stretching another.
                    float r = p.Radius * 0.75f;
                    // Spin gives each projectile its own starting angle; it then turns 240 and 300
                    // degrees per second on two axes.
                    p.Core.T.SetPositionAndRotation(p.Position, UnityEngine.Quaternion.Euler(p.Spin + (now * 240f), p.Spin + (now * 300f), 0f));
                    p.Core.T.localScale = new UnityEngine.Vector3(r * pulse, r / pulse, r);
                    break;
            }
            // Crescents are doubled in brightness, other bodies lifted 15%. Alpha stays as given.
            Paint(p.Core, Bright(p.Color, p.Look == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Crescent ? 2f : 1.15f));
        }

        /// <summary>
        /// Emits trail particles at random, with a chance proportional to dt, so the rate per
        /// second doesn't depend on frame rate.
        /// </summary>
        private void Trail(Projectile p, float dt)
        {
            switch (p.Look)
            {
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Glob:
                    // deixa um rastrinho escuro no chão e pinga
                    if (UnityEngine.Random.value < dt * 30f) Glow(p.Position, -p.Direction * 0.5f + UnityEngine.Vector3.down * 0.6f, 0.3f, p.Radius * 0.35f, p.Color);
                    if (UnityEngine.Random.value < dt * 12f) Debris(p.Position, 0.05f, 1, p.Color * 0.7f);
                    break;
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Crescent:
                    if (UnityEngine.Random.value < dt * 40f) Sparks(p.Position + UnityEngine.Random.insideUnitSphere * p.Radius, 0.1f, p.Color, 1, 1f);
                    break;
                case Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.KatanaSlash:
                    if (UnityEngine.Random.value < dt * 35f) Sparks(p.Position + UnityEngine.Random.insideUnitSphere * p.Radius, 0.04f, p.Color, 1, 0.4f);
                    break;
                default:
                    if (UnityEngine.Random.value < dt * 45f) Glow(p.Position + UnityEngine.Random.insideUnitSphere * p.Radius * 0.3f, -p.Direction * 0.8f, 0.25f, p.Radius * 0.5f, p.Color);
                    break;
            }
        }

        /// <summary>
        /// Plays the impact at the stopping point. A magic flight gets the magic pool's own hit and
        /// is detached here, so the caller only returns the mesh body and slash.
        /// </summary>
        private void Pop(Projectile p, UnityEngine.Vector3 at)
        {
            // projétil mágico: o impacto é do pool de magia, e a carga para de emitir
            if (p.Magic != null)
            {
                Assets.Project.Core.Scripts.Fx.MagicFxPool.Hit(p.Magic.Style, at, UnityEngine.Mathf.Max(0.7f, p.Radius * 3f), p.Color);
                p.Magic.StopEmission();
                p.Magic = null;
            }
            // Impact size is twice the radius, with a floor of 0.5. Example: radius 0.4 gives 0.8,
            // so the ring grows from 0.16 to 0.8 over 0.25 s.
            float s = UnityEngine.Mathf.Max(0.5f, p.Radius * 2f);
            Ring(at, s * 0.2f, s, 0.25f, p.Color, true);
            Sparks(at, s * 0.5f, p.Color, 12, 2.4f);
            if (p.Look == Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook.Glob)
            {
                Dust(at, s * 0.8f, 5, new UnityEngine.Color(p.Color.r * 0.5f, p.Color.g * 0.65f, p.Color.b * 0.4f, 0.55f), 0.3f, 1f);
                Assets.Project.Core.Scripts.Audio.Sfx.Play("core:boss_venom_splash", at);
            }
            else Assets.Project.Core.Scripts.Audio.Sfx.Play("core:boss_projectile_hit", at);
        }

        private static void Apply(Assets.Project.Core.Scripts.Combat.Interfaces.IAttackReceiver receiver, UnityEngine.Collider collider, Strike strike, UnityEngine.Vector3 source)
        {
            // Poison and frost are added only when the result is Hit. A guarded or otherwise
            // blocked attack applies damage and knockback as the receiver decides, but no ailment.
            var result = receiver.ReceiveAttack(strike.Damage, source, strike.Knockback, strike.Unblockable);
            if (result != Assets.Project.Core.Scripts.Combat.GuardResult.Hit) return;
            // Ailment and frost receivers are looked up from the collider's parents and may be
            // absent; the ?. skips them then.
            if (strike.Poison > 0f) collider.GetComponentInParent<Assets.Project.Core.Scripts.Combat.Interfaces.IAilmentReceiver>()?.AddPoison(strike.Poison);
            if (strike.Frost > 0f) collider.GetComponentInParent<Assets.Project.Core.Scripts.Combat.Interfaces.IFrostReceiver>()?.AddFrost(strike.Frost);
        }

        /// <summary>O chão sob o ponto: o espalhamento é no plano, e sem isto o efeito podia ficar solto no ar.</summary>
        public static bool TryGround(UnityEngine.Vector3 at, out UnityEngine.Vector3 ground)
        {
            // On failure ground keeps the input point, so callers that ignore the result still get
            // a usable position.
            ground = at;
            // Casts down from 2.5 above over 6.5 units, so it finds floor up to 4 units below the
            // point.
            if (!UnityEngine.Physics.Raycast(at + UnityEngine.Vector3.up * 2.5f, UnityEngine.Vector3.down,
                                              out var hit, 6.5f, GroundMask, UnityEngine.QueryTriggerInteraction.Ignore)) return false;
            ground = hit.point;
            return true;
        }

        private void NearShake(UnityEngine.Vector3 at, float trauma)
        {
            var player = UnityEngine.GameObject.FindGameObjectWithTag("Player");
            if (player == null) return;
            float d = UnityEngine.Vector3.Distance(player.transform.position, at);
            // Trauma falls off linearly to zero at 7 units. Example: 0.12 at 3.5 units gives 0.06.
            if (d < 7f) Core.Scripts.Combat.CameraShake.Add(trauma * (1f - d / 7f));
        }

        private readonly List<Wave> _waves = new List<Wave>();
        private readonly List<Eruption> _eruptions = new List<Eruption>();
        private readonly List<Projectile> _projectiles = new List<Projectile>();
        /// <summary>
        /// Shared by every overlap query; results beyond 8 colliders are dropped.
        /// </summary>
        private readonly UnityEngine.Collider[] _hits = new UnityEngine.Collider[8];
        // inimigos de outra facção no caminho do projétil
        private readonly UnityEngine.RaycastHit[] _factionHits = new UnityEngine.RaycastHit[32];
        /// <summary>
        /// Pool of inactive visuals of any mesh; Rent reassigns the mesh and material on each
        /// reuse.
        /// </summary>
        private readonly Stack<Visual> _free = new Stack<Visual>();
        private readonly List<Flash> _flashes = new List<Flash>();
        /// <summary>
        /// Finished flashes are kept here and reused by AddFlash, so no new Flash objects are
        /// allocated once the pool has filled.
        /// </summary>
        private readonly Stack<Flash> _freeFlashes = new Stack<Flash>();

        /// <summary>
        /// Previous holds the radius from the last tick for the hit test; HeroDone stops further
        /// hit tests once the wave has struck.
        /// </summary>
        private sealed class Wave { public UnityEngine.Vector3 Origin; public float Radius, Speed, Width, Start, Previous, DoneAt; public Strike Strike; public UnityEngine.Color Color, DustColor; public bool HeroDone; public Visual Front, Glow; }
        /// <summary>
        /// SpawnAt, EruptAt and EndAt mark the three phases; Follow is non-null only for points
        /// that track the target.
        /// </summary>
        private sealed class Eruption { public UnityEngine.Vector3 Position; public UnityEngine.Transform Follow; public float SpawnAt, EruptAt, EndAt, Radius, Height; public Assets.Project.Enemies.Scripts.Data.EnemyDefinition.EruptionLook Look; public Strike Strike; public UnityEngine.Color Color, DustColor; public bool Placed, Erupted; public Visual Rim, Fill; }
        /// <summary>
        /// A projectile has one visual: a Magic flight, a Slash, or a mesh Core.
        /// </summary>
        private sealed class Projectile { public UnityEngine.Vector3 Position, Direction; public UnityEngine.Transform Target; public float Speed, Range, Traveled, Radius, Homing, Spin, Born; public KatanaSlashVisual Slash; public Assets.Project.Enemies.Scripts.Data.EnemyDefinition.ProjectileLook Look; public Strike Strike; public UnityEngine.Color Color; public Visual Core; public Assets.Project.Core.Scripts.Fx.MagicProjectileFx Magic; }
        private sealed class Visual { public UnityEngine.GameObject Go; public UnityEngine.Transform T; public UnityEngine.MeshFilter Filter; public UnityEngine.MeshRenderer Renderer; }
        /// <summary>
        /// From and To mean different things per Kind: ring and disc scale range, pillar radius, or
        /// bone width.
        /// </summary>
        private sealed class Flash { public Visual V; public FlashKind Kind; public float Start, Life, From, To, Height; public UnityEngine.Vector3 Position; public UnityEngine.Color Color; }
        private enum FlashKind { Ring, Pillar, Disc, BurialBone }

        public static EnemyFx Instance
        {
            get
            {
                // Outside play mode nothing is created, and the getter returns whatever _instance
                // holds.
                if (_instance == null && UnityEngine.Application.isPlaying)
                {
                    var prefab = UnityEngine.Resources.Load<UnityEngine.GameObject>(PrefabResource);
                    // The instance is the prefab's EnemyFx component and is renamed "EnemyFx".
                    if (prefab != null) { _instance = UnityEngine.Object.Instantiate(prefab).GetComponent<EnemyFx>(); if (_instance != null) _instance.name = "EnemyFx"; }
                    if (_instance == null) // sem o prefab gerado, o boss avisava o golpe e ele nunca vinha
                    {
                        if (!_warned) UnityEngine.Debug.LogWarning($"[Inimigos] Resources/{PrefabResource} não existe: rode 'Inimigos > Gerar efeitos dos chefes'. Os golpes especiais machucam, mas não aparecem.");
                        _warned = true;
                        // The fallback has no particle systems or materials, so emitters return
                        // and Rent gives null, but hits still land.
                        _instance = new UnityEngine.GameObject("EnemyFx").AddComponent<EnemyFx>();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Exposed so other effects can draw with the same additive material.
        /// </summary>
        public UnityEngine.Material GlowMaterial => glowMaterial;

        public UnityEngine.Material ShadeMaterial => shadeMaterial;

        /// <summary>
        /// Slash visuals are pooled apart from mesh visuals because they are components with their
        /// own setup.
        /// </summary>
        private readonly System.Collections.Generic.Stack<KatanaSlashVisual> freeSlashes = new System.Collections.Generic.Stack<KatanaSlashVisual>();
        /// <summary>
        /// Holds hits for SweepSlash's cast; results beyond 16 are dropped.
        /// </summary>
        private readonly UnityEngine.RaycastHit[] slashHits = new UnityEngine.RaycastHit[16];

        /// <summary>
        /// Reuses a parked slash when there is one. Otherwise a new one is created under this
        /// object and set up with the glow material.
        /// </summary>
        private KatanaSlashVisual RentSlash()
        {
            if (freeSlashes.Count > 0) { var reused = freeSlashes.Pop(); reused.gameObject.SetActive(true); return reused; }
            var go = new UnityEngine.GameObject("Katana flying slash");
            go.transform.SetParent(transform, false);
            var slash = go.AddComponent<KatanaSlashVisual>();
            slash.Setup(glowMaterial);
            return slash;
        }

        /// <summary>
        /// Null-safe, because projectiles without a slash also pass through here when they end.
        /// </summary>
        private void ReturnSlash(KatanaSlashVisual slash)
        {
            if (slash == null) return;
            slash.gameObject.SetActive(false);
            freeSlashes.Push(slash);
        }

        /// <summary>
        /// Sweeps the player layer along this frame's path and strikes only the nearest collider
        /// that has a receiver. at returns its distance, or the full distance when nothing is hit.
        /// </summary>
        private bool SweepSlash(Projectile p, float distance, out float at)
        {
            at = distance;
            int n = UnityEngine.Physics.SphereCastNonAlloc(p.Position, p.Radius, p.Direction, slashHits, distance, PlayerMask, UnityEngine.QueryTriggerInteraction.Ignore);
            UnityEngine.Collider target = null;
            for (int i = 0; i < n; i++)
            {
                // A hit farther than the best one found so far is skipped, so at shrinks toward
                // the nearest receiver.
                if (slashHits[i].distance > at) continue;
                if (slashHits[i].collider.GetComponentInParent<Assets.Project.Core.Scripts.Combat.Interfaces.IAttackReceiver>() == null) continue;
                at = slashHits[i].distance;
                target = slashHits[i].collider;
            }
            if (target == null) return false;
            // The hit comes from one unit behind the slash along its flight, like the other
            // projectiles.
            Apply(target.GetComponentInParent<Assets.Project.Core.Scripts.Combat.Interfaces.IAttackReceiver>(), target, p.Strike, p.Position - p.Direction);
            return true;
        }

        // Um só por cena: um segundo EnemyFx se destrói.
        private void Awake()
        {
            // A duplicate destroys its own object and returns before touching the shared meshes or
            // the instance.
            if (_instance != null && _instance != this) { UnityEngine.Object.Destroy(gameObject); return; }
            _instance = this;
            _block = new UnityEngine.MaterialPropertyBlock();
            // Each generated mesh is built once here and shared by every rented visual that uses
            // it.
            _ring = EnemyFxMeshes.Ring(0.8f); _thinRing = EnemyFxMeshes.Ring(0.93f); _disc = EnemyFxMeshes.Disc();
            _pillar = EnemyFxMeshes.Pillar(); _arc = EnemyFxMeshes.Arc(150f, 0.78f);
            // o corpo dos projéteis usa o cubo do renderer das faíscas, se houver
            var r = sparks != null ? sparks.GetComponent<UnityEngine.ParticleSystemRenderer>() : null;
            // With no sparks renderer or renderer mesh, a generated cube is used. That borrowed
            // mesh is left out of the list OnDestroy destroys.
            _cube = r != null && r.mesh != null ? r.mesh : EnemyFxMeshes.Cube();
        }

        private void OnDestroy()
        {
            // a carga mágica ainda em voo para de emitir
            foreach (var p in _projectiles) if (p.Magic != null) p.Magic.StopEmission();
            // Only the registered instance clears the singleton and destroys the generated meshes;
            // a duplicate that destroyed itself skips this.
            if (_instance != this) return;
            _instance = null;
            foreach (var m in new[] { _ring, _thinRing, _disc, _pillar, _arc, arrowMesh, _burialBone }) if (m != null) UnityEngine.Object.Destroy(m);
        }

        // ------------------------------------------------------------------
        // Pool de malha: a malha é do objeto, o material vem do shader e a cor da MaterialPropertyBlock.

        private void Update()
        {
            // Flashes tick first; flashes started later this frame are drawn at t = 0 by AddFlash
            // and advanced from the next frame.
            float now = UnityEngine.Time.time;
            TickFlashes(now);
            TickWaves(now);
            TickEruptions(now);
            TickProjectiles(now, UnityEngine.Time.deltaTime);
        }

        public void Sparks(UnityEngine.Vector3 at, float radius, UnityEngine.Color color, int count, float speed = 2.6f)
        {
            if (sparks == null) return;
            for (int i = 0; i < count; i++)
            {
                var flat = UnityEngine.Random.insideUnitCircle;
                var dir = new UnityEngine.Vector3(flat.x, 0f, flat.y);
                // Sparks start within half the radius on the ground plane. Their upward speed is
                // scaled by speed / 2.6, so the default keeps a climb of 1.2 to 3.2.
                Emit(sparks, at + (dir * (radius * 0.5f)), (dir * (speed * UnityEngine.Random.Range(0.4f, 1f))) + (UnityEngine.Vector3.up * UnityEngine.Random.Range(1.2f, 3.2f) * speed / 2.6f),
                     UnityEngine.Random.Range(0.25f, 0.6f), UnityEngine.Random.Range(0.035f, 0.08f), Bright(color, UnityEngine.Random.Range(1.2f, 2f)));
            }
        }

        public void Embers(UnityEngine.Vector3 at, UnityEngine.Vector3 spread, UnityEngine.Color color, int count, float rise = 0.7f, float size = 1f)
        {
            if (embers == null) return;
            for (int i = 0; i < count; i++)
            {
                // Embers start anywhere inside an ellipsoid whose half-sizes are the spread
                // vector.
                var p = UnityEngine.Vector3.Scale(UnityEngine.Random.insideUnitSphere, spread);
                Emit(embers, at + p, new UnityEngine.Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), rise * UnityEngine.Random.Range(0.6f, 1.4f), UnityEngine.Random.Range(-0.2f, 0.2f)),
                     UnityEngine.Random.Range(0.6f, 1.3f), UnityEngine.Random.Range(0.03f, 0.07f) * size, Bright(color, UnityEngine.Random.Range(1.1f, 1.8f)));
            }
        }

        public void Debris(UnityEngine.Vector3 at, float radius, int count, UnityEngine.Color tint)
        {
            if (debris == null) return;
            for (int i = 0; i < count; i++)
            {
                var flat = UnityEngine.Random.insideUnitCircle;
                // Each chunk gets a shade from 0.6 to 1.05 of the tint, so some are darker and a
                // few slightly lighter, always fully opaque.
                float shade = UnityEngine.Random.Range(0.6f, 1.05f);
                Emit(debris, at + new UnityEngine.Vector3(flat.x, 0.04f, flat.y) * (radius * 0.55f),
                     new UnityEngine.Vector3(flat.x * 1.6f, UnityEngine.Random.Range(2f, 4.6f), flat.y * 1.6f),
                     UnityEngine.Random.Range(0.5f, 0.9f), UnityEngine.Random.Range(0.05f, 0.14f), new UnityEngine.Color(tint.r * shade, tint.g * shade, tint.b * shade, 1f), true);
            }
        }

        public void Dust(UnityEngine.Vector3 at, float radius, int count, UnityEngine.Color color, float rise = 0.35f, float size = 1f)
        {
            if (dust == null) return;
            for (int i = 0; i < count; i++)
            {
                var flat = UnityEngine.Random.insideUnitCircle;
                var dir = new UnityEngine.Vector3(flat.x, 0f, flat.y);
                // Dust starts within 60% of the radius, 0.08 off the ground, drifting outward and
                // rising by rise × 0.5 to 1.5.
                Emit(dust, at + (dir * (radius * 0.6f)) + (UnityEngine.Vector3.up * 0.08f), (dir * UnityEngine.Random.Range(0.4f, 1.1f)) + (UnityEngine.Vector3.up * rise * UnityEngine.Random.Range(0.5f, 1.5f)),
                     UnityEngine.Random.Range(0.7f, 1.3f), UnityEngine.Random.Range(0.1f, 0.2f) * size, color, true);
            }
        }

        public void Glow(UnityEngine.Vector3 at, UnityEngine.Vector3 velocity, float life, float size, UnityEngine.Color color)
        {
            if (glow == null) return;
            // Every glow particle is brightened 1.6 times.
            Emit(glow, at, velocity, life, size, Bright(color, 1.6f), true);
        }

        /// <summary>Brilho que deriva para um ponto (mãos do chefe, círculo do cura): nasce fora da esfera e some nela.</summary>
        public void Motes(UnityEngine.Vector3 center, float radius, UnityEngine.Color color, int count)
        {
            if (glow == null) return;
            for (int i = 0; i < count; i++)
            {
                var from = center + (UnityEngine.Random.onUnitSphere * radius * UnityEngine.Random.Range(0.7f, 1.1f));
                float life = UnityEngine.Random.Range(0.25f, 0.4f);
                // Velocity is the distance to the centre divided by the lifetime, so at that
                // constant speed the mote reaches the centre just as it dies.
                Emit(glow, from, (center - from) / life, life, UnityEngine.Random.Range(0.035f, 0.07f), Bright(color, 2f), true);
            }
        }

        private static void Emit(ParticleSystem system, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity, float life, float size, UnityEngine.Color color, bool randomRotation = false)
        {
            // Only the given fields are overridden; everything else comes from the particle
            // system's own settings.
            var p = new ParticleSystem.EmitParams { position = position, velocity = velocity, startLifetime = life, startSize = size, startColor = color };
            if (randomRotation) p.rotation3D = new UnityEngine.Vector3(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f));
            system.Emit(p, 1);
        }

        /// <summary>
        /// Scales only the colour channels, which can go above 1 for a brighter glow; alpha is left
        /// as given.
        /// </summary>
        private static UnityEngine.Color Bright(UnityEngine.Color color, float boost) => new UnityEngine.Color(color.r * boost, color.g * boost, color.b * boost, color.a);

        // ------------------------------------------------------------------
        // Feixes passageiros: anéis, colunas e clarões no chão.

        public void Ring(UnityEngine.Vector3 at, float from, float to, float life, UnityEngine.Color color, bool thin = false)
        {
            // The ring grows from from to to over life, fading out; thin picks the thinner mesh.
            var v = Rent(thin ? _thinRing : _ring, glow: true);
            if (v == null) return;
            v.T.SetPositionAndRotation(at + UnityEngine.Vector3.up * 0.05f, UnityEngine.Quaternion.identity);
            AddFlash(v, FlashKind.Ring, at + UnityEngine.Vector3.up * 0.05f, from, to, 0f, life, color);
        }

        public void Pillar(UnityEngine.Vector3 at, float radius, float height, float life, UnityEngine.Color color)
        {
            var v = Rent(_pillar, glow: true);
            if (v == null) return;
            v.T.SetPositionAndRotation(at, UnityEngine.Quaternion.identity);
            // Pillars keep a constant base radius in From and To; DrawFlash shapes them over time.
            AddFlash(v, FlashKind.Pillar, at, radius, radius, height, life, color);
        }

        public void GroundFlash(UnityEngine.Vector3 at, float radius, float life, UnityEngine.Color color)
        {
            var v = Rent(_disc, glow: true);
            if (v == null) return;
            v.T.SetPositionAndRotation(at + UnityEngine.Vector3.up * 0.04f, UnityEngine.Quaternion.identity);
            // The ground flash grows from 60% of the radius to the full radius.
            AddFlash(v, FlashKind.Disc, at + UnityEngine.Vector3.up * 0.04f, radius * 0.6f, radius, 0f, life, color);
        }

        /// <summary>
        /// Particle counts grow with the radius. Example: radius 1 gives 18 sparks, 5 dust puffs
        /// and 15 debris chunks.
        /// </summary>
        public void Burst(UnityEngine.Vector3 at, float radius, UnityEngine.Color color, bool withDebris, UnityEngine.Color dustColor)
        {
            Ring(at, radius * 0.25f, radius * 1.15f, 0.35f, color);
            Ring(at, radius * 0.15f, radius * 0.8f, 0.45f, color * 0.8f, true);
            GroundFlash(at, radius * 0.7f, 0.22f, color);
            Sparks(at + UnityEngine.Vector3.up * 0.1f, radius, color, UnityEngine.Mathf.RoundToInt(10 + (radius * 8f)));
            Dust(at, radius, UnityEngine.Mathf.RoundToInt(3 + (radius * 2f)), dustColor);
            if (withDebris) Debris(at, radius, UnityEngine.Mathf.RoundToInt(8 + (radius * 7f)), dustColor);
        }

        private void AddFlash(Visual v, FlashKind kind, UnityEngine.Vector3 position, float from, float to, float height, float life, UnityEngine.Color color)
        {
            // Reuses a finished Flash from the pool when one is free.
            var f = _freeFlashes.Count > 0 ? _freeFlashes.Pop() : new Flash();
            f.V = v; f.Kind = kind; f.Position = position; f.From = from; f.To = to; f.Height = height;
            // Life has a 0.05 floor so TickFlashes never divides by zero.
            f.Start = UnityEngine.Time.time; f.Life = UnityEngine.Mathf.Max(0.05f, life); f.Color = color;
            _flashes.Add(f);
            // Drawn at t = 0 right away, so the flash shows its starting scale and colour on the
            // frame it is added.
            DrawFlash(f, 0f);
        }

        private void TickFlashes(float now)
        {
            for (int i = _flashes.Count - 1; i >= 0; i--)
            {
                var f = _flashes[i];
                float t = (now - f.Start) / f.Life;
                // A finished flash returns its visual, drops the reference and goes back to the
                // free stack.
                if (t >= 1f) { Return(f.V); f.V = null; _flashes[i] = _flashes[_flashes.Count - 1]; _flashes.RemoveAt(_flashes.Count - 1); _freeFlashes.Push(f); continue; }
                DrawFlash(f, t);
            }
        }

        /// <summary>
        /// Turns progress t (0 to 1) into scale, position and alpha for each kind, then paints the
        /// visual.
        /// </summary>
        private void DrawFlash(Flash flash, float t)
        {
            var v = flash.V; var c = flash.Color;
            switch (flash.Kind)
            {
                case FlashKind.Ring:
                    {
                        // Ease-out: t = 0.5 gives e = 0.75, so the ring opens fast and slows down.
                        float e = 1f - ((1f - t) * (1f - t));
                        v.T.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(flash.From, flash.To, e);
                        c.a *= 1f - t;
                    }
                    break;
                case FlashKind.Disc:
                    v.T.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(flash.From, flash.To, t);
                    // The disc grows linearly but fades with the square of what remains.
                    c.a *= (1f - t) * (1f - t);
                    break;
                case FlashKind.Pillar:
                    {
                        // In the first 15% the pillar's radius goes from 0.5 to 1.15 of its base
                        // and its height from 0.3 to full. Then the radius shrinks to 0.35 while
                        // it fades. Example: t = 0.575 gives 0.75 of the radius at half alpha.
                        float grow = UnityEngine.Mathf.Clamp01(t / 0.15f);
                        float rad = flash.From * (t < 0.15f ? UnityEngine.Mathf.Lerp(0.5f, 1.15f, grow) : UnityEngine.Mathf.Lerp(1.15f, 0.35f, (t - 0.15f) / 0.85f));
                        v.T.localScale = new UnityEngine.Vector3(rad, flash.Height * UnityEngine.Mathf.Lerp(0.3f, 1f, grow), rad);
                        c.a *= t < 0.15f ? 1f : 1f - ((t - 0.15f) / 0.85f);
                    }
                    break;
                case FlashKind.BurialBone:
                    {
                        // sobe, fica, afunda
                        float grow = UnityEngine.Mathf.Clamp01(t / 0.12f);
                        float sink = UnityEngine.Mathf.Clamp01((t - 0.55f) / 0.45f);
                        v.T.localScale = new UnityEngine.Vector3(flash.From, flash.Height * grow, flash.From);
                        v.T.position = flash.Position - UnityEngine.Vector3.up * (flash.Height * sink);
                        c.a *= 1f - sink;
                    }
                    break;
            }
            Paint(v, c);
        }

        private Visual Rent(UnityEngine.Mesh mesh, bool glow)
        {
            // glow picks the additive material; otherwise the plain transparent one.
            var mat = glow ? glowMaterial : shadeMaterial;
            // Returns null rather than a visual that can't draw; callers skip the effect then.
            if (mat == null || mesh == null) return null;

            Visual v;
            // A pooled object keeps its renderer settings; its mesh, material and scale are reset
            // below.
            if (_free.Count > 0) v = _free.Pop();
            else
            {
                var go = new UnityEngine.GameObject("Efeito");
                go.transform.SetParent(transform, false);
                v = new Visual { Go = go, T = go.transform, Filter = go.AddComponent<UnityEngine.MeshFilter>(), Renderer = go.AddComponent<UnityEngine.MeshRenderer>() };
                // Shadows and probes are turned off on every new effect object.
                v.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; v.Renderer.receiveShadows = false;
                v.Renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; v.Renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
            // Scale is reset to 1 because a pooled object keeps the scale from its last use.
            v.Filter.sharedMesh = mesh; v.Renderer.sharedMaterial = mat; v.T.localScale = UnityEngine.Vector3.one; v.Go.SetActive(true);
            return v;
        }

        private void Return(Visual v)
        {
            if (v == null) return;
            // Deactivated rather than destroyed, so Rent can bring it back.
            v.Go.SetActive(false);
            _free.Push(v);
        }

        private void Paint(Visual v, UnityEngine.Color color)
        {
            if (v == null) return;
            // Overwrites the colour in the shared block and applies it to this one renderer.
            _block.SetColor(BaseColor, color);
            v.Renderer.SetPropertyBlock(_block);
        }
    }
}
