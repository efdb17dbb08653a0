/*
 * Defines how audio code asks a surface which footstep material lies at a world point, along with
 * the string ids that answer is expressed in.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// 能踩出脚步声的表面。
    /// </summary>
    public interface IFootstepSurface
    {
        /// <summary>
        /// point 处的表面 id（见 SurfaceIds）。
        /// </summary>
        string SurfaceAt(Vector3 point);
    }

    /// <summary>
    /// 脚步表面 id。
    /// </summary>
    public static class SurfaceIds
    {
        /// <summary>
        /// Ids share the "core:" prefix with SoundIds, but these keys, such as "core:stone", are
        /// not any sound id's string.
        /// </summary>
        public const string Grass = "core:grass";
        public const string DryGrass = "core:dry_grass";
        public const string Dirt = "core:dirt";
        public const string Gravel = "core:gravel";
        public const string Sand = "core:sand";
        public const string Stone = "core:stone";
        public const string Wood = "core:wood";
        public const string RottenStone = "core:rotten_stone";

        /// <summary>
        /// Default is the same string as Dirt, so a Default result cannot be told apart from a real
        /// dirt hit.
        /// </summary>
        public const string Default = Dirt;
    }
}
