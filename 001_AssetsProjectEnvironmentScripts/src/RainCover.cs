using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// What is over the ground, baked on the CPU. A ring of cells follows the focus. Each cell
    /// holds the height and kind of the first thing a downward ray meets, or the water surface
    /// below it. The ring is published to shaders as one global texture plus a rect. A cell is
    /// probed again when the ring brings it into range, and a small sweep walks the rest.
    /// </summary>
    public sealed class RainCover
    {
        private static readonly int CoverId = Shader.PropertyToID("_BB_RainCover");
        private static readonly int RectId = Shader.PropertyToID("_BB_RainCoverRect");

        /// <summary>Metres per cell.</summary>
        public const float CellSize = 0.5f;

        /// <summary>Cells per side of the ring.</summary>
        public const int Cells = 96;

        /// <summary>Finite on purpose: a NaN in the texture would poison any blend that reads it.</summary>
        public const float NoCover = -100000f;

        /// <summary>
        /// Default budget for Probe. At 128 a tick, a fully queued ring of 9,216 cells drains in 72
        /// ticks.
        /// </summary>
        public const int ProbeBudget = 128;

        /// <summary>How far the focus may drift, in metres, before the ring is recentred.</summary>
        private const float RecenterDistance = 4f;

        /// <summary>Probes start this far above the focus.</summary>
        private const float ProbeAbove = 40f;
        /// <summary>
        /// Probes reach from 40 m above the focus to 50 m below it.
        /// </summary>
        private const float ProbeDepth = 90f;

        /// <summary>Probes spent by the last call to <see cref="Probe"/>.</summary>
        public int LastProbeCount { get; private set; }

        // One texture plus a parallel CPU copy, published as a single global.
        private readonly float[] _height = new float[Cells * Cells];
        /// <summary>
        /// Allocated only when RFloat is unsupported. It mirrors _height as half floats for the
        /// texture.
        /// </summary>
        private readonly ushort[] _halfHeight;
        private readonly RainCoverKind[] _kind = new RainCoverKind[Cells * Cells];
        /// <summary>
        /// Circular queue of slot indices. _queued blocks duplicates, so the count never exceeds
        /// the array length.
        /// </summary>
        private readonly int[] _queue = new int[Cells * Cells];
        private readonly bool[] _queued = new bool[Cells * Cells];
        private int _queueHead;
        private int _queueCount;
        private int _originX; // minimum corner, whole cells
        private int _originZ;
        private bool _placed;
        private float _probeY;
        private int _sweep;
        private int _mask;
        private Texture2D _texture;
        private readonly bool _half;
        private bool _dirty;
        private float _nextReview;

        public RainCover()
        {
            // Default must be included: most roofs in the scene are on it.
            _mask = LayerMask.GetMask("Default", "Ground", "Obstacle", "Foliage");

            // No mask bits resolved means the project is missing its own layers, and a mask
            // of 0 hits nothing. Fall back to the default raycast layers instead.
            if (_mask == 0) _mask = Physics.DefaultRaycastLayers;

            _half = !SystemInfo.SupportsTextureFormat(TextureFormat.RFloat);
            if (_half) _halfHeight = new ushort[Cells * Cells];

            for (int i = 0; i < _height.Length; i++) _height[i] = NoCover;
        }

        public int OriginX => _originX;
        public int OriginZ => _originZ;
        public bool Placed => _placed;
        public int Pending => _queueCount;
        public static int CellCount => Cells * Cells;

        /// <summary>
        /// Resnap the window to the focus. Re-reviews are queued rather than performed: a 96x96
        /// window holds 9,216 probes, and they are spent up to 128 a tick.
        /// </summary>
        public void Follow(Vector3 focus)
        {
            // The origin is the window's minimum cell, 48 cells before the focus cell. Focus x =
            // 10.3 gives cell 20 and origin -28, so the window spans cells -28..67.
            int ox = Mathf.FloorToInt(focus.x / CellSize) - Cells / 2;
            int oz = Mathf.FloorToInt(focus.z / CellSize) - Cells / 2;
            _probeY = focus.y + ProbeAbove;

            if (!_placed)
            {
                Place(ox, oz);
                QueueAll();
                return;
            }

            // Drift in whole cells. The threshold below is 4 / 0.5 = 8 cells on either axis.
            int dx = ox - _originX;
            int dz = oz - _originZ;

            // Hysteresis keeps an idle character from reviewing the whole ring.
            if (Mathf.Abs(dx) < Mathf.RoundToInt(RecenterDistance / CellSize) &&
                Mathf.Abs(dz) < Mathf.RoundToInt(RecenterDistance / CellSize))
                return;

            // A camera that has been somewhere else for a while jumps rather than crawls.
            if (Mathf.Abs(dx) >= Cells / 2 || Mathf.Abs(dz) >= Cells / 2)
            {
                // A drift of 48 cells (24 m) or more places the window afresh and requeues the
                // whole ring.
                Place(ox, oz);
                QueueAll();
                return;
            }

            // The old origin is kept to tell which cells are new to the window.
            int oldX = _originX, oldZ = _originZ;
            _originX = ox;
            _originZ = oz;

            // Only the cells that just came into range need a new answer. A cell that wrapped
            // back in holds the answer for a different place.
            for (int z = oz; z < oz + Cells; z++)
            {
                // A row outside the old window is new in full. Otherwise only the columns outside
                // it are new.
                bool zNew = z < oldZ || z >= oldZ + Cells;
                for (int x = ox; x < ox + Cells; x++)
                {
                    bool xNew = x < oldX || x >= oldX + Cells;
                    if (!zNew && !xNew) continue;

                    int index = Index(x, z);
                    // Marked Unknown until probed, so TryGet reports no answer rather than the old
                    // place's result.
                    Store(index, _probeY, RainCoverKind.Unknown);
                    Enqueue(index);
                }
            }

            // Only the rect is published here. The texture follows at the next Upload.
            Publish();
        }

        /// <summary>
        /// Spend up to <paramref name="budget"/> probes on requested cells, then up to 16 more
        /// of what is left sweeping the rest of the ring. With nothing queued, runs at most
        /// 15 times a second.
        /// </summary>
        public void Probe(int budget = 128)
        {
            LastProbeCount = 0;
            if (!_placed) return;

            // With nothing queued, reviews are throttled to one per 1/15 s. Queued work is never
            // held back.
            if (_queueCount == 0 && Time.unscaledTime < _nextReview) return;

            while (budget > 0 && _queueCount > 0)
            {
                int index = _queue[_queueHead];
                _queueHead = (_queueHead + 1) % _queue.Length;
                _queueCount--;
                // Cleared so the cell can be queued again.
                _queued[index] = false;

                ProbeCell(index);
                LastProbeCount++;
                budget--;
            }

            // The sweep drains a fixed slice rather than whatever the frame has left.
            int sweep = Mathf.Min(budget, 16);
            // The sweep only uses budget the queue left, so it is 0 when the queue spent
            // everything. With nothing queued, 16 cells every 1/15 s cover all 9,216 in 576
            // reviews, about 38 s.
            for (int i = 0; i < sweep; i++)
            {
                // Walks slot indices, not world cells, wrapping at 9,216.
                _sweep = (_sweep + 1) % _height.Length;
                ProbeCell(_sweep);
                LastProbeCount++;
            }

            _nextReview = Time.unscaledTime + 1f / 15f;
            Upload();
        }

        public void Reset()
        {
            _placed = false;
            _nextReview = 0f;
            _queueCount = 0;
            _queueHead = 0;

            for (int i = 0; i < _height.Length; i++)
            {
                _height[i] = NoCover;
                _kind[i] = RainCoverKind.Unknown;
                _queued[i] = false;
            }

            // A zero rect tells shaders there is no window. The texture itself is left as it is.
            Shader.SetGlobalVector(RectId, Vector4.zero);
        }

        public void Dispose()
        {
            Shader.SetGlobalVector(RectId, Vector4.zero);
            if (_texture != null)
            {
                // Destroy is not allowed outside play mode, hence DestroyImmediate there.
                if (Application.isPlaying) Object.Destroy(_texture);
                else Object.DestroyImmediate(_texture);
            }
            _texture = null;
        }

        /// <summary>O(1). False for points outside the window or cells not yet probed:
        /// this means "no cover known", not an error.</summary>
        public bool TryGet(Vector3 point, out float height, out RainCoverKind kind)
        {
            height = NoCover;
            kind = RainCoverKind.Unknown;
            if (!_placed) return false;

            // Floor keeps negative coordinates in the right cell: x = -0.2 falls in cell -1, not
            // 0.
            int cx = Mathf.FloorToInt(point.x / CellSize);
            int cz = Mathf.FloorToInt(point.z / CellSize);
            if (cx < _originX || cz < _originZ || cx >= _originX + Cells || cz >= _originZ + Cells) return false;

            int index = Index(cx, cz);
            kind = _kind[index];
            height = _height[index];
            // Unknown cells report false even though a height was written for them.
            return kind != RainCoverKind.Unknown;
        }

        /// <summary>
        /// Whether something solid or a canopy is overhead at this point, read from the cell it
        /// stands on, falling back to a ray where the cell has no answer. Open air and water
        /// count as uncovered.
        /// </summary>
        public bool IsCovered(Vector3 point, float clearance = 0.6f)
        {
            if (TryGet(point, out float height, out RainCoverKind kind))
            {
                // Void and Water count as uncovered whatever their height.
                if (kind == RainCoverKind.Void || kind == RainCoverKind.Water) return false;
                // Cover must sit more than clearance above the point. At y = 2 with the default
                // 0.6, that means above 2.6.
                return height > point.y + clearance;
            }

            // Outside the window, or before a cell is probed, a live ray answers instead.
            return CoveredByRay(point, clearance, _mask);
        }

        public static bool CoveredByRay(Vector3 point, float clearance = 0.6f, int mask = 0)
        {
            // A mask of 0 means the usual layer list, looked up on each call.
            if (mask == 0) mask = LayerMask.GetMask("Default", "Ground", "Obstacle", "Foliage");
            // The ray starts clearance above the point and looks 30 m up. Triggers never count as
            // cover.
            return Physics.Raycast(point + Vector3.up * clearance, Vector3.up, 30f, mask, QueryTriggerInteraction.Ignore);
        }

        internal void SetCell(int worldX, int worldZ, float height, RainCoverKind kind)
        {
            // This centres the window on the cell but queues nothing.
            if (!_placed) Place(worldX - Cells / 2, worldZ - Cells / 2);
            Store(Index(worldX, worldZ), height, kind);
        }

        internal static int Wrap(int value)
        {
            // C# % keeps the dividend's sign, so -1 % 96 is -1, which is lifted to slot 95.
            int r = value % Cells;
            return r < 0 ? r + Cells : r;
        }

        internal static int Index(int worldX, int worldZ)
        {
            // A world cell keeps its slot while the window moves. That is why only entering cells
            // need rewriting, and why the texture repeats.
            return Wrap(worldX) + Wrap(worldZ) * Cells;
        }

        private void Place(int originX, int originZ)
        {
            _originX = originX;
            _originZ = originZ;
            _placed = true;
            // Jumps reset the queue so stale requests cannot land on cells the camera left.
            _queueCount = 0;
            _queueHead = 0;
            for (int i = 0; i < _queued.Length; i++) _queued[i] = false;

            Publish();
        }

        /// <summary>Nearest cells first, so the answer under the feet lands first.</summary>
        private void QueueAll()
        {
            // Ring by ring, which nearest-first needs.
            QueueCell(0, 0);

            // Ring r adds 8r cells. Ring 48 reaches one cell past the far edge, and QueueCell
            // drops those.
            for (int ring = 1; ring <= Cells / 2; ring++)
            {
                for (int d = -ring; d <= ring; d++)
                {
                    QueueCell(d, -ring);
                    QueueCell(d, ring);
                }

                for (int d = -ring + 1; d < ring; d++)
                {
                    QueueCell(-ring, d);
                    QueueCell(ring, d);
                }
            }

            // Uploads the placeholder heights just written. Probed answers follow in Probe.
            Upload();
        }

        private void QueueCell(int x, int z)
        {
            // Offsets are measured from the window's centre cell, origin + 48.
            int wx = _originX + Cells / 2 + x;
            int wz = _originZ + Cells / 2 + z;
            if (wx < _originX || wz < _originZ || wx >= _originX + Cells || wz >= _originZ + Cells) return;

            int index = Index(wx, wz);
            Store(index, _probeY, RainCoverKind.Unknown);
            Enqueue(index);
        }

        private void Enqueue(int index)
        {
            // A second entry would waste a probe and could grow the queue past its array.
            if (_queued[index]) return;
            _queued[index] = true;
            _queue[(_queueHead + _queueCount) % _queue.Length] = index;
            _queueCount++;
        }

        private void WorldCell(int index, out int x, out int z)
        {
            // With origin -28 (slot 68), slot 68 maps back to cell -28 and slot 0 to cell 0.
            int cx = index % Cells;
            int cz = index / Cells;
            // Maps the wrapped slot back to the world cell inside the current window.
            x = _originX + Wrap(cx - Wrap(_originX));
            z = _originZ + Wrap(cz - Wrap(_originZ));
        }

        private void ProbeCell(int index)
        {
            WorldCell(index, out int cx, out int cz);

            // Cell centre, not corner.
            Vector3 origin = new Vector3((cx + 0.5f) * CellSize, _probeY, (cz + 0.5f) * CellSize);

            float height = NoCover;
            // A miss leaves the cell open to the sky at NoCover.
            RainCoverKind kind = RainCoverKind.Void;

            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, ProbeDepth, _mask, QueryTriggerInteraction.Ignore))
            {
                height = hit.point.y;
                // The Foliage layer reads as Canopy. Every other hit is Solid.
                kind = hit.collider.gameObject.layer == ProjectFoliageLayer ? RainCoverKind.Canopy : RainCoverKind.Solid;
            }

            // Water is not a layer. The higher of the two surfaces wins, but a canopy over
            // the water still wins unless the water is above it.
            if (WaterBody.TryGetSurfaceAt(origin, out float waterHeight, out _) && waterHeight > height - 0.05f)
                if (kind != RainCoverKind.Canopy || waterHeight > height)
                {
                    // Water wins up to 5 cm below a solid hit, but only strictly above a canopy.
                    // With a hit at 3.0 and water at 2.98, a roof yields to the water and a canopy
                    // does not. A miss always yields.
                    height = waterHeight;
                    kind = RainCoverKind.Water;
                }

            Store(index, height, kind);
        }

        /// <summary>
        /// -2 means not looked up yet. NameToLayer gives -1 for a missing layer, which matches no
        /// object.
        /// </summary>
        private static int ProjectFoliageLayer => _foliageLayer == -2 ? (_foliageLayer = LayerMask.NameToLayer("Foliage")) : _foliageLayer;
        private static int _foliageLayer = -2;

        private void Store(int index, float height, RainCoverKind kind)
        {
            // A change under 1 cm with the same kind leaves the texture clean, so steady probing
            // costs no uploads.
            if (_kind[index] == kind && Mathf.Abs(_height[index] - height) < 0.01f) return;

            _height[index] = height;
            _kind[index] = kind;
            // Half floats top out near 65,504 in magnitude, so NoCover is clamped to -60,000 in
            // the half copy only.
            if (_half) _halfHeight[index] = Mathf.FloatToHalf(Mathf.Max(height, -60000f));
            _dirty = true;
        }

        private void Publish()
        {
            // x and z origin in cells, metres per cell, and cell count, which is 0 while not
            // placed.
            Shader.SetGlobalVector(RectId, new Vector4(_originX, _originZ, CellSize, _placed ? Cells : 0));
        }

        private void Upload()
        {
            if (!_dirty) return;
            _dirty = false;

            if (_texture == null)
            {
                // Linear, no mips, point filtered so heights never blend across cells, and
                // repeating to match the wrapped slots.
                _texture = new Texture2D(Cells, Cells, _half ? TextureFormat.RHalf : TextureFormat.RFloat, false, true)
                {
                    name = "RainCover",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Repeat,
                    hideFlags = HideFlags.DontSave
                };
                // Bound once. Later uploads rewrite the same texture.
                Shader.SetGlobalTexture(CoverId, _texture);
            }

            if (_half) _texture.SetPixelData(_halfHeight, 0);
            else _texture.SetPixelData(_height, 0);

            // There are no mips to rebuild, and the CPU copy stays writable for the next
            // SetPixelData.
            _texture.Apply(false, false);
            Publish();
        }
    }
}
