using UnityEngine;

namespace Assets.Project.Core.Scripts.QA.Replay
{
    /// <summary>One recorded particle, in world space.</summary>
    public struct ReplayParticle
    {
        public Vector3 position, velocity, rotation, size;
        public Color color;
    }

    /// <summary>A light's change in one sample: mask bits 1 position, 2 rotation, 4 intensity, 8 color (quantized).</summary>
    public sealed class ReplayLightPose
    {
        public int id;
        public int mask;
        public int[] p;
        public int[] r;
        public int intensity;
        public int[] color;
    }

    /// <summary>An actor (or light) starting with definition def; parent and bone (-1 none) place an actor on another's skeleton.</summary>
    public sealed class ReplayDeclare
    {
        public int id;
        public int def;
        public int parent;
        public int bone;
    }

    /// <summary>One bone's change in a pose, with the same mask bits as ReplayPose.</summary>
    public struct ReplayBonePose
    {
        public int index;
        public int mask;
        public int[] p;
        public int[] r;
        public float[] s;
    }
}
