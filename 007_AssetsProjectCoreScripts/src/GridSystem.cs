/*
 * Builds a 3D grid of cubes of side cellSize, starting at the object's position, and sorts each
 * cell into one of three kinds: free (no obstacle collider overlaps it), ground (solid and on a
 * ground layer) or plain solid (0). Awake installs that array through SetCells, using baked bytes
 * when their signature matches the current grid and colliders, and otherwise measuring with
 * physics box checks. Queries convert between world and grid positions, combine the cell kind with
 * stacked blocks from SetBlocked to decide walkability, check support from the cell below, and
 * search outward or up and down a column for usable cells. RefreshCells re-measures one region in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Assets.Project.Core.Scripts
{
    public class GridSystem : MonoBehaviour
    {
        /// <summary>
        /// Cell edge in world units; WorldToGrid divides by it, so it is expected to be positive.
        /// </summary>
        public float cellSize = 0.5f;
        /// <summary>
        /// Cells per axis; the default 20×10×20 gives CellCount 4000 and, at 0.5 per cell, a box of
        /// 10×5×10 units.
        /// </summary>
        public Vector3Int gridSize = new Vector3Int(20, 10, 20);
        /// <summary>
        /// Any overlap with a collider on these layers stops a cell from being FreeCell.
        /// </summary>
        public LayerMask obstacleLayer;

        [Tooltip("Camadas em que dá para pisar (chão, ponte). Vazio = qualquer sólido serve de chão (comportamento antigo). Com camadas aqui, inimigos não nascem, não patrulham e não pulam em cima de caixotes, tendas, pedras e troncos (camada Obstacle).")]
        public LayerMask groundLayer;

        [Tooltip("Grade medida no editor (Bread And Blades > Cenas > Assar grade de navegação; os geradores de mapa assam sozinhos e salvar a cena reassa se os colisores mudaram). Só vale se a grade e os colisores da cena forem os mesmos de quando foi assada — senão o jogo mede de novo com a física, como sem ela.")]
        public TextAsset bakedGrid;
        /// <summary>
        /// Set once in Awake: true only if the baked asset was read and matched this grid.
        /// </summary>
        public bool LoadedFromBake { get; private set; }
        public bool LogGridInfo = true;

        [Header("Debug")]
        public bool ShowWalkableDebug;

        /// <summary>
        /// Cell codes in _cells; 0 means solid but not usable as ground when ground layers are set.
        /// </summary>
        public const byte FreeCell = 1;
        public const byte GroundCell = 2;

        /// <summary>
        /// Flat cell array addressed by CellIndex; it stays null until SetCells, and RefreshCells,
        /// SetBlocked and OnDrawGizmos return early while it is null.
        /// </summary>
        private byte[] _cells;
        /// <summary>
        /// Taken from the grid that was installed: from the live groundLayer after a scan, and from
        /// the baked signature after a bake.
        /// </summary>
        private bool _separateGround;
        /// <summary>
        /// Copied from the transform in Awake and SetCells; GridToWorld and WorldToGrid use this
        /// copy, so they do not follow later moves of the object until SetCells runs again.
        /// </summary>
        private Vector3 gridOrigin;
        /// <summary>
        /// Cell index mapped to how many open SetBlocked requests cover it; only counts above zero
        /// are kept.
        /// </summary>
        private readonly Dictionary<int, int> _blocked = new Dictionary<int, int>();
        private GridPathfinder _pathfinder = null;
        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public GridPathfinder Pathfinder => _pathfinder ?? (_pathfinder = new GridPathfinder(this));
        public int CellCount => gridSize.x * gridSize.y * gridSize.z;
        public Bounds WorldBounds
        {
            get
            {
                // WorldBounds uses the live transform position, not gridOrigin, so the two can
                // differ if the object moves after SetCells.
                Vector3 size = new Vector3(gridSize.x, gridSize.y, gridSize.z) * cellSize;
                return new Bounds(transform.position + size * 0.5f, size);
            }
        }

        private void Awake()
        {
            gridOrigin = transform.position;
            Stopwatch timer = Stopwatch.StartNew();
            // The && short-circuits, so TryUseBake runs only when an asset is assigned.
            LoadedFromBake = bakedGrid != null && TryUseBake(bakedGrid.bytes);
            if (!LoadedFromBake)
            {
                // Separate ground is on whenever any bit of groundLayer is set.
                SetCells(ScanCells(), groundLayer.value != 0);
            }
            if (LogGridInfo)
            {
                int walkable = 0;
                // The count includes only FreeCell and ignores blocks, so it reports walkable
                // space as measured.
                foreach (byte c in _cells) if (c == FreeCell) walkable++;
                string origin = LoadedFromBake ? "lida do arquivo assado" : "medida com a física";
                UnityEngine.Debug.Log($"[GridSystem] Grade {origin} em {timer.ElapsedMilliseconds} ms: {walkable}/{CellCount} células andáveis.");
            }
        }

        /// <summary>Aproveita uma grade assada (o texto de <see cref="GridBake"/>) se ela for destas exatas células e dos mesmos colisores da cena; senão, fica no que a física mede.</summary>
        public bool TryUseBake(byte[] data)
        {
            // If the bytes do not parse, it warns and returns false, and Awake falls back to a
            // physics scan.
            if (!GridBake.TryRead(data, out GridBake baked))
            {
                UnityEngine.Debug.LogWarning($"[GridSystem] '{(bakedGrid != null ? bakedGrid.name : "?")}' não é uma grade assada válida — medindo com a física.");
                return false;
            }
            // Compares the signature stored in the bake with one built from this component now.
            // Any difference means the bake is out of date.
            GridBake.Signature now = GridBake.Describe(this);
            if (!baked.Of.Equals(now))
            {
                UnityEngine.Debug.LogWarning($"[GridSystem] Grade assada desatualizada em {gameObject.scene.name} (assada: {baked.Of}; agora: {now}) — medindo com a física. " +
                    $"Rode Bread And Blades > Cenas > Assar grade de navegação.");
                return false;
            }
            // The separate-ground flag comes from the mask stored in the bake.
            SetCells(baked.Cells, baked.Of.GroundMask != 0);
            return true;
        }

        /// <summary>A grade destas células e destes colisores — o que o editor assa no disco (é o mesmo que o jogo mede no <see cref="Awake"/>).</summary>
        public byte[] ScanCells()
        {
            // One byte per cell; cells left at 0 are solid.
            byte[] cells = new byte[CellCount];
            Vector3 origin = transform.position;
            // The half-extent is 0.45 of a cell, slightly under the 0.5 half-cell (0.225 against
            // 0.25 at the default size). Colliders that only touch a cell face therefore do not
            // mark the cell.
            Vector3 halfExtents = Vector3.one * (cellSize * 0.45f);
            bool separateGround = groundLayer.value != 0;
            for (int y = 0; y < gridSize.y; y++)
            {
                for (int z = 0; z < gridSize.z; z++)
                {
                    for (int x = 0; x < gridSize.x; x++)
                    {
                        Vector3 worldPos = origin + new Vector3((x + 0.5f) * cellSize, (y + 0.5f) * cellSize, (z + 0.5f) * cellSize);
                        // This is the same layout as CellIndex, so the array can be handed
                        // straight to SetCells.
                        int index = (y * gridSize.z + z) * gridSize.x + x;
                        if (!Physics.CheckBox(worldPos, halfExtents, Quaternion.identity, obstacleLayer))
                        {
                            // Free is decided only by obstacleLayer; the ground test runs only for
                            // cells that are already solid.
                            cells[index] = FreeCell;
                        }
                        else if (separateGround && Physics.CheckBox(worldPos, halfExtents, Quaternion.identity, groundLayer))
                        {
                            // This is only reached when ground layers are set. Without them, every
                            // solid cell stays 0, and HasGroundSupport treats it as support.
                            cells[index] = GroundCell;
                        }
                    }
                }
            }
            return cells;
        }

        /// <summary>Remede só as células de uma área (um colisor de ambiente novo no mapa, um cenário que se destrói).</summary>
        public void RefreshCells(Bounds area)
        {
            // Nothing is done before a grid is installed or when the area misses the grid box.
            if (_cells == null || !WorldBounds.Intersects(area)) return;

            // Half a cell is added on every side. For example, with 0.5 cells an area ending at x
            // = 1.1 grows to 1.35, which pulls in cell 2, whose box the collider may still
            // overlap.
            Vector3 margin = Vector3.one * cellSize * 0.5f;
            Vector3Int min = ClampToBounds(WorldToGrid(area.min - margin));
            Vector3Int max = ClampToBounds(WorldToGrid(area.max + margin));
            Vector3 halfExtents = Vector3.one * (cellSize * 0.45f);

            for (int y = min.y; y <= max.y; y++)
                for (int z = min.z; z <= max.z; z++)
                    for (int x = min.x; x <= max.x; x++)
                    {
                        Vector3Int cell = new Vector3Int(x, y, z);
                        Vector3 worldPos = GridToWorld(cell);
                        // Uses the same test and 0.45 box as ScanCells, but the origin comes from
                        // gridOrigin and the ground split from the installed flag.
                        _cells[CellIndex(cell)] = !Physics.CheckBox(worldPos, halfExtents, Quaternion.identity, obstacleLayer) ? FreeCell
                            : _separateGround && Physics.CheckBox(worldPos, halfExtents, Quaternion.identity, groundLayer) ? GroundCell : (byte)0;
                    }
        }

        /// <summary>Aplica uma grade pronta (assada no editor ou medida no <see cref="Awake"/>). <paramref name="separateGround"/>: só as células <see cref="GroundCell"/> servem de apoio.</summary>
        public void SetCells(byte[] cells, bool separateGround)
        {
            // The length must equal CellCount. A bake made at 20×10×20 (4000 cells) is rejected
            // once gridSize changes.
            if (cells == null || cells.Length != CellCount)
            {
                throw new ArgumentException($"A grade tem {CellCount} células, vieram {(cells != null ? cells.Length : 0)}.", nameof(cells));
            }
            gridOrigin = transform.position;
            // The array is kept by reference, so RefreshCells writes into the caller's array.
            _cells = cells;
            _separateGround = separateGround;
        }

        /// <summary>
        /// No bounds check. For a 20×10×20 grid, (3,2,5) gives (2·20+5)·20+3 = 903.
        /// </summary>
        public int CellIndex(Vector3Int gridPos) => (gridPos.y * gridSize.z + gridPos.z) * gridSize.x + gridPos.x;

        public Vector3 GridToWorld(Vector3Int gridPos)
        {
            // Returns the cell centre, so (0,0,0) maps to gridOrigin plus half a cell on each
            // axis.
            return gridOrigin + new Vector3(
                (gridPos.x + 0.5f) * cellSize,
                (gridPos.y + 0.5f) * cellSize,
                (gridPos.z + 0.5f) * cellSize
            );
        }

        public Vector3Int WorldToGrid(Vector3 worldPos)
        {
            // Floors and then clamps, so points outside the grid land on the nearest border cell.
            // For example, local x = −0.3 with 0.5 cells gives floor(−0.6) = −1, which clamps to
            // 0.
            Vector3 localPos = worldPos - gridOrigin;
            Vector3Int gridPos = new Vector3Int(
                Mathf.FloorToInt(localPos.x / cellSize),
                Mathf.FloorToInt(localPos.y / cellSize),
                Mathf.FloorToInt(localPos.z / cellSize)
            );
            return ClampToBounds(gridPos);
        }

        public bool IsWithinBounds(Vector3Int gridPos)
        {
            return gridPos.x >= 0 && gridPos.x < gridSize.x &&
                   gridPos.y >= 0 && gridPos.y < gridSize.y &&
                   gridPos.z >= 0 && gridPos.z < gridSize.z;
        }

        public Vector3Int ClampToBounds(Vector3Int gridPos)
        {
            return new Vector3Int(
                Mathf.Clamp(gridPos.x, 0, gridSize.x - 1),
                Mathf.Clamp(gridPos.y, 0, gridSize.y - 1),
                Mathf.Clamp(gridPos.z, 0, gridSize.z - 1)
            );
        }

        /// <summary>
        /// Tests the clamped start, then hollow cube shells of radius 1 to maxSearchRadius, with
        /// dx, dy and dz each rising from −r. It returns the first walkable cell in that order,
        /// which is the nearest by shell but not by straight-line distance.
        /// </summary>
        public bool TryGetClosestWalkable(Vector3Int from, out Vector3Int walkablePos, int maxSearchRadius = 5)
        {
            walkablePos = ClampToBounds(from);
            if (IsWalkable(walkablePos))
            {
                return true;
            }

            for (int r = 1; r <= maxSearchRadius; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dy = -r; dy <= r; dy++)
                    {
                        for (int dz = -r; dz <= r; dz++)
                        {
                            // Only cells with at least one offset at ±r are tested, so inner cells
                            // are not checked again. Shell r has (2r+1)³ − (2r−1)³ cells; for r =
                            // 1 that is 26.
                            if (Mathf.Abs(dx) == r || Mathf.Abs(dy) == r || Mathf.Abs(dz) == r)
                            {
                                Vector3Int candidate = new Vector3Int(from.x + dx, from.y + dy, from.z + dz);
                                if (IsWithinBounds(candidate) && IsWalkable(candidate))
                                {
                                    walkablePos = candidate;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
        public bool IsWalkable(Vector3Int gridPos)
        {
            // Reads _cells without a null check, so a grid must be installed before any in-bounds
            // query.
            if (!IsWithinBounds(gridPos)) return false;
            int index = CellIndex(gridPos);
            // The Count test skips the dictionary lookup in the usual case with no blocks.
            if (_blocked.Count > 0 && _blocked.ContainsKey(index)) return false;
            return _cells[index] == FreeCell;
        }

        /// <summary>Marca como bloqueadas, até serem soltas, as células de uma caixa no mundo (uma cutscene pôs um personagem lá). Conta empilhado: a célula só é solta quando todos que a bloquearam soltarem.</summary>
        public void SetBlocked(Bounds worldBox, bool blocked)
        {
            // Each cell gets +1 or −1. Two blocks and one release leave a count of 1, so the cell
            // stays blocked. A release on an unblocked cell gives −1, and the entry is removed.
            // Release with the same box that was blocked, or the counts drift.
            if (_cells == null) return;
            Vector3Int min = ClampToBounds(WorldToGrid(worldBox.min));
            Vector3Int max = ClampToBounds(WorldToGrid(worldBox.max));
            for (int y = min.y; y <= max.y; y++)
                for (int z = min.z; z <= max.z; z++)
                    for (int x = min.x; x <= max.x; x++)
                    {
                        int index = CellIndex(new Vector3Int(x, y, z));
                        _blocked.TryGetValue(index, out int count);
                        count += blocked ? 1 : -1;
                        if (count > 0) _blocked[index] = count;
                        else _blocked.Remove(index);
                    }
        }

        /// <summary>O que está embaixo de <paramref name="gridPos"/> serve de apoio: a camada mais baixa sempre; nas outras, a célula de baixo tem de ser sólida e, com camadas de chão definidas, ser chão.</summary>
        public bool HasGroundSupport(Vector3Int gridPos)
        {
            // The bottom layer always counts as supported. Above it, a free cell below gives no
            // support. Any solid cell below supports unless ground layers are set, and then only
            // GroundCell does.
            if (gridPos.y == 0) return true;
            Vector3Int below = gridPos + new Vector3Int(0, -1, 0);
            if (!IsWithinBounds(below)) return false;
            byte floor = _cells[CellIndex(below)];
            if (floor == FreeCell) return false;
            return !_separateGround || floor == GroundCell;
        }

        /// <summary>Dá para pôr os pés aqui: andável e com apoio.</summary>
        public bool IsStandable(Vector3Int gridPos) => IsWalkable(gridPos) && HasGroundSupport(gridPos);

        /// <summary>Procura na coluna de <paramref name="gridPos"/> uma célula em que dá para pisar: primeiro nela mesma, depois, a cada distância, embaixo e em seguida em cima, ficando com a primeira encontrada.</summary>
        public bool TryGetStandableInColumn(Vector3Int gridPos, out Vector3Int result, int verticalSearch = 8)
        {
            // d = 0 tests the cell itself. After that, each distance tests below first, then
            // above; for example, d = 1 tests y−1 and then y+1. With the default of 8, at most 17
            // cells are tested, and cells out of bounds simply fail IsWalkable.
            for (int d = 0; d <= verticalSearch; d++)
            {
                if (d == 0)
                {
                    if (IsStandable(gridPos)) { result = gridPos; return true; }
                    continue;
                }
                Vector3Int below = new Vector3Int(gridPos.x, gridPos.y - d, gridPos.z);
                if (IsStandable(below)) { result = below; return true; }
                Vector3Int above = new Vector3Int(gridPos.x, gridPos.y + d, gridPos.z);
                if (IsStandable(above)) { result = above; return true; }
            }
            // On failure, result is the unchanged input.
            result = gridPos;
            return false;
        }

        private void OnDrawGizmos()
        {
            if (UnityEngine.Application.isPlaying && !ShowWalkableDebug) return;
            if (_cells == null) return;
            if (!ShowWalkableDebug) return;
            
            Gizmos.color = new UnityEngine.Color(0f, 1f, 0f, 0.1f);
            // Find the camera's Y level to draw a layer slice
            int layer = 0;
            if (UnityEngine.Camera.current != null)
            {
                // Picks the layer at the scene camera's height and draws walkable cells within two
                // layers of it, five layers at most.
                layer = UnityEngine.Mathf.FloorToInt((UnityEngine.Camera.current.transform.position.y - gridOrigin.y) / cellSize);
            }
            layer = UnityEngine.Mathf.Clamp(layer, 0, gridSize.y - 1);

            for (int x = 0; x < gridSize.x; x++)
            {
                for (int z = 0; z < gridSize.z; z++)
                {
                    for (int y = layer - 2; y <= layer + 2; y++)
                    {
                        if (y >= 0 && y < gridSize.y)
                        {
                            Vector3Int pos = new Vector3Int(x, y, z);
                            if (IsWalkable(pos))
                            {
                                // Boxes are drawn at 0.8 of a cell so neighbours stay apart.
                                Gizmos.DrawWireCube(GridToWorld(pos), Vector3.one * cellSize * 0.8f);
                            }
                        }
                    }
                }
            }
        }

        private void OnDrawGizmosSelected()
        {
            // Draws the grid box when the object is selected.
            Gizmos.color = UnityEngine.Color.yellow;
            Bounds bounds = WorldBounds;
            Gizmos.DrawWireCube(bounds.center, bounds.size);
        }
    }
}
