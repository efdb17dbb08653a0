/*
 * Builds an umbrella-shaped rain ward under a child object and, each frame, decides whether it
 * should be raised. The ward has a filled canopy, a rib outline, a flat rune disc and a light
 * thread. Bind must run first: it builds the ward, and LateUpdate does nothing while the ward is
 * null. LateUpdate checks for rain cover every CheckInterval, combines that with the weather and
 * the NPC's pose, and eases two values in turn: the arm weight, then the opening. PlaceAt turns
 * the opening into scales and property-block tints. Sample sets the same pose directly.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Weather;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// A rain ward conjured over an NPC's head. While it rains, the sky above is open
    /// and the NPC is neither seated nor lying, the canopy unfurls. A thread of light
    /// runs from the staff while it blooms, and drops fall from its rim once it is open.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(200)]
    public sealed class NpcRainWard : MonoBehaviour
    {
        private const float CheckInterval = 0.4f;   // Sky probes. Rain moves slower than that.
        private const float ArmSeconds = 0.3f;      // Raising the arm.
        private const float OpenSeconds = 0.45f;    // The frame blooming.
        private const float Radius = 0.62f;
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private NpcRoutine routine;
        private MageStaff staff;
        private Transform head;
        private Transform ward;
        private Transform canopy, ribs, runes;
        private LineRenderer chargeThread;
        private float weight;    // 0 at side … 1 in the air — eases both ways.
        private float open;      // 0 furled … 1 full — the blooming on its own clock.
        /// <summary>
        /// Both are Time.time deadlines, so the cover probe and the drips each run at most once per
        /// interval.
        /// </summary>
        private float nextCheck;
        private float nextDrip;
        /// <summary>
        /// The last probe result, reused on every frame until the next probe.
        /// </summary>
        private bool covered;
        /// <summary>
        /// Set once the arm weight passes 0.6 while the ward is wanted, and cleared on the first
        /// frame it is not wanted.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// Tracks the ward's active state so SetActive is only called when that state changes.
        /// </summary>
        private bool shown;
        private Renderer canopyRenderer, ribRenderer, runeRenderer;
        private Mesh canopyMesh, ribMesh;
        private Color bubbleColor, runeColor;
        /// <summary>
        /// One block is shared by all three renderers; Tint reloads it from each renderer before
        /// writing to it.
        /// </summary>
        private MaterialPropertyBlock block;
        public bool IsOpen => isOpen;
        // The glow drawn from the staff while the canopy opens: zero when closed or
        // fully open, rising and falling across the bloom.
        public float StaffCharge => isOpen && open < 1f ? Mathf.Sin(open * Mathf.PI) : 0f;

        /// <summary>
        /// A null owner is allowed and makes the NPC count as always awake. Because ward stays
        /// non-null after the first build, repeated binds never build it again.
        /// </summary>
        public void Bind(NpcRoutine owner)
        {
            routine = owner;
            enabled = true;
            head = FindDeep(transform, "head");
            staff = GetComponent<MageStaff>();
            if (ward == null) Build();
        }
        private void Build()
        {
            var bubble = Resources.Load<Material>("RainWard/Bubble");
            var runeMat = Resources.Load<Material>("RainWard/Runes");
            // If either material is missing, the component disables itself and ward stays null, so
            // Sample will try again through Bind.
            if (bubble == null || runeMat == null) { enabled = false; return; }
            block = new MaterialPropertyBlock();
            ward = new GameObject("RainWard").transform;
            ward.SetParent(transform, false);
            // These meshes are created here and not owned by any asset, so OnDestroy destroys them
            // explicitly.
            canopyMesh = CanopyMesh(false); ribMesh = CanopyMesh(true);
            canopy = Part("Canopy", canopyMesh, bubble, out canopyRenderer);
            ribs = Part("Ribs", ribMesh, bubble, out ribRenderer);
            runes = Part("Runes", Resources.GetBuiltinResource<Mesh>("Quad.fbx"), runeMat, out runeRenderer);
            runes.localRotation = Quaternion.Euler(90f, 0f, 0f); // Laid flat.
            // The materials' own colors are cached so Tint can scale their alpha without touching
            // the shared materials.
            bubbleColor = bubble.GetColor(BaseColor);
            runeColor = runeMat.GetColor(BaseColor);
            var threadObject = new GameObject("StaffCharge");
            threadObject.transform.SetParent(ward, false);
            chargeThread = threadObject.AddComponent<LineRenderer>();
            chargeThread.sharedMaterial = bubble;
            // Nine points: PlaceCharge spaces them at t = 0, 0.125, … 1.
            chargeThread.positionCount = 9;
            chargeThread.useWorldSpace = true;
            chargeThread.startWidth = 0.013f;
            chargeThread.endWidth = 0.006f;
            chargeThread.numCapVertices = 2;
            chargeThread.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            chargeThread.receiveShadows = false;
            chargeThread.enabled = false;
            // The ward starts hidden, and shown matches that state.
            ward.gameObject.SetActive(false);
            shown = false;
        }
        // A twelve-sided umbrella: apex, inner ring and a scalloped outer rim. The ribs
        // trace the same profile as thin ribbons.
        private static Mesh CanopyMesh(bool outline)
        {
            // Index 12 gives the angle 2π, the same point as index 0, so the last segment closes
            // the ring.
            System.Func<int, float, float, Vector3> Point = (index, radius, y) =>
            {
                var angle = index * Mathf.PI * 2f / 12f;
                return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
            };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                // Each triangle gets its own three vertices, so RecalculateNormals gives flat
                // facets.
                int at = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                triangles.Add(at); triangles.Add(at + 1); triangles.Add(at + 2);
            }
            void Ribbon(Vector3 a, Vector3 b, float width)
            {
                // A horizontal perpendicular to the segment, half the width on each side.
                var offset = Vector3.Cross(b - a, Vector3.up).normalized * width * 0.5f;
                // The ribbons are lifted slightly above the canopy surface they trace.
                a += Vector3.up * 0.009f; b += Vector3.up * 0.009f;
                Triangle(a - offset, b + offset, b - offset);
                Triangle(a - offset, a + offset, b + offset);
            }
            // The mesh is unit-sized: apex at height 0.34, inner ring at radius 0.58 and height
            // 0.24, rim at radius 1 and height 0. PlaceAt scales it by Radius.
            var apex = Vector3.up * 0.34f;
            for (var segment = 0; segment < 12; segment++)
            {
                var lower0 = Point(segment, 0.58f, 0.24f);
                var lower1 = Point(segment + 1, 0.58f, 0.24f);
                var upper0 = Point(segment, 1.0f, 0.0f);
                var upper1 = Point(segment + 1, 1.0f, 0.0f);
                var midpoint = (upper0 + upper1) * 0.5f + Vector3.down * 0.065f; // The rim sags between ribs.
                // Each segment adds either four ribbons (a spoke and two rim scallops) or four
                // filled triangles, so the canopy has 48 triangles in all.
                if (outline)
                {
                    Ribbon(apex, lower0, 0.018f); Ribbon(lower0, upper0, 0.018f);
                    Ribbon(upper0, midpoint, 0.025f); Ribbon(midpoint, upper1, 0.025f);
                }
                else
                {
                    Triangle(apex, lower1, lower0);
                    Triangle(lower0, lower1, midpoint);
                    Triangle(lower0, midpoint, upper0); Triangle(lower1, upper1, midpoint);
                }
            }
            var mesh = new Mesh { name = outline ? "RainWardUmbrellaRibs" : "RainWardUmbrellaCanopy" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        private void OnDestroy()
        {
            // Destroy is not permitted outside play mode, hence DestroyImmediate there.
            if (Application.isPlaying) { Object.Destroy(canopyMesh); Object.Destroy(ribMesh); }
            else { Object.DestroyImmediate(canopyMesh); Object.DestroyImmediate(ribMesh); }
        }
        private Transform Part(string partName, Mesh mesh, Material material, out Renderer renderer)
        {
            var part = new GameObject(partName);
            part.transform.SetParent(ward, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var partRenderer = part.AddComponent<MeshRenderer>();
            partRenderer.sharedMaterial = material;
            // No shadows cast or received.
            partRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            partRenderer.receiveShadows = false;
            renderer = partRenderer;
            return part.transform;
        }
        private void LateUpdate()
        {
            if (ward == null) return;
            var dt = Time.deltaTime;
            if (dt <= 0f) return; // Paused frames don't advance the bloom.
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + CheckInterval;
                // Without a head bone, the probe starts one unit above the root.
                covered = RainCover.CoveredByRay(head != null ? head.position : transform.position + Vector3.up);
            }
            // Every weather kind ordered at or above Rain counts as rain.
            var raining = WorldWeather.KindNow >= WeatherKind.Rain;
            var awake = routine == null || !routine.IsSeatedOrLying;
            var want = raining && !covered && awake && isActiveAndEnabled;
            // When wanted, the arm rises to 1 over 0.3s. When not wanted, it holds its weight
            // until the canopy has furled to 0.05 or less, then lowers, so the arm never drops
            // under an open canopy.
            weight = Mathf.MoveTowards(weight, want ? 1f : open <= 0.05f ? 0f : weight, dt / ArmSeconds);
            // Opening waits for the arm to pass 0.6, about 0.18s from rest. The latch makes the
            // sound play once per opening.
            if (want && weight > 0.6f && !isOpen) { isOpen = true; Sfx.Play("core:wisp_cast", transform.position + Vector3.up, OpenSeconds); }
            if (!want) isOpen = false;
            // A full bloom or furl takes 0.45s.
            open = Mathf.MoveTowards(open, isOpen ? 1f : 0f, dt / OpenSeconds);
            var show = open > 0.01f;
            if (show != shown) { shown = show; ward.gameObject.SetActive(show); }
            if (!show) return;
            Place();
            // Drops fall only when the canopy is nearly full and it is still raining.
            if (isOpen && open > 0.9f && raining) Drip();
        }
        private void Place() => PlaceAt(Time.time);
        // Poses the ward at a given opening and time directly, outside the live update.
        public void Sample(float opening, float armWeight, float time)
        {
            // Binding with null means a later LateUpdate treats the NPC as awake. The second check
            // covers missing materials.
            if (ward == null) Bind(null);
            if (ward == null) return;
            open = Mathf.Clamp01(opening); weight = Mathf.Clamp01(armWeight);
            // isOpen follows the sample, so StaffCharge and the flare react to it as they would in
            // play.
            isOpen = open > 0.01f; shown = isOpen; ward.gameObject.SetActive(shown);
            PlaceAt(time);
        }
        private void PlaceAt(float time)
        {
            var eased = Smooth(open);
            // A ±2.5% pulse with a period of about 2.03s.
            var breathe = 1f + 0.025f * Mathf.Sin(time * 3.1f);
            // Up to 8% wider at eased 0.5, and only while opening; when closing, flare stays at 1.
            var flare = isOpen ? 1f + Mathf.Sin(eased * Mathf.PI) * 0.08f : 1f;
            ward.position = transform.position;
            ward.rotation = transform.rotation;
            canopy.localPosition = ribs.localPosition = new Vector3(0f, 1.06f, 0f); // One spine — the ribs are the canopy's own outline.
            // For example, at eased 0.5 the width is about 0.62 × 0.5 × 1.08 ≈ 0.335 before
            // breathing, and the height is 0.62 × 0.625 ≈ 0.39.
            canopy.localScale = ribs.localScale = new Vector3(Radius * eased * flare * breathe, Radius * Mathf.Lerp(0.25f, 1f, eased), Radius * eased * flare * breathe);
            runes.localPosition = new Vector3(0f, 1.055f, 0f);
            // The built-in quad is 1 unit wide, so at full opening the disc spans the canopy rim's
            // diameter.
            runes.localScale = Vector3.one * Radius * 2f * eased * breathe;
            // The canopy's alpha shimmers between 0.7 and 1.0 of the eased value.
            Tint(canopyRenderer, bubbleColor, eased * (0.85f + 0.15f * Mathf.Sin(time * 2.3f)));
            // The ribs use a fixed color rather than one taken from the material.
            Tint(ribRenderer, new Color(0.6f, 1.35f, 1.05f, 0.8f), eased);
            Tint(runeRenderer, runeColor, eased);
            PlaceCharge(time);
        }
        // A bowed thread of light from the staff tip to the canopy's apex while the ward blooms.
        private void PlaceCharge(float time)
        {
            if (chargeThread == null) return;
            // sin(open·π) is 0 at both ends and peaks at open 0.5; it is zero while closing.
            var charge = StaffCharge;
            // Near the start and end of the bloom, the charge falls below 0.025 and the thread is
            // hidden.
            chargeThread.enabled = staff != null && staff.Available && charge > 0.025f;
            if (!chargeThread.enabled) return;
            var tip = staff.Tip;
            // The same 0.34 apex as the mesh, in canopy space.
            var target = canopy.TransformPoint(Vector3.up * 0.34f);
            for (var i = 0; i < chargeThread.positionCount; i++)
            {
                var t = i / (chargeThread.positionCount - 1f);
                // The bow is zero at both ends and reaches 0.035 along the NPC's forward at the
                // middle point.
                var bow = transform.forward * (Mathf.Sin(t * Mathf.PI) * 0.035f);
                chargeThread.SetPosition(i, Vector3.Lerp(tip, target, t) + bow);
            }
            // Alpha fades along the thread, from 0.7 of the charge at the staff to 0.25 at the
            // canopy.
            chargeThread.startColor = new Color(0.7f, 1.3f, 0.95f, charge * 0.7f);
            chargeThread.endColor = new Color(0.7f, 1.3f, 0.95f, charge * 0.25f);
        }
        private void Tint(Renderer r, Color c, float alpha)
        {
            r.GetPropertyBlock(block);
            // Color is a struct, so the cached colors passed in stay unchanged.
            c.a *= alpha;
            block.SetColor(BaseColor, c); // A property block, so no per-frame material instance.
            r.SetPropertyBlock(block);
        }
        // Raindrops the canopy has caught: one off a random seam of its rim, every 0.2–0.5s.
        private void Drip()
        {
            if (Time.time < nextDrip) return;
            nextDrip = Time.time + Random.Range(0.2f, 0.5f);
            // The integer Range excludes its upper bound, so seams 0 to 11.
            var seam = Random.Range(0, 12);
            // Thirty degrees per seam, matching the mesh's twelve segments.
            var a = seam * Mathf.PI / 6f;
            var b = (seam + 1) * Mathf.PI / 6f;
            // The chord midpoint lies at radius cos 15° ≈ 0.966 and drops 0.065, the same point as
            // the mesh's sagging rim.
            WaterFx.Drip(canopy.TransformPoint(new Vector3((Mathf.Cos(a) + Mathf.Cos(b)) * 0.5f, -0.065f,
                    (Mathf.Sin(a) + Mathf.Sin(b)) * 0.5f)), 1, 0.01f); // The canopy's rim edge, in canopy space.
        }
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0.5 maps to 0.5, and 0.25 maps to about 0.156.
            return x * x * (3f - 2f * x);
        }
        // Case-exact name lookup — bone names are case-sensitive.
        private static Transform FindDeep(Transform root, string target)
        {
            // Depth-first, checking the node itself before its children in order; the first match
            // wins.
            if (root.name == target) return root;
            for (var i = 0; i < root.childCount; i++)
                if (FindDeep(root.GetChild(i), target) is Transform t) return t;
            return null;
        }
    }
}
