/*
 * Lays out the isolation wing on a grid: each RectInt's x and y map to world x and z. Cells, their
 * doors and resident positions come from an index with a step of 4 along y. NeedsClearance turns
 * the Court approach and every Interior rectangle into 3D bounds and tests them against an
 * occupant.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.GameState
{
    public static class IsolationWingPlan
    {
        /// <summary>
        /// Each cell is 5 by 3 at x 30 and moves down 4 per index. i=0 spans y 7 to 10, i=1 spans 3
        /// to 6, and i=2 spans -1 to 2.
        /// </summary>
        public static RectInt Cell(int i) => new RectInt(30, 7 - i*4, 5, 3);   // entrance on its west side
        /// <summary>
        /// The door is the one-unit column at x 29, just west of its cell and covering the same y
        /// range.
        /// </summary>
        public static RectInt CellDoor(int i) => new RectInt(29, 7 - i*4, 1, 3);
        /// <summary>
        /// Places the resident at the cell centre: 30 + 5/2 = 32.5 and 7 + 3/2 = 8.5 for index 0.
        /// </summary>
        public static Vector3 CellResident(int i) => new Vector3(32.5f, 0f, 8.5f - i*4);

        /// <summary>True when the occupant overlaps the approach to the Court door or any interior room.</summary>
        public static bool NeedsClearance(Bounds occupant)
        {
            // The approach box spans x 18 to 28 and z 16 to 16.8, which is the south edge of
            // Court, with heights from -2 to 6.
            if (new Bounds(new Vector3(23f, 2f, 16.4f), new Vector3(10f, 8f, 0.8f)).Intersects(occupant)) return true;
            // Each rectangle's centre and size in x and y become world x and z, and every box gets
            // the same height range from -2 to 6.
            foreach (var r in Interior) if (new Bounds(new Vector3(r.center.x, 2f, r.center.y), new Vector3(r.width, 8f, r.height)).Intersects(occupant)) return true;
            return false;
        }
        public static readonly RectInt Link             = new RectInt(14, 32, 4, 4);
        public static readonly RectInt Court            = new RectInt(18, 16, 10, 20);
        public static readonly RectInt Spine            = new RectInt(21, -2, 4, 18);
        public static readonly RectInt Infirmary        = new RectInt(11, 7, 9, 8);
        public static readonly RectInt InfirmaryDoor    = new RectInt(20, 10, 1, 3);
        public static readonly RectInt Care             = new RectInt(14, -1, 6, 6);
        public static readonly RectInt CareDoor         = new RectInt(20, 1, 1, 3);
        public static readonly RectInt GalleryTurn      = new RectInt(25, 10, 4, 3);
        public static readonly RectInt Gallery          = new RectInt(26, -2, 3, 12);
        public static readonly RectInt RupturedWard     = new RectInt(18, -5, 11, 3);
        /// <summary>
        /// Court and Link are left out, so NeedsClearance covers Court only through its door
        /// approach.
        /// </summary>
        public static readonly RectInt[] Interior = { Spine,
            Infirmary, InfirmaryDoor, Care, CareDoor,
            GalleryTurn, Gallery, RupturedWard,
            Cell(0), CellDoor(0), Cell(1), CellDoor(1), Cell(2), CellDoor(2) };
        /// <summary>
        /// Three spawn points for waves: two on the ruptured ward's line at z -3.5, and one at z 1
        /// inside the spine.
        /// </summary>
        public static readonly Vector3[] WaveEntries = { new Vector3(23f, 0f, -3.5f), new Vector3(27f, 0f, -3.5f), new Vector3(23f, 0f, 1f) };
    }
}
