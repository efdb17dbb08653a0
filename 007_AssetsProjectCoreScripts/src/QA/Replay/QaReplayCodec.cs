/*
 * Encodes and decodes replay recordings: each sample becomes a compact binary frame, and Apply
 * rebuilds a ReplayState from those frames. Helpers also carry JSON patches and mesh geometry.
 * Positions, rotations, light values and line points are quantized to integers with fixed unit
 * scales. They are then sent as residuals against a linear prediction from the two previous values
 * of the same channel. Encoder keeps that prediction history on the writing side and Apply keeps
 * it in the ReplayChannel values of the state, so both sides must see the same frames in the same
 * order, starting from a keyframe, which resets all history. Apply reads fields in exactly the
 * order Encoder.Write writes them and rejects a frame with leftover bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Core.Scripts.QA.Replay
{
    public static class QaReplayCodec
    {
        /// <summary>
        /// Write-only converter for float values in JSON. NaN and infinities become 0, whole
        /// numbers are written as integers, and other values are rounded to four decimals, so 2f is
        /// written as 2 and 0.123456f as 0.1235.
        /// </summary>
        private sealed class RoundedFloat : JsonConverter
        {
            public override bool CanConvert(System.Type type) => type == typeof(float);
            public override bool CanRead => false;
            public override object ReadJson(JsonReader reader, System.Type type, object existing, JsonSerializer serializer) => throw new NotSupportedException();

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                float f = (float)value;
                if(!float.IsFinite(f)) { writer.WriteValue(0); return; }
                if(f == (int)f) writer.WriteValue((int)f);
                else writer.WriteValue(Math.Round(f, 4));
            }
        }

        /// <summary>
        /// Prediction history of one encoded channel: the last two values sent and their times.
        /// Residual predicts from it and then shifts it.
        /// </summary>
        private sealed class History
        {
            public int[] last;
            public int[] prev;
            public double tl, tp;
        }

        /// <summary>
        /// Public form of the same two-sample history. It lets a caller test whether the linear
        /// prediction already accounts for a new value.
        /// </summary>
        public sealed class Reckoner
        {
            public int[] last;
            public int[] prev;
            public double tl, tp;
            /// <summary>
            /// True only when two values are stored and they differ exactly, so a channel whose
            /// last two values were equal counts as not moving.
            /// </summary>
            public bool	 Moving => last != null && prev != null && !Same(last, prev);

            /// <summary>
            /// Compares each component with the prediction at time t and fails on the first one
            /// that is off by more than tolerance. With no stored value nothing is explained; with
            /// only one stored value the prediction is that value. value is indexed against last,
            /// so it must not be longer.
            /// </summary>
            public bool Explains(int[] value, double t, int tolerance)
            {
                if(last == null) return false;
                for(int i = 0; i < value.Length; i++)
                    if(Math.Abs((long)value[i] - Predict(last, prev, tl, tp, t, i)) > tolerance) return false;
                return true;
            }

            /// <summary>
            /// Shifts the history by one sample. Unlike Residual it keeps the caller's array rather
            /// than a copy, so the caller must not change that array afterwards.
            /// </summary>
            public void Push(int[] value, double t)
            {
                prev = last;
                tp = tl;
                last = value;
                tl = t;
            }
        }

        public const byte JsonPacket = 1;
        public const byte MeshPacket = 2;
        public const byte FramePacket = 3;
        public const int PositionTolerance = 2;
        /// <summary>
        /// Bit flags of the frame header byte written by Encoder.Write and read by Apply. MaxItems
        /// caps every list count read through Count.
        /// </summary>
        private const int Key = 1, HasScene = 2, HasCamera = 4, HasSections = 8, HasParticles = 16, HasLines = 32, MaxItems = 200000;
        /// <summary>
        /// Quantization scales: a value v is stored as round(v * units), so with ActorUnits 0.25
        /// becomes 250 and reads back as 0.25. Bones use finer scales than actors.
        /// </summary>
        public const float ActorUnits = 1000f, BoneUnits = 10000f, ParticleUnits = 100f;
        public const float ActorRotation = 16384f, BoneRotation = 4096f, IntensityUnits = 1000f;
        public static readonly JsonSerializerSettings Json;
        private static readonly JsonSerializer Patcher, Merger;

        static QaReplayCodec()
        {
            Json = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                MaxDepth = 48,
            };
            Json.Converters.Add(new RoundedFloat());
            // Patcher, unlike Json, keeps default values. A property set back to 0 or false
            // therefore still appears in the object Patch compares, and is sent as that value
            // rather than as a removal.
            JsonSerializerSettings patcher = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            patcher.Converters.Add(new RoundedFloat());
            Patcher = JsonSerializer.Create(patcher);
            // Replace makes Populate overwrite lists and arrays with the patch's contents instead
            // of adding to the existing ones.
            Merger = JsonSerializer.Create(new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                MaxDepth = 48,
            });
        }

        public static string ToJson(object value) => JsonConvert.SerializeObject(value, Json);

        /// <summary>
        /// Returns the changes since the last object sent under key. The first time this is the
        /// whole object; after that it holds only the top-level properties whose value differs,
        /// with properties that disappeared set to explicit null, or it is null when nothing
        /// changed. The new object always becomes the reference for the next call. A property that
        /// changed at any depth below the top level is resent whole. When id is given, that
        /// property is copied into every delta so the receiver can tell which item it belongs to.
        /// </summary>
        public static JObject Patch(object item, string key, Dictionary<string, JObject> sent, string id = null)
        {
            JObject value = JObject.FromObject(item, Patcher);
            if(!sent.TryGetValue(key, out JObject old))
            {
                sent[key] = value;
                return value;
            }

            JObject delta = null;
            foreach(JProperty property in value.Properties())
                if(!JToken.DeepEquals(property.Value, old[property.Name])) (delta ??= new JObject())[property.Name] = property.Value;
            foreach(JProperty property in old.Properties())
                if(value[property.Name] == null) (delta ??= new JObject())[property.Name] = JValue.CreateNull();
            sent[key] = value;
            if(delta == null) return null;
            if(id != null) delta[id] = value[id];
            return delta;
        }

        /// <summary>
        /// Applies a patch from Patch to a copy made by clone, leaving existing unchanged. With no
        /// existing object the patch is deserialized as a whole, which fits the full object Patch
        /// returns first.
        /// </summary>
        public static T Merge<T>(T existing, JObject patch, Func<T, T> clone) where T : class
        {
            if(existing == null) return patch.ToObject<T>(Merger);
            T value = clone(existing);
            using(JsonReader reader = patch.CreateReader()) Merger.Populate(reader, value);
            return value;
        }

        /// <summary>
        /// Quantizes to an integer, turning NaN and infinities into 0. The clamp to ±2^29 keeps
        /// value minus prediction (clamped to ±2^30 in Predict) inside int range. Example: Q(1.5f,
        /// 1000) is 1500.
        /// </summary>
        public static int Q(float value, float units)
        {
            if(!float.IsFinite(value)) return 0;
            return (int)Math.Round(Math.Clamp(value * units, -536870912f, 536870912f));
        }

        public static int[] Position(Vector3 v, float units) => new[] { Q(v.x, units), Q(v.y, units), Q(v.z, units) };

        /// <summary>
        /// q and -q are the same rotation, so the sign is flipped when the new quaternion points
        /// away from the previous quantized one. This keeps components continuous between frames
        /// and the residuals small. The dot product can use quantized integers because scaling does
        /// not change its sign.
        /// </summary>
        public static int[] Rotation(Quaternion q, int[] previous, float units = ActorRotation)
        {
            if(previous != null && q.x * previous[0] + q.y * previous[1] + q.z * previous[2] + q.w * previous[3] < 0)
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            return new[] { Q(q.x, units), Q(q.y, units), Q(q.z, units), Q(q.w, units) };
        }

        public static float[] Position(int[] q, float units) => new[] { q[0] / units, q[1] / units, q[2] / units };

        /// <summary>
        /// Dequantizes and renormalizes, because rounding leaves the length slightly off 1. A
        /// near-zero quaternion becomes the identity.
        /// </summary>
        public static float[] Rotation(int[] q, float units = ActorRotation)
        {
            Quaternion r = new Quaternion(q[0] / units, q[1] / units, q[2] / units, q[3] / units);
            float m = Mathf.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
            return m < 1e-6f ? new[] { 0f, 0f, 0f, 1f } : new[] { r.x / m, r.y / m, r.z / m, r.w / m };
        }

        /// <summary>
        /// Null arrays or differing lengths never match; otherwise every component must be within
        /// tolerance.
        /// </summary>
        public static bool Same(int[] a, int[] b, int tolerance = 0)
        {
            if(a == null || b == null || a.Length != b.Length) return false;
            for(int i = 0; i < a.Length; i++) if(Math.Abs(a[i] - b[i]) > tolerance) return false;
            return true;
        }

        /// <summary>
        /// Rounded integer prediction, clamped to ±2^30 so that differences and sums with values
        /// from Q stay inside int range. With no history it predicts 0, so the first sample of a
        /// channel is sent in full.
        /// </summary>
        private static int Predict(int[] last, int[] prev, double tl, double tp, double t, int i)
        {
            return last == null ? 0 : (int)Math.Clamp(Math.Round(Extrapolate(last, prev, tl, tp, t, i)), -1073741824, 1073741823);
        }

        /// <summary>
        /// Linear extrapolation along the last step, measured in multiples of the last interval and
        /// capped at three. Example: prev 100 at t=1 and last 110 at t=2 give 120 at t=3 and 140
        /// for any t from 5 on, while a time before tl gives 110. Without an earlier sample, or
        /// with tl not after tp, it repeats last.
        /// </summary>
        private static double Extrapolate(int[] last, int[] prev, double tl, double tp, double t, int i)
        {
            if(prev == null || tl <= tp) return last[i];
            double budget = Math.Clamp((t - tl) / (tl - tp), 0, 3);
            return last[i] + (last[i] - prev[i]) * budget;
        }

        /// <summary>
        /// Allowed error when comparing quantized rotations: 2 units at bone precision and 6
        /// otherwise.
        /// </summary>
        public static int RotationTolerance(float units) => units == BoneRotation ? 2 : 6;

        /// <summary>
        /// Parent 0 selects the actor scale and any other parent the bone scale, matching how Apply
        /// decodes actor rotations.
        /// </summary>
        public static float RotationUnits(int parent) => parent == 0 ? ActorRotation : BoneRotation;

        /// <summary>
        /// Evaluates a decoded channel at time t as floats without rounding, giving motion between
        /// frames. Returns null when the channel has no value yet.
        /// </summary>
        internal static float[] At(ReplayChannel c, double t, float units)
        {
            if(c?.last == null) return null;
            float[] values = new float[c.last.Length];
            for(int i = 0; i < values.Length; i++) values[i] = (float)(Extrapolate(c.last, c.prev, c.tl, c.tp, t, i) / units);
            return values;
        }

        /// <summary>
        /// Writes each component as its difference from the prediction, then shifts the history.
        /// The clone keeps later changes the caller makes to value out of the history, which must
        /// equal what the decoder rebuilds.
        /// </summary>
        private static void Residual(ByteWriter w, int[] value, History h, double t)
        {
            for(int i = 0; i < value.Length; i++) w.ZigZag(value[i] - Predict(h.last, h.prev, h.tl, h.tp, t, i));
            h.prev = h.last;
            h.tp = h.tl;
            h.last = (int[])value.Clone();
            h.tl = t;
        }

        /// <summary>
        /// Mirror of Residual: adds each read difference to the same prediction. It returns a new
        /// channel instead of changing h, so states that still hold h are untouched. A null h
        /// predicts 0, matching an empty History on the writing side.
        /// </summary>
        private static ReplayChannel Unresidual(ByteReader r, ReplayChannel h, int count, double t)
        {
            int[] value = new int[count];
            for(int i = 0; i < count; i++) value[i] = Predict(h?.last, h?.prev, h?.tl ?? 0, h?.tp ?? 0, t, i) + r.ZigZag();
            return new ReplayChannel { last = value, prev = h?.last, tl = t, tp = h?.tl ?? 0 };
        }

        /// <summary>
        /// Packs flags eight per byte, lowest bit first: 10 flags take two bytes, and no flags take
        /// none.
        /// </summary>
        private static void Bits(ByteWriter w, bool[] bits)
        {
            for(int i = 0; i < bits.Length; i += 8)
            {
                int b = 0;
                for(int j = 0; j < 8 && i + j < bits.Length; j++) if(bits[i + j]) b |= 1 << j;
                w.Byte(b);
            }
        }

        /// <summary>
        /// Reads ceil(count/8) bytes, as the writer produced, and ignores the unused high bits of
        /// the last byte.
        /// </summary>
        private static bool[] Bits(ByteReader r, int count)
        {
            bool[] bits = new bool[count];
            for(int i = 0; i < count; i += 8)
            {
                int b = r.Byte();
                for(int j = 0; j < 8 && i + j < count; j++) bits[i + j] = (b & (1 << j)) != 0;
            }
            return bits;
        }

        /// <summary>
        /// Writes one particle system with several encodings. Positions are relative to the first
        /// particle at ParticleUnits. Velocities are signed bytes in steps of the largest component
        /// divided by 127. Colors are divided by the largest RGB component, at least 1, so bright
        /// colors fit a byte. Sizes and rotations are halves. Each particle's flag byte says
        /// whether one size serves all axes and whether a rotation follows.
        /// </summary>
        private static void Particles(ByteWriter w, ReplayParticleSystem ps)
        {
            ReplayParticle[] list = ps.particles ?? Array.Empty<ReplayParticle>();
            w.Byte(ps.loop ? 1 : 0);
            w.Float(ps.time);
            w.VarInt(list.Length);
            if(list.Length == 0) return;
            Vector3 origin = list[0].position;
            // maxV starts above zero so unit never becomes 0 and the velocity division stays
            // finite.
            float scale = 1f, maxV = 0.001f;
            foreach(ReplayParticle p in list)
            {
                // Example: a particle with red 2.5 makes scale 2.5, so that red is sent as 255 and
                // restored as 2.5; alpha is never scaled.
                scale = Mathf.Max(scale, p.color.r, p.color.g, p.color.b);
                maxV = Mathf.Max(maxV, Mathf.Abs(p.velocity.x), Mathf.Abs(p.velocity.y), Mathf.Abs(p.velocity.z));
            }
            float unit = maxV / 127f;
            w.Float(origin.x);
            w.Float(origin.y);
            w.Float(origin.z);
            w.Float(scale);
            w.Float(unit);
            foreach(ReplayParticle p in list)
            {
                // A zero rotation is left out of the stream and reads back as the zero vector.
                bool uniform = Mathf.Approximately(p.size.x, p.size.y) && Mathf.Approximately(p.size.x, p.size.z), tumble = p.rotation != Vector3.zero;
                w.Byte((uniform ? 1 : 0) | (tumble ? 2 : 0));
                w.ZigZag(Q(p.position.x - origin.x, ParticleUnits));
                w.ZigZag(Q(p.position.y - origin.y, ParticleUnits));
                w.ZigZag(Q(p.position.z - origin.z, ParticleUnits));
                w.Byte(Signed(p.velocity.x / unit));
                w.Byte(Signed(p.velocity.y / unit));
                w.Byte(Signed(p.velocity.z / unit));
                w.Half(p.size.x);
                if(!uniform)
                {
                    w.Half(p.size.y);
                    w.Half(p.size.z);
                }
                if(tumble)
                {
                    w.Half(p.rotation.x);
                    w.Half(p.rotation.y);
                    w.Half(p.rotation.z);
                }
                w.Byte(Channel(p.color.r / scale));
                w.Byte(Channel(p.color.g / scale));
                w.Byte(Channel(p.color.b / scale));
                w.Byte(Channel(p.color.a));
            }
        }

        /// <summary>
        /// Rounds, clamps to ±127 and returns the two's-complement byte, so -1 becomes 255;
        /// ReadParticles casts it back through sbyte.
        /// </summary>
        private static int Signed(float v) => (sbyte)Mathf.Clamp(Mathf.RoundToInt(v), -127, 127) & 255;

        /// <summary>
        /// Maps 0..1 to 0..255, clamping anything outside that range.
        /// </summary>
        private static int Channel(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255), 0, 255);

        /// <summary>
        /// Encodes a polyline against the one last sent for the same id and returns its quantized
        /// points as the new reference. Mode 2 applies when the tail of the previous line, from
        /// point k on, matches the start of the new line, with the smallest k winning. Then only k,
        /// the kept count and the new points are written. Example: previous A B C D E and new C D E
        /// F give k 2, three kept points, and F sent relative to E. Mode 1 sends per-coordinate
        /// deltas for an unchanged point count. Mode 0 sends the whole line as a chain.
        /// </summary>
        private static int[] Line(ByteWriter w, float[] points, int[] previous)
        {
            int[] q = new int[points.Length];
            for(int i = 0; i < q.Length; i++) q[i] = Q(points[i], ActorUnits);
            int n = q.Length / 3, p = previous != null ? previous.Length / 3 : 0, shared = -1;
            // Only k values whose kept points fit inside the new line are tested; k 0 means the
            // new line extends the previous one.
            for(int k = 0; k < p && shared < 0; k++)
            {
                int sharedPoints = p - k;
                if(sharedPoints <= n)
                {
                    bool same = true;
                    for(int i = 0; i < sharedPoints * 3 && same; i++) same = previous[k * 3 + i] == q[i];
                    if(same) shared = k;
                }
            }
            if(shared >= 0)
            {
                int suffix = p - shared;
                w.Byte(2);
                w.VarInt(shared);
                w.VarInt(suffix);
                w.VarInt(n - suffix);
                Chain(w, q, suffix, n, suffix > 0 ? suffix - 1 : -1);
            }
            else if(p == n && n > 0)
            {
                w.Byte(1);
                w.VarInt(n);
                for(int i = 0; i < q.Length; i++) w.ZigZag(q[i] - previous[i]);
            }
            else
            {
                w.Byte(0);
                w.VarInt(n);
                Chain(w, q, 0, n, -1);
            }
            return q;
        }

        /// <summary>
        /// Writes points from..to-1, each as its difference to the point before. anchor is the
        /// index of the point the first difference is taken from, or -1 to start from zero.
        /// </summary>
        private static void Chain(ByteWriter w, int[] q, int from, int to, int anchor)
        {
            int px = anchor >= 0 ? q[anchor * 3] : 0, py = anchor >= 0 ? q[anchor * 3 + 1] : 0, pz = anchor >= 0 ? q[anchor * 3 + 2] : 0;
            for(int i = from; i < to; i++)
            {
                w.ZigZag(q[i * 3] - px);
                w.ZigZag(q[i * 3 + 1] - py);
                w.ZigZag(q[i * 3 + 2] - pz);
                px = q[i * 3];
                py = q[i * 3 + 1];
                pz = q[i * 3 + 2];
            }
        }

        /// <summary>
        /// Reads a frame's time and keyframe bit without decoding it. Offset 16 is the flags byte
        /// when Double takes eight bytes and each Float four, in Encoder.Write's order.
        /// </summary>
        public static void ReadHead(byte[] data, int offset, out double time, out bool key)
        {
            time = BitConverter.ToDouble(data, offset);
            key = (data[offset + 16] & 1) != 0;
        }

        /// <summary>
        /// Writes samples as frames for Apply and holds the prediction history of the camera, each
        /// actor and bone, each light, and the last line per id. Samples must be written in order,
        /// and a reader can only start at a keyframe.
        /// </summary>
        public sealed class Encoder
        {
            /// <summary>
            /// History of one actor or light: position and rotation predictors, the last sent
            /// intensity and color, and one nested Track per bone.
            /// </summary>
            private sealed class Track
            {
                public readonly History p = new History(), r = new History();
                public int intensity;
                public int[] color;
                public Track[] bones;
            }

            private readonly Dictionary<int, Track> actors = new Dictionary<int, Track>();
            private readonly Dictionary<int, Track> lights = new Dictionary<int, Track>();
            private readonly Dictionary<int, int[]> lines = new Dictionary<int, int[]>();
            private Track camera = new Track();

            public void Write(ByteWriter w, ReplaySample s)
            {
                if(s.keyframe)
                {
                    // A keyframe must stand on its own because the player may have skipped every earlier one.
                    actors.Clear();
                    lights.Clear();
                    lines.Clear();
                    camera = new Track();
                }
                else
                {
                    // Declared or removed ids lose their history so their next pose is sent in
                    // full, just as Apply creates a fresh actor for each declaration.
                    foreach(ReplayDeclare d in s.declares)
                    {
                        actors.Remove(d.id);
                        lines.Remove(d.id);
                    }
                    foreach(int id in s.removed)
                    {
                        actors.Remove(id);
                        lines.Remove(id);
                    }
                    foreach(ReplayDeclare d in s.lightDeclares) lights.Remove(d.id);
                    foreach(int id in s.lightsRemoved) lights.Remove(id);
                }
                string sections = s.sections != null ? ToJson(s.sections) : null;
                // Bit values equal Key, HasScene, HasCamera, HasSections, HasParticles and
                // HasLines, which Apply tests.
                int flags = (s.keyframe ? 1 : 0) | (s.scene != null ? 2 : 0) | (s.camera != null ? 4 : 0) | (sections != null ? 8 : 0)
                            | (s.particles.Count > 0 ? 16 : 0) | (s.lines.Count > 0 ? 32 : 0);
                w.Double(s.time);
                w.Float(s.gameTime);
                w.Float(s.delta);
                w.Byte(flags);
                w.VarInt(s.preparing);
                if(s.scene != null) w.String(s.scene);
                if(s.camera != null)
                {
                    // The first three camera entries are position and the rest rotation, each with
                    // its own history.
                    Residual(w, s.camera[..3], camera.p, s.time);
                    Residual(w, s.camera[3..], camera.r, s.time);
                }
                w.VarInt(s.declares.Count);
                foreach(ReplayDeclare d in s.declares)
                {
                    w.VarInt(d.id);
                    w.VarInt(d.def);
                    w.VarInt(d.parent);
                    // bone is shifted by one and Apply subtracts one again, so -1 is written as 0.
                    w.VarInt(d.bone + 1);
                }
                w.VarInt(s.removed.Count);
                foreach(int id in s.removed) w.VarInt(id);
                w.VarInt(s.poses.Count);
                foreach(ReplayPose pose in s.poses)
                {
                    w.VarInt(pose.id);
                    w.Byte(pose.mask);
                    // Tracks are created on first use. The mask bits select position (1), rotation
                    // (2), scale (4, raw floats) and bones (8).
                    if(!actors.TryGetValue(pose.id, out Track t)) actors[pose.id] = t = new Track();
                    if((pose.mask & 1) != 0) Residual(w, pose.p, t.p, s.time);
                    if((pose.mask & 2) != 0) Residual(w, pose.r, t.r, s.time);
                    if((pose.mask & 4) != 0) { w.Float(pose.s[0]); w.Float(pose.s[1]); w.Float(pose.s[2]); }
                    if((pose.mask & 8) != 0)
                    {
                        int n = pose.boneCount;
                        w.VarInt(n);
                        // A change of bone count replaces all bone histories, so every bone is
                        // then sent in full.
                        if(t.bones?.Length != n)
                        {
                            t.bones = new Track[n];
                            for(int i = 0; i < n; i++) t.bones[i] = new Track();
                        }
                        ReplayBonePose?[] received = new ReplayBonePose?[n];
                        bool[] rotated = new bool[n], moved = new bool[n];
                        List<ReplayBonePose> scaled = new List<ReplayBonePose>();
                        foreach(ReplayBonePose b in pose.bones)
                        {
                            received[b.index] = b;
                            rotated[b.index] = (b.mask & 2) != 0;
                            moved[b.index] = (b.mask & 1) != 0;
                            if((b.mask & 4) != 0) scaled.Add(b);
                        }
                        // All bone flags come first, then the scales, then all rotations, then all
                        // positions; Apply reads in the same order.
                        Bits(w, rotated);
                        Bits(w, moved);
                        w.VarInt(scaled.Count);
                        foreach(ReplayBonePose b in scaled)
                        {
                            w.VarInt(b.index);
                            w.Float(b.s[0]);
                            w.Float(b.s[1]);
                            w.Float(b.s[2]);
                        }
                        for(int i = 0; i < n; i++) if(rotated[i]) Residual(w, received[i].Value.r, t.bones[i].r, s.time);
                        for(int i = 0; i < n; i++) if(moved[i]) Residual(w, received[i].Value.p, t.bones[i].p, s.time);
                    }
                }
                w.VarInt(s.lightDeclares.Count);
                foreach(ReplayDeclare d in s.lightDeclares)
                {
                    w.VarInt(d.id);
                    w.VarInt(d.def);
                }
                w.VarInt(s.lightsRemoved.Count);
                foreach(int id in s.lightsRemoved) w.VarInt(id);
                w.VarInt(s.lights.Count);
                foreach(ReplayLightPose pose in s.lights)
                {
                    w.VarInt(pose.id);
                    w.Byte(pose.mask);
                    if(!lights.TryGetValue(pose.id, out Track t)) lights[pose.id] = t = new Track();
                    if((pose.mask & 1) != 0) Residual(w, pose.p, t.p, s.time);
                    if((pose.mask & 2) != 0) Residual(w, pose.r, t.r, s.time);
                    if((pose.mask & 4) != 0)
                    {
                        // Intensity and color are plain differences from the last value written
                        // for this light, starting from 0.
                        w.ZigZag(pose.intensity - t.intensity);
                        t.intensity = pose.intensity;
                    }
                    if((pose.mask & 8) != 0)
                    {
                        t.color ??= new int[3];
                        for(int i = 0; i < 3; i++)
                        {
                            w.ZigZag(pose.color[i] - t.color[i]);
                            t.color[i] = pose.color[i];
                        }
                    }
                }
                // Particle and line blocks, including their counts, appear only when their flag
                // bit is set.
                if(s.particles.Count > 0)
                {
                    w.VarInt(s.particles.Count);
                    foreach(KeyValuePair<int, ReplayParticleSystem> e in s.particles)
                    {
                        w.VarInt(e.Key);
                        Particles(w, e.Value);
                    }
                }
                if(s.lines.Count > 0)
                {
                    w.VarInt(s.lines.Count);
                    foreach(KeyValuePair<int, float[]> e in s.lines)
                    {
                        w.VarInt(e.Key);
                        // prev stays null for an id without a previous line, which makes Line use
                        // mode 0.
                        lines.TryGetValue(e.Key, out int[] prev);
                        lines[e.Key] = Line(w, e.Value, prev);
                    }
                }
                if(sections != null) w.String(sections);
            }
        }

        /// <summary>
        /// Decodes one frame into state in the order Encoder.Write produced it. A keyframe clears
        /// state first; other frames build on earlier ones, so frames must arrive in order. Changed
        /// actors, bones, lights and the camera are replaced by changed copies rather than edited,
        /// so objects kept from earlier frames stay as they were. Any inconsistency throws
        /// InvalidDataException, possibly after part of the frame has already changed state.
        /// </summary>
        public static void Apply(ReplayState state, byte[] data, int offset, int length,
                                 IReadOnlyDictionary<int, ReplayActorDef> defs, IReadOnlyDictionary<int, ReplayLightDef> lightDefs)
        {
            ByteReader r = new ByteReader(data, offset, length);
            double time = r.Double();
            float gameTime = r.Float(), delta = r.Float();
            int flags = r.Byte(), preparing = r.VarInt();
            if(!double.IsFinite(time) || time < 0) throw new InvalidDataException("Invalid replay frame time.");
            if((flags & 1) != 0) state.Clear();
            state.time = time;
            state.gameTime = gameTime;
            state.delta = delta;
            state.keyframe = (flags & 1) != 0;
            state.preparing = preparing;
            if((flags & 2) != 0) state.scene = r.String();
            if((flags & 4) != 0)
            {
                // A copy is made so the earlier camera object keeps its values and channels.
                ReplayCamera c = state.camera?.Clone() ?? new ReplayCamera();
                c.cp = Unresidual(r, c.cp, 3, time);
                c.cr = Unresidual(r, c.cr, 4, time);
                c.position = Position(c.cp.last, ActorUnits);
                c.rotation = Rotation(c.cr.last, ActorRotation);
                state.camera = c;
            }
            int count = Count(r);
            for(int i = 0; i < count; i++)
            {
                int id = r.VarInt(), def = r.VarInt(), parent = r.VarInt(), bone = r.VarInt() - 1;
                // Ids of 0 or less and unknown definitions are rejected; declaring an existing id
                // replaces that actor with a fresh one whose channels are empty.
                if(id <= 0 || !defs.TryGetValue(def, out ReplayActorDef d)) throw new InvalidDataException("Replay actor without definition.");
                state.Actors[id] = new ReplayActor
                {
                    id = id,
                    def = d,
                    mesh = d.mesh,
                    kind = d.kind,
                    materials = d.materials ?? Array.Empty<string>(),
                    shadow = d.shadow,
                    receiveShadows = d.receiveShadows,
                    sortingLayer = d.sortingLayer,
                    sortingOrder = d.sortingOrder,
                    parent = parent,
                    bone = bone,
                    position = new float[3],
                    rotation = new[] { 0f, 0f, 0f, 1f },
                    scale = new[] { 1f, 1f, 1f },
                    bones = d.boneParents == null ? null : Bones(d.boneParents.Length),
                    line = d.line,
                };
            }
            count = Count(r);
            // Removing an unknown id does nothing.
            for(int i = 0; i < count; i++) state.Actors.Remove(r.VarInt());
            count = Count(r);
            for(int i = 0; i < count; i++)
            {
                int id = r.VarInt(), mask = r.Byte();
                if(!state.Actors.TryGetValue(id, out ReplayActor old)) throw new InvalidDataException("Replay pose for unknown actor.");
                ReplayActor a = old.Clone();
                if((mask & 1) != 0)
                {
                    a.cp = Unresidual(r, a.cp, 3, time);
                    a.position = Position(a.cp.last, ActorUnits);
                }
                if((mask & 2) != 0)
                {
                    a.cr = Unresidual(r, a.cr, 4, time);
                    a.rotation = Rotation(a.cr.last, RotationUnits(a.parent));
                }
                if((mask & 4) != 0) a.scale = Finite(new[] { r.Float(), r.Float(), r.Float() });
                if((mask & 8) != 0)
                {
                    int n = Count(r);
                    // The bone count must equal the skeleton created from the actor's definition.
                    if(a.bones == null || n != a.bones.Length) throw new InvalidDataException("Bone pose does not match the skeleton.");
                    bool[] rotated = Bits(r, n), moved = Bits(r, n);
                    // Copy-on-write: the array is copied, and only bones that will change are
                    // cloned before they are written.
                    a.bones = (ReplayBone[])a.bones.Clone();
                    for(int b = 0; b < n; b++)
                        if(rotated[b] || moved[b]) a.bones[b] = a.bones[b].Clone();
                    int scaled = Count(r);
                    for(int b = 0; b < scaled; b++)
                    {
                        int idx = r.VarInt();
                        if(idx < 0 || idx >= n) throw new InvalidDataException("Bone index outside skeleton.");
                        ReplayBone k = a.bones[idx] = a.bones[idx].Clone();
                        k.scale = Finite(new[] { r.Float(), r.Float(), r.Float() });
                    }
                    for(int b = 0; b < n; b++)
                        if(rotated[b])
                        {
                            ReplayBone k = a.bones[b];
                            k.cr = Unresidual(r, k.cr, 4, time);
                            k.rotation = Rotation(k.cr.last, BoneRotation);
                        }
                    for(int b = 0; b < n; b++)
                        if(moved[b])
                        {
                            ReplayBone k = a.bones[b];
                            k.cp = Unresidual(r, k.cp, 3, time);
                            k.position = Position(k.cp.last, BoneUnits);
                        }
                }
                state.Actors[id] = a;
            }
            count = Count(r);
            for(int i = 0; i < count; i++)
            {
                int id = r.VarInt(), def = r.VarInt();
                if(!lightDefs.TryGetValue(def, out ReplayLightDef d)) throw new InvalidDataException("Replay light without definition.");
                state.Lights[id] = new ReplayLight
                {
                    id = id,
                    type = d.type,
                    shadows = d.shadows,
                    color = d.color,
                    range = d.range,
                    spot = d.spot,
                    innerSpot = d.innerSpot,
                    position = new float[3],
                    rotation = new[] { 0f, 0f, 0f, 1f },
                };
            }
            count = Count(r);
            for(int i = 0; i < count; i++) state.Lights.Remove(r.VarInt());
            count = Count(r);
            for(int i = 0; i < count; i++)
            {
                int id = r.VarInt(), mask = r.Byte();
                if(!state.Lights.TryGetValue(id, out ReplayLight old)) throw new InvalidDataException("Replay pose for unknown light.");
                ReplayLight a = old.Clone();
                if((mask & 1) != 0)
                {
                    a.cp = Unresidual(r, a.cp, 3, time);
                    a.position = Position(a.cp.last, ActorUnits);
                }
                if((mask & 2) != 0)
                {
                    a.cr = Unresidual(r, a.cr, 4, time);
                    a.rotation = Rotation(a.cr.last, ActorRotation);
                }
                if((mask & 4) != 0)
                {
                    // The quantized intensity accumulates the read differences, mirroring the
                    // writer's running value.
                    a.qi += r.ZigZag();
                    a.intensity = a.qi / IntensityUnits;
                }
                if((mask & 8) != 0)
                {
                    int[] q = a.qc != null ? (int[])a.qc.Clone() : new int[3];
                    for(int j = 0; j < 3; j++) q[j] += r.ZigZag();
                    a.qc = q;
                    a.color = new[] { q[0] / IntensityUnits, q[1] / IntensityUnits, q[2] / IntensityUnits, 1f };
                }
                state.Lights[id] = a;
            }
            if((flags & HasParticles) != 0)
            {
                count = Count(r);
                for(int i = 0; i < count; i++)
                {
                    int id = r.VarInt();
                    ReplayParticleSystem ps = ReadParticles(r);
                    ps.sampled = time;
                    // A system for an unknown actor is still read, so the reader stays aligned,
                    // and then dropped.
                    if(state.Actors.TryGetValue(id, out ReplayActor old))
                    {
                        ReplayActor a = old.Clone();
                        a.particles = ps;
                        // Looping systems add each sampled system to particleLoop; a non-looping
                        // one clears it.
                        a.particleLoop = ps.loop ? (a.particleLoop ?? Array.Empty<ReplayParticleSystem>()).Append(ps).ToArray() : null;
                        state.Actors[id] = a;
                    }
                }
            }
            if((flags & HasLines) != 0)
            {
                count = Count(r);
                for(int i = 0; i < count; i++)
                {
                    int id = r.VarInt();
                    // A line update needs an actor whose definition has a line. The actor's
                    // current quantized line, or null, is the reference for mode 1 and 2.
                    if(!state.Actors.TryGetValue(id, out ReplayActor old) || old.def?.line == null) throw new InvalidDataException("Line for unknown actor.");
                    int[] q = ReadLine(r, old.line?.q);
                    ReplayActor a = old.Clone();
                    ReplayLine l = old.def.line.Clone();
                    l.q = q;
                    l.positions = q.Select(v => v / ActorUnits).ToArray();
                    a.line = l;
                    state.Actors[id] = a;
                }
            }
            if((flags & 8) != 0) state.Apply(JsonConvert.DeserializeObject<ReplaySections>(r.String(), Json) ?? throw new InvalidDataException("Empty replay sections."));
            // Every byte must be consumed; leftover bytes mean reader and writer disagree on the
            // layout.
            if(r.Position != offset + length) throw new InvalidDataException("Replay frame has trailing bytes.");
        }

        /// <summary>
        /// Skeleton for a new actor with identity poses, limited to 1024 bones.
        /// </summary>
        private static ReplayBone[] Bones(int count)
        {
            if(count > 1024) throw new InvalidDataException("Skeleton exceeds limit.");
            ReplayBone[] bones = new ReplayBone[count];
            for(int i = 0; i < count; i++)
                bones[i] = new ReplayBone { position = new float[3], rotation = new[] { 0f, 0f, 0f, 1f }, scale = new[] { 1f, 1f, 1f } };
            return bones;
        }

        // Counts are bounded before they size any allocation.
        private static int Count(ByteReader r)
        {
            int n = r.VarInt();
            if(n < 0 || n > MaxItems) throw new InvalidDataException("Replay list exceeds limit.");
            return n;
        }

        /// <summary>
        /// Rejects any NaN or infinite component.
        /// </summary>
        private static float[] Finite(float[] v)
        {
            foreach(float f in v) if(!float.IsFinite(f)) throw new InvalidDataException("Invalid replay scale.");
            return v;
        }

        /// <summary>
        /// Mirror of Particles: positions are rebuilt from the origin, velocities from signed bytes
        /// times unit, and RGB times scale.
        /// </summary>
        private static ReplayParticleSystem ReadParticles(ByteReader r)
        {
            ReplayParticleSystem ps = new ReplayParticleSystem { loop = r.Byte() != 0, time = r.Float() };
            int count = Count(r);
            ps.particles = new ReplayParticle[count];
            if(count == 0) return ps;
            Vector3 origin = new Vector3(r.Float(), r.Float(), r.Float());
            float scale = r.Float(), unit = r.Float();
            for(int i = 0; i < count; i++)
            {
                int flags = r.Byte();
                ReplayParticle p = new ReplayParticle
                {
                    position = origin + new Vector3(r.ZigZag(), r.ZigZag(), r.ZigZag()) / ParticleUnits,
                    velocity = new Vector3((sbyte)r.Byte(), (sbyte)r.Byte(), (sbyte)r.Byte()) * unit,
                };
                float size = r.Half();
                p.size = (flags & 1) != 0 ? new Vector3(size, size, size) : new Vector3(size, r.Half(), r.Half());
                if((flags & 2) != 0) p.rotation = new Vector3(r.Half(), r.Half(), r.Half());
                p.color = new Color(r.Byte() / 255f * scale, r.Byte() / 255f * scale, r.Byte() / 255f * scale, r.Byte() / 255f);
                ps.particles[i] = p;
            }
            return ps;
        }

        // The encoding is chosen by the sender, so every count it implies is bounded or checked against the previous line.
        private static int[] ReadLine(ByteReader r, int[] previous)
        {
            // Modes 1 and 2 are only accepted when their counts agree with the previous line, and
            // a null previous line counts as zero points.
            int mode = r.Byte(), previousPoints = previous != null ? previous.Length / 3 : 0;
            if(mode == 1)
            {
                int delta = Count(r);
                if(delta != previousPoints) throw new InvalidDataException("Line delta does not match the previous line.");
                int[] same = new int[delta * 3];
                for(int i = 0; i < same.Length; i++) same[i] = previous[i] + r.ZigZag();
                return same;
            }
            if(mode == 2)
            {
                int start = r.VarInt(), suffix = r.VarInt(), newPoints = Count(r);
                // The kept points must be exactly the tail of the previous line, so start plus
                // suffix equals its point count.
                if(start < 0 || suffix < 0 || start + suffix != previousPoints) throw new InvalidDataException("Line shift does not match the previous line.");
                int[] shifted = new int[(suffix + newPoints) * 3];
                Array.Copy(previous, start * 3, shifted, 0, suffix * 3);
                ReadChain(r, shifted, suffix, suffix + newPoints, suffix > 0 ? suffix - 1 : -1);
                return shifted;
            }
            if(mode != 0) throw new InvalidDataException("Unknown line coding.");
            int points = Count(r);
            int[] q = new int[points * 3];
            ReadChain(r, q, 0, points, -1);
            return q;
        }

        /// <summary>
        /// Mirror of Chain: a running sum from the anchor point, or from zero when anchor is -1.
        /// </summary>
        private static void ReadChain(ByteReader r, int[] q, int from, int to, int anchor)
        {
            int px = anchor >= 0 ? q[anchor * 3] : 0, py = anchor >= 0 ? q[anchor * 3 + 1] : 0, pz = anchor >= 0 ? q[anchor * 3 + 2] : 0;
            for(int i = from; i < to; i++)
            {
                px += r.ZigZag();
                py += r.ZigZag();
                pz += r.ZigZag();
                q[i * 3] = px;
                q[i * 3 + 1] = py;
                q[i * 3 + 2] = pz;
            }
        }

        /// <summary>The mesh in the layout ReadMesh reads: vertex count, a mask of the optional channels, the channels, then each submesh's indices as zigzag deltas.</summary>
        public static void WriteMesh(ByteWriter w, ReplayMesh m)
        {
            // vertices holds three floats per vertex. Bone indices are written as given, and
            // ReadMesh reads four per vertex. Bind poses are counted in 16-float matrices.
            int vertexCount = m.vertices.Length / 3;
            int mask = (m.normals != null ? 1 : 0) | (m.uv != null ? 2 : 0) | (m.uv2 != null ? 4 : 0) | (m.colors != null ? 8 : 0)
                       | (m.tangents != null ? 16 : 0) | (m.boneIndices != null && m.boneWeights != null ? 32 : 0) | (m.bindposes != null ? 64 : 0);
            w.VarInt(vertexCount);
            w.Byte(mask);
            Floats(w, m.vertices);
            if((mask & 1) != 0) Floats(w, m.normals);
            if((mask & 2) != 0) Floats(w, m.uv);
            if((mask & 4) != 0) Floats(w, m.uv2);
            if((mask & 8) != 0) Floats(w, m.colors);
            if((mask & 16) != 0) Floats(w, m.tangents);
            if((mask & 32) != 0)
            {
                foreach(int index in m.boneIndices) w.VarInt(index);
                Floats(w, m.boneWeights);
            }
            if((mask & 64) != 0)
            {
                w.VarInt(m.bindposes.Length / 16);
                Floats(w, m.bindposes);
            }
            int[][] submeshes = m.triangles ?? new int[0][];
            w.VarInt(submeshes.Length);
            foreach(int[] t in submeshes)
            {
                w.VarInt(t.Length);
                int previous = 0;
                foreach(int index in t)
                {
                    w.ZigZag(index - previous);
                    previous = index;
                }
            }
        }

        /// <summary>
        /// Reads the WriteMesh layout with limits on every count. It accepts 1 to 1000000 vertices,
        /// 1 to 1024 bind poses, and 1 to 128 submeshes. Each triangle list must be a multiple of
        /// three, up to 6000000 indices.
        /// </summary>
        public static ReplayMesh ReadMesh(byte[] data, int offset, int length)
        {
            ByteReader r = new ByteReader(data, offset, length);
            int vertexCount = r.VarInt(), mask = r.Byte();
            if(vertexCount <= 0 || vertexCount > 1000000) throw new InvalidDataException("Invalid replay geometry.");
            ReplayMesh m = new ReplayMesh { vertices = ReadFloats(r, vertexCount * 3) };
            if((mask & 1) != 0) m.normals = ReadFloats(r, vertexCount * 3);
            if((mask & 2) != 0) m.uv = ReadFloats(r, vertexCount * 2);
            if((mask & 4) != 0) m.uv2 = ReadFloats(r, vertexCount * 2);
            if((mask & 8) != 0) m.colors = ReadFloats(r, vertexCount * 4);
            if((mask & 16) != 0) m.tangents = ReadFloats(r, vertexCount * 4);
            if((mask & 32) != 0)
            {
                m.boneIndices = new int[vertexCount * 4];
                for(int i = 0; i < m.boneIndices.Length; i++) m.boneIndices[i] = r.VarInt();
                m.boneWeights = ReadFloats(r, vertexCount * 4);
            }
            if((mask & 64) != 0)
            {
                int count = r.VarInt();
                if(count <= 0 || count > 1024) throw new InvalidDataException("Invalid bind poses.");
                m.bindposes = ReadFloats(r, count * 16);
            }
            int submeshCount = r.VarInt();
            if(submeshCount <= 0 || submeshCount > 128) throw new InvalidDataException("Invalid replay geometry.");
            m.triangles = new int[submeshCount][];
            for(int s = 0; s < submeshCount; s++)
            {
                int length2 = r.VarInt();
                if(length2 < 0 || length2 % 3 != 0 || length2 > 6000000) throw new InvalidDataException("Invalid triangles.");
                int[] t = new int[length2];
                int previous = 0;
                for(int i = 0; i < length2; i++)
                {
                    previous += r.ZigZag();
                    // Every index is checked after adding its delta, so a delta that leaves the
                    // vertex range fails here.
                    if(previous < 0 || previous >= vertexCount) throw new InvalidDataException("Mesh index outside bounds.");
                    t[i] = previous;
                }
                m.triangles[s] = t;
            }
            // Vertices are checked last; other channels are not checked for finite values.
            foreach(float v in m.vertices) if(!float.IsFinite(v)) throw new InvalidDataException("Invalid vertex.");
            return m;
        }

        private static void Floats(ByteWriter w, float[] values) { foreach(float f in values) w.Float(f); }

        private static float[] ReadFloats(ByteReader r, int count)
        {
            float[] values = new float[count];
            for(int i = 0; i < count; i++) values[i] = r.Float();
            return values;
        }
    }
}
