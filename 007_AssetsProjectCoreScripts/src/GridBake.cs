using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Assets.Project.Core.Scripts
{
    /// <summary>
    /// A <see cref="GridSystem"/>'s cells measured ahead of time, as text: a header line
    /// "gridbake 1", the <see cref="Signature"/> of the grid and colliders it was measured with,
    /// then the cells in base64. A bake only stands in for the physics scan while the signature
    /// still matches.
    /// </summary>
    public sealed class GridBake
    {
        public const string Header = "gridbake 1";

        /// <summary>The grid's placement and masks, and a hash of the colliders inside it.</summary>
        public readonly record struct Signature(Vector3Int GridSize, float CellSize, Vector3Int OriginMm,
            int ObstacleMask, int GroundMask, int Colliders);

        public Signature Of { get; }
        public byte[] Cells { get; }

        private GridBake(Signature of, byte[] cells) { Of = of; Cells = cells; }

        public static Signature Describe(GridSystem grid)
        {
            Vector3 origin = grid.transform.position;
            Bounds bounds = grid.WorldBounds;
            int mask = grid.obstacleLayer.value | grid.groundLayer.value;
            // Summed per collider, so the order the physics query returns them in does not matter.
            int colliders = 0;
            foreach (Collider collider in Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
            {
                Bounds b = collider.bounds;
                int hash = collider.gameObject.layer;
                foreach (float v in new[] { b.min.x, b.min.y, b.min.z, b.max.x, b.max.y, b.max.z })
                    hash = unchecked(hash * 31 + Mathf.RoundToInt(v * 100f));
                colliders = unchecked(colliders + hash);
            }
            return new Signature(grid.gridSize, grid.cellSize,
                new Vector3Int(Mathf.RoundToInt(origin.x * 1000f), Mathf.RoundToInt(origin.y * 1000f), Mathf.RoundToInt(origin.z * 1000f)),
                grid.obstacleLayer.value, grid.groundLayer.value, colliders);
        }

        public static bool TryRead(byte[] data, out GridBake bake)
        {
            bake = null;
            if (data == null) return false;
            string[] lines = Encoding.UTF8.GetString(data).Trim('\uFEFF', ' ', '\r', '\n').Split('\n');
            if (lines.Length != 3 || lines[0].Trim() != Header) return false;
            string[] f = lines[1].Trim().Split(' ');
            if (f.Length != 10) return false;
            try
            {
                int I(int i) => int.Parse(f[i], CultureInfo.InvariantCulture);
                var of = new Signature(new Vector3Int(I(0), I(1), I(2)), float.Parse(f[3], CultureInfo.InvariantCulture),
                    new Vector3Int(I(4), I(5), I(6)), I(7), I(8), I(9));
                byte[] cells = Convert.FromBase64String(lines[2].Trim());
                if (cells.Length != of.GridSize.x * of.GridSize.y * of.GridSize.z) return false;
                bake = new GridBake(of, cells);
                return true;
            }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }
    }
}
