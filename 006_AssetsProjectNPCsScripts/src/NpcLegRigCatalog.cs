using System;

using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// Catálogo das malhas de perna: para cada malha de origem, a coxa e a canela já separadas. A malha
    /// de origem é a chave da busca.
    /// </summary>
    public sealed class NpcLegRigCatalog : ScriptableObject
    {
        [Serializable]
        public struct Part
        {
            public Mesh Source, Thigh, Shin;
        }

        public Part[] Parts = Array.Empty<Part>();

        public Part Find(Mesh source)
        {
            foreach (var part in Parts)
                if (part.Source == source) return part;
            // The first matching source wins. With no match every mesh in the result is null.
            return default;
        }
    }
}
