/*
 * Loads a recorded replay file, checks and indexes its frames, and rebuilds the scene state at any
 * requested time. QaReplayReader.Open reads the bytes, and Scan inflates each block and splits it
 * into JSON, mesh and frame packets. Frame packets are applied one after another to a single
 * ReplayState, and a copy of that state is kept at keyframes and at regular frame intervals. Seek
 * restores the nearest stored copy, reapplies the frames up to the requested time, and returns the
 * current frame, the following frame and a blend factor between them. ReplayState.Apply merges
 * partial section updates into dictionaries, and Frame flattens them into a ReplayFrame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Project.Core.Scripts.QA.Replay
{
    /// <summary>
    /// Holds the accumulated scene state while frame deltas are applied. The private arrays cache
    /// the dictionary values for Frame, and they are reset to null whenever the matching dictionary
    /// changes.
    /// </summary>
    public sealed class ReplayState
    {
        public double time;
        public float gameTime, delta;
        public bool keyframe;
        public string scene;
        public int preparing;
        public float listenerVolume = 1;
        public ReplayCamera camera;
        public ReplayEnvironment environment;
        public Dictionary<int, ReplayActor> Actors = new Dictionary<int, ReplayActor>();
        public Dictionary<int, ReplayLight> Lights = new Dictionary<int, ReplayLight>();
        public Dictionary<int, ReplayUi> Ui = new Dictionary<int, ReplayUi>();
        public Dictionary<string, ReplayUniform> Globals = new Dictionary<string, ReplayUniform>();
        public Dictionary<string, ReplayVolume> Volumes = new Dictionary<string, ReplayVolume>();
        public Dictionary<int, ReplayAudioSource> Audio = new Dictionary<int, ReplayAudioSource>();
        public bool listenerPaused;
        private ReplayUi[] ui; private ReplayVolume[] volumes; private ReplayAudioSource[] audio; private ReplayUniform[] globals;
        /// <summary>
        /// Resets everything to an empty scene. Time, scene and preparing are not reset, so later
        /// frames are expected to overwrite them.
        /// </summary>
        public void Clear() { Actors.Clear(); Lights.Clear(); Ui.Clear(); Globals.Clear(); Volumes.Clear(); Audio.Clear(); camera = null; environment = null; listenerVolume = 1; listenerPaused = false; ui = null; volumes = null; audio = null; globals = null; }
        /// <summary>
        /// The new state gets its own dictionaries, so adding or removing keys in the clone leaves
        /// this state unchanged. The entry values and the camera and environment objects are shared
        /// by reference, not copied.
        /// </summary>
        public ReplayState Clone()
        {
            ReplayState clone = (ReplayState)MemberwiseClone();
            clone.Actors = new Dictionary<int, ReplayActor>(Actors);
            clone.Lights = new Dictionary<int, ReplayLight>(Lights);
            clone.Ui = new Dictionary<int, ReplayUi>(Ui);
            clone.Globals = new Dictionary<string, ReplayUniform>(Globals);
            clone.Volumes = new Dictionary<string, ReplayVolume>(Volumes);
            clone.Audio = new Dictionary<int, ReplayAudioSource>(Audio);
            return clone;
        }
        /// <summary>
        /// Merges one frame's sections into this state. Null sections mean no change, removal lists
        /// are processed before additions, and each changed collection drops its cached array.
        /// </summary>
        public void Apply(ReplaySections s)
        {
            // The incoming camera settings replace the old object, but they carry over the old
            // pose. With no earlier camera, position starts at the origin and rotation at the
            // identity quaternion (0,0,0,1). This mutates the section object itself.
            if (s.cameraSettings != null)
            {
                ReplayCamera camera = s.cameraSettings;
                camera.position = this.camera?.position ?? new float[3];
                camera.rotation = this.camera?.rotation ?? new[] { 0f, 0f, 0f, 1f };
                camera.cp = this.camera?.cp;
                camera.cr = this.camera?.cr;
                this.camera = camera;
            }
            // A full UI update clears every existing element before the listed ones are merged in.
            if (s.uiFull) { Ui.Clear(); ui = null; }
            if (s.uiRemoved != null)
            {
                foreach (int id in s.uiRemoved) Ui.Remove(id);
                ui = null;
            }
            if (s.ui != null)
            {
                foreach (JObject child in s.ui)
                {
                    // An element without an id merges under key 0. If the merged element lacks a
                    // rect of exactly four values, it is removed rather than stored.
                    int id = (int?)child?["id"] ?? 0; Ui.TryGetValue(id, out ReplayUi old);
                    ReplayUi next = QaReplayCodec.Merge(old, child, x => x.Clone());
                    if (next?.rect?.Length == 4) Ui[id] = next; else Ui.Remove(id);
                }
                ui = null;
            }
            // The environment is merged field by field into the existing one, so a delta only
            // needs to carry the values that changed.
            if (s.environment != null) environment = QaReplayCodec.Merge(environment, s.environment, e => e.Clone());
            if (s.globals != null)
            {
                foreach (JObject child in s.globals)
                {
                    // Globals are keyed by name and volumes by type. An entry missing its key is
                    // skipped silently.
                    string name = (string)child?["name"];
                    if (name != null)
                    {
                        Globals.TryGetValue(name, out ReplayUniform old);
                        Globals[name] = QaReplayCodec.Merge(old, child, x => x.Clone());
                    }
                }
                globals = null;
            }
            if (s.volumesRemoved != null)
            {
                foreach (string type in s.volumesRemoved) Volumes.Remove(type);
                volumes = null;
            }
            if (s.volumes != null)
            {
                foreach (JObject child in s.volumes)
                {
                    string type = (string)child?["type"];
                    if (type != null)
                    {
                        Volumes.TryGetValue(type, out ReplayVolume old);
                        Volumes[type] = QaReplayCodec.Merge(old, child, x => x.Clone());
                    }
                }
                volumes = null;
            }
            if (s.audioRemoved != null)
            {
                foreach (int id in s.audioRemoved) Audio.Remove(id);
                audio = null;
            }
            if (s.audio != null)
            {
                foreach (JObject child in s.audio)
                {
                    int id = (int?)child?["id"] ?? 0; Audio.TryGetValue(id, out ReplayAudioSource old);
                    Audio[id] = QaReplayCodec.Merge(old, child, x => x.Clone());
                }
                audio = null;
            }
            // Listener values are nullable in the section, so only frames that carry them override
            // the previous values.
            if (s.listenerVolume != null) listenerVolume = s.listenerVolume.Value;
            if (s.listenerPaused != null) listenerPaused = s.listenerPaused.Value;
        }
        /// <summary>
        /// Builds a ReplayFrame from the current state. Cached arrays are rebuilt only after a
        /// change, and UI elements are ordered by their order field.
        /// </summary>
        public ReplayFrame Frame()
        {
            ui ??= Ui.Values.OrderBy(n => n.order).ToArray();
            volumes ??= Volumes.Values.ToArray();
            audio ??= Audio.Values.ToArray();
            globals ??= Globals.Values.ToArray();
            ReplayEnvironment environmentClone = null;
            if (environment != null)
            {
                // The environment is deep-copied through a JSON round trip before its globals are
                // set. This keeps the stored environment from being changed, and gives each frame
                // its own environment object.
                environmentClone = (ReplayEnvironment)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(environment), typeof(ReplayEnvironment));
                environmentClone.globals = globals;
            }
            return new ReplayFrame
            {
                time = time,
                gameTime = gameTime,
                delta = delta,
                keyframe = keyframe,
                scene = scene,
                preparing = preparing,
                camera = camera,
                lights = Lights.Values.ToArray(),
                ui = ui,
                environment = environmentClone,
                volumes = volumes,
                audio = audio,
                listenerVolume = listenerVolume,
                listenerPaused = listenerPaused
            };
        }
    }
    /// <summary>
    /// Parses a replay once into an in-memory index and then serves random-access seeks. Seek
    /// reuses the last built position when it can, so seeking forward by small steps is cheap.
    /// </summary>
    public sealed class QaReplayReader : IDisposable
    {
        /// <summary>
        /// 2147483648 bytes is 2 GiB. This limit applies both to plain files and to the
        /// decompressed ZIP entry.
        /// </summary>
        public const long MaxBytes = 2147483648;
        /// <summary>
        /// A snapshot is stored at least every 90 frames, so a seek replays at most 90 frames after
        /// restoring one.
        /// </summary>
        const int SnapshotEvery = 90;
        /// <summary>
        /// Points into a decompressed block rather than copying the frame bytes. Time and the
        /// keyframe flag are read during the scan.
        /// </summary>
        public sealed class Index { public byte[] block; public int offset, length; public double time; public bool key; }
        /// <summary>
        /// Result of a seek. The actor and light dictionaries are the reader's own dictionaries,
        /// not copies.
        /// </summary>
        public sealed class View
        {
            public ReplayFrame frame, next;
            public IReadOnlyDictionary<int, ReplayActor> actors, nextActors;
            public IReadOnlyDictionary<int, ReplayLight> nextLights;
            public float blend;
        }
        readonly Dictionary<int, ReplayActorDef> defs = new Dictionary<int, ReplayActorDef>();
        readonly Dictionary<int, ReplayLightDef> lightDefs = new Dictionary<int, ReplayLightDef>();
        readonly Dictionary<string, ReplayResource> materials = new Dictionary<string, ReplayResource>();
        /// <summary>
        /// Mesh payloads stay as slices of their decompressed block and are decoded only when
        /// Resource asks for them.
        /// </summary>
        readonly Dictionary<string, (byte[] data, int offset, int length)> meshes = new Dictionary<string, (byte[], int, int)>();
        /// <summary>
        /// Keyed by frame index. Frame 0 must be a keyframe, so index 0 is always present.
        /// </summary>
        readonly Dictionary<int, ReplayState> snapshots = new Dictionary<int, ReplayState>();
        ReplayState state, nextState;
        /// <summary>
        /// Index of the frame that state currently reflects. A value of -1 forces the next Seek to
        /// restore from a snapshot.
        /// </summary>
        int current = -1;
        public ReplayHeader Header { get; private set; }
        public readonly List<Index> Frames = new List<Index>();
        public readonly List<ReplayMarker> Markers = new List<ReplayMarker>();
        public readonly List<ReplayAudioEvent> AudioEvents = new List<ReplayAudioEvent>();
        public ReplayEnd End { get; private set; }
        public bool Truncated { get; private set; }
        /// <summary>
        /// Uses the end packet's length when it runs past the last frame.
        /// </summary>
        public double Duration => Frames.Count == 0 ? 0 : Math.Max(Frames[Frames.Count - 1].time, End?.seconds ?? 0);
        public int ResourceCount => materials.Count + meshes.Count;
        public double AudioOffset { get; private set; }
        readonly Dictionary<int, double> audioSeen = new Dictionary<int, double>();
        ReplayFrame frame, next;
        int audioSamples;
        /// <summary>
        /// For a .zip file, only the replay.bbr entry is read. The size limit is checked against
        /// the declared length and again while copying, because the stream can yield more bytes
        /// than declared.
        /// </summary>
        public static QaReplayReader Open(string path)
        {
            byte[] data;
            if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    ZipArchiveEntry entry = zip.GetEntry("replay.bbr") ?? throw new InvalidDataException("This ZIP does not contain a data replay.");
                    if (entry.Length > MaxBytes) throw new InvalidDataException("Replay file exceeds size limit.");
                    using (Stream input = entry.Open())
                    using (MemoryStream memory = new MemoryStream((int)entry.Length))
                    {
                        byte[] buffer = new byte[1 << 16]; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { if (memory.Length + read > MaxBytes) throw new InvalidDataException("Replay exceeds limit."); memory.Write(buffer, 0, read); }
                        data = memory.ToArray();
                    }
                }
            }
            else
            {
                if (new FileInfo(path).Length > MaxBytes) throw new InvalidDataException("Replay exceeds limit.");
                data = File.ReadAllBytes(path);
            }
            QaReplayReader reader = new QaReplayReader();
            reader.Scan(data);
            return reader;
        }
        /// <summary>
        /// The stream starts with the ASCII tag BBREPLAY and a 32-bit version that must be 4. After
        /// that it holds blocks, each with an 8-byte header giving the compressed length and the
        /// inflated length. Inflated length is capped at 64 MiB (64 &lt;&lt; 20).
        /// </summary>
        void Scan(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 8) != "BBREPLAY" || BitConverter.ToInt32(data, 8) != 4) throw new InvalidDataException("Unsupported replay format.");
            int offset = 12; state = new ReplayState();
            while (offset < data.Length)
            {
                // An incomplete or undecodable trailing block marks the replay as truncated and
                // stops the scan. The frames read so far stay usable.
                if (data.Length - offset < 8) { Truncated = true; break; }
                int length = BitConverter.ToInt32(data, offset), raw = BitConverter.ToInt32(data, offset + 4);
                if (length <= 0 || raw <= 0 || raw > 64 << 20) throw new InvalidDataException("Invalid replay block length.");
                if (length > data.Length - offset - 8) { Truncated = true; break; }
                byte[] block;
                try { block = Inflate(data, offset + 8, length, raw); }
                catch (InvalidDataException) { Truncated = true; break; }
                offset += 8 + length;
                Packets(block);
            }
            if (Header == null || Frames.Count == 0) throw new InvalidDataException("Replay has no playable frames.");
            // The replay is also treated as truncated when the end packet is missing, its frame
            // count differs from the count scanned, or it is not marked complete.
            Truncated |= End == null || End.frames != Frames.Count || !End.complete;
            // Offsets under 20 ms are treated as zero.
            if (AudioOffset < 20.0 / 1000.0) AudioOffset = 0;
            // State now holds the final frame. Resetting current makes the first Seek restore from
            // a snapshot rather than step on from the end.
            audioSeen.Clear(); current = -1;
        }
        /// <summary>
        /// Estimates how far audio timestamps lag behind frame time. Each source's time is sampled
        /// only when it changes from the last value seen, and the largest lag under 30 s is kept.
        /// For example, a frame at 5.10 with a source at 5.05 gives 0.05. The 64-sample limit is
        /// checked once per call.
        /// </summary>
        void MeasureAudioOffset(double frameTime)
        {
            if (audioSamples >= 64) return;
            foreach (KeyValuePair<int, ReplayAudioSource> pair in state.Audio)
            {
                if (pair.Value == null) continue;
                if (audioSeen.TryGetValue(pair.Key, out double time) && time == pair.Value.time) continue;
                audioSeen[pair.Key] = pair.Value.time;
                double sample = frameTime - pair.Value.time;
                if (double.IsFinite(sample) && sample < 30)
                {
                    AudioOffset = audioSamples == 0 ? sample : Math.Max(AudioOffset, sample);
                    audioSamples++;
                }
            }
        }
        /// <summary>
        /// Expects raw deflate data that inflates to exactly the declared size. Both a short result
        /// and extra trailing output throw InvalidDataException, which Scan treats as truncation.
        /// </summary>
        static byte[] Inflate(byte[] data, int offset, int length, int raw)
        {
            using (DeflateStream stream = new DeflateStream(new MemoryStream(data, offset, length), CompressionMode.Decompress))
            {
                byte[] output = new byte[raw]; int read = 0, count;
                while (read < raw && (count = stream.Read(output, read, raw - read)) > 0) read += count;
                if (read != raw || stream.ReadByte() >= 0) throw new InvalidDataException("Replay block size mismatch.");
                return output;
            }
        }
        /// <summary>
        /// Each packet is a kind byte, a variable-length integer giving the payload length, and the
        /// payload. Kind 1 is JSON, kind 2 is a mesh, and kind 3 is a frame. Any other kind throws.
        /// </summary>
        void Packets(byte[] block)
        {
            ByteReader reader = new ByteReader(block, 0, block.Length);
            while (reader.Position < block.Length)
            {
                int kind = reader.Byte(), length = reader.VarInt(), after = reader.Position;
                if (length < 0 || length > block.Length - after) throw new InvalidDataException("Invalid replay packet length.");
                // A mesh payload starts with its id string, and the rest of the payload is the
                // mesh data. Ids must be unique across both meshes and materials.
                if (kind == 1) Json(new ByteReader(block, after, length).String());
                else if (kind == 2) { ByteReader r = new ByteReader(block, after, length); string id = r.String(); if (id == null || meshes.ContainsKey(id) || materials.ContainsKey(id)) throw new InvalidDataException("Invalid resource identity."); meshes[id] = (block, r.Position, length - (r.Position - after)); }
                else if (kind == 3)
                {
                    if (Header == null || length < 17) throw new InvalidDataException("Invalid replay frame.");
                    QaReplayCodec.ReadHead(block, after, out double time, out bool key);
                    // Frames must have finite, non-negative, non-decreasing times, and the first
                    // frame must be a keyframe. This guarantees that snapshot 0 exists.
                    if (!double.IsFinite(time) || time < 0 || (Frames.Count == 0 && !key) || (Frames.Count > 0 && time < Frames[Frames.Count - 1].time)) throw new InvalidDataException("Invalid replay frame.");
                    QaReplayCodec.Apply(state, block, after, length, defs, lightDefs);
                    MeasureAudioOffset(time);
                    Frames.Add(new Index { block = block, offset = after, length = length, time = time, key = key });
                    // Snapshots are taken at every keyframe and at frame indices 0, 90, 180 and so
                    // on.
                    if (key || (Frames.Count - 1) % SnapshotEvery == 0) snapshots[Frames.Count - 1] = state.Clone();
                }
                else throw new InvalidDataException("Unknown replay packet.");
                // The next packet starts right after this payload, however much of it the
                // sub-reader actually consumed.
                reader = new ByteReader(block, after + length, block.Length - after - length);
            }
        }
        /// <summary>
        /// The header must come before any other JSON content, may appear only once, and must
        /// declare format 4. One packet can carry several optional parts, and each part is checked
        /// separately.
        /// </summary>
        void Json(string json)
        {
            ReplayPacket packet = JsonConvert.DeserializeObject<ReplayPacket>(json, QaReplayCodec.Json) ?? throw new InvalidDataException("Empty replay packet.");
            if (packet.header != null)
            {
                if (Header != null || packet.header.format != 4) throw new InvalidDataException("Unsupported header.");
                Header = packet.header;
            }
            if (Header == null) throw new InvalidDataException("Missing replay header.");
            if (packet.resource != null)
            {
                if (packet.resource.id == null || materials.ContainsKey(packet.resource.id) || meshes.ContainsKey(packet.resource.id)) throw new InvalidDataException("Invalid resource identity.");
                materials.Add(packet.resource.id, packet.resource);
            }
            if (packet.def != null)
            {
                if (defs.ContainsKey(packet.def.id)) throw new InvalidDataException("Duplicate actor definition.");
                defs[packet.def.id] = packet.def;
            }
            if (packet.lightDef != null)
            {
                if (lightDefs.ContainsKey(packet.lightDef.id)) throw new InvalidDataException("Duplicate light definition.");
                lightDefs[packet.lightDef.id] = packet.lightDef;
            }
            if (packet.audio != null && double.IsFinite(packet.audio.time) && packet.audio.source != null) AudioEvents.Add(packet.audio);
            if (packet.marker != null && double.IsFinite(packet.marker.time) && packet.marker.time >= 0) Markers.Add(packet.marker);
            // A later end packet replaces an earlier one.
            if (packet.end != null) End = packet.end;
        }
        /// <summary>
        /// Materials are returned as stored. A mesh is decoded again into a new ReplayResource on
        /// every call.
        /// </summary>
        public ReplayResource Resource(string id)
        {
            if (id == null) return null;
            if (materials.TryGetValue(id, out ReplayResource value)) return value;
            if (!meshes.TryGetValue(id, out var mesh)) return null;
            return new ReplayResource { id = id, mesh = QaReplayCodec.ReadMesh(mesh.data, mesh.offset, mesh.length) };
        }
        void Step(ReplayState target, int index)
        {
            Index packet = Frames[index];
            QaReplayCodec.Apply(target, packet.block, packet.offset, packet.length, defs, lightDefs);
        }
        /// <summary>
        /// The binary search finds the last frame at or before the requested time, rounding the
        /// midpoint up so the loop always shrinks. For frame times 0, 0.5 and 1.0 and a request of
        /// 0.7, it settles on frame 1. A time before the first frame selects frame 0.
        /// </summary>
        public View Seek(double seconds)
        {
            if (!double.IsFinite(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
            int low = 0, high = Frames.Count - 1;
            while (low < high) { int middle = (low + high + 1) / 2; if (Frames[middle].time <= seconds) low = middle; else high = middle - 1; }
            if (low != current)
            {
                int first = current + 1;
                // Moving backward, starting cold, or jumping more than 90 frames ahead restores
                // the closest snapshot at or before the target. Otherwise the state steps forward
                // in place from the current frame.
                if (current < 0 || low < current || low - current > SnapshotEvery)
                {
                    int keyframe = low; while (!snapshots.ContainsKey(keyframe)) keyframe--;
                    state = snapshots[keyframe].Clone(); first = keyframe + 1;
                }
                for (int i = first; i <= low; i++) Step(state, i);
                current = low; frame = state.Frame();
                // The next frame is built on a clone so that state stays at the selected frame. At
                // the last frame, next is the same frame.
                if (low + 1 < Frames.Count) { nextState = state.Clone(); Step(nextState, low + 1); next = nextState.Frame(); }
                else { nextState = state; next = frame; }
            }
            // Blend is the fraction of the way to the next frame. For a frame at 0.5, a next frame
            // at 1.0 and a request of 0.7, blend is 0.4. It is zero when the next frame is not
            // later, changes scene, or is a keyframe, so these cases are not interpolated.
            return new View { frame = frame, next = next, actors = state.Actors, nextActors = nextState.Actors, nextLights = nextState.Lights, blend = next.time <= frame.time || next.scene != frame.scene || next.keyframe ? 0 : Mathf.Clamp01((float)((seconds - frame.time) / (next.time - frame.time))) };
        }
        public void Dispose() { Frames.Clear(); snapshots.Clear(); meshes.Clear(); materials.Clear(); state = nextState = null; }
    }
}
