using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// O solo pintado por uma grade de células, num componente só em vez de um nó por
    /// célula. As células entram na hora de montar o terreno.
    /// </summary>
    [DisallowMultipleComponent]
    public class FootstepSurfaceGrid : MonoBehaviour, IFootstepSurface
    {
        /// <summary>Canto mínimo da célula (0, 0) no XZ local.</summary>
        [Tooltip("Canto mínimo da célula (0, 0) no XZ local.")]
        [SerializeField] private Vector2 origin;

        [SerializeField] private int width;
        [SerializeField] private int depth;

        /// <summary>Ids dos pisos que as células usam.</summary>
        [Tooltip("Ids dos pisos que as células usam.")]
        [SerializeField] private string[] palette = new string[0];

        /// <summary>Índice no palette de cada célula, fileira a fileira (x varia mais rápido).</summary>
        [Tooltip("Índice no palette de cada célula, fileira a fileira (x varia mais rápido).")]
        [SerializeField] private byte[] cells = new byte[0];

        [SerializeField] private float cellSize = 0.5f;

        public int Width => width;
        public int Depth => depth;

        public void Set(Vector2 cornerOrigin, float size, int cellsX, int cellsZ, string[] surfaces, byte[] indices)
        {
            // Every check runs before any field is written, so a rejected call leaves the previous
            // grid intact.
            if (size <= 0f) throw new System.ArgumentException("célula sem tamanho");
            // Indices are bytes, so a palette can never be addressed past entry 255.
            if (surfaces == null || surfaces.Length == 0 || surfaces.Length > 256)
                throw new System.ArgumentException("palette precisa de 1 a 256 pisos");
            // For example, a 4 × 3 grid needs exactly 12 indices.
            if (indices == null || indices.Length != cellsX * cellsZ)
                throw new System.ArgumentException("uma célula por posição da grade");

            foreach (byte index in indices)
                if (index >= surfaces.Length)
                    throw new System.ArgumentException($"célula aponta para o piso {index}, fora do palette");

            origin = cornerOrigin;
            cellSize = size;
            width = cellsX;
            depth = cellsZ;
            // Cópia: quem pintou pode reaproveitar o vetor como buffer
            palette = (string[])surfaces.Clone();
            cells = (byte[])indices.Clone();
        }

        public string SurfaceAt(Vector3 point)
        {
            // A grid that was never set, or was edited out of shape in the inspector, reports no
            // surface; Footsteps turns that into dirt.
            if (width <= 0 || depth <= 0 || cells == null || cells.Length != width * depth || palette == null)
                return null;

            Vector3 local = transform.InverseTransformPoint(point);
            // Points outside the grid clamp to the edge cell. With origin.x 0 and cellSize 0.5,
            // local x 1.3 gives column 2 and x -3 gives column 0. Coordinates are local, so object
            // scale also scales the cells.
            int x = Mathf.Clamp(Mathf.FloorToInt((local.x - origin.x) / cellSize), 0, width - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt((local.z - origin.y) / cellSize), 0, depth - 1);

            // Row-major order: the cell at (x, z) lives at z × width + x.
            int index = cells[z * width + x];
            return index < palette.Length ? palette[index] : null;
        }
    }
}
