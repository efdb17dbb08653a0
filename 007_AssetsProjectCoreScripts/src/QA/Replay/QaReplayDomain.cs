/*
 * Plain data types for one recorded replay frame. A sample holds lists of declared, removed and
 * posed objects. A pose carries a mask that tells which of its parts are present. The sections
 * hold JSON-backed camera, UI, environment, volume and audio data.
 */
namespace Assets.Project.Core.Scripts.QA.Replay
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    public sealed class ReplaySample
    {
        public double time;
        public float gameTime;
        public float delta;
        public bool keyframe;
        public string scene;
        public int preparing;
        public int[] camera;
        public ReplaySections sections;
        /// <summary>
        /// Lists are created with the sample and are readonly, so they are never null and are
        /// filled in place.
        /// </summary>
        public readonly List<ReplayDeclare> declares = new List<ReplayDeclare>();
        public readonly List<ReplayDeclare> lightDeclares = new List<ReplayDeclare>();
        public readonly List<int> removed = new List<int>();
        public readonly List<int> lightsRemoved = new List<int>();
        public readonly List<ReplayPose> poses = new List<ReplayPose>();
        public readonly List<ReplayLightPose> lights = new List<ReplayLightPose>();
        public readonly List<KeyValuePair<int, ReplayParticleSystem>> particles = new List<KeyValuePair<int, ReplayParticleSystem>>();
        public readonly List<KeyValuePair<int, float[]>> lines = new List<KeyValuePair<int, float[]>>();

        /// <summary>
        /// A rough size in bytes: 256 plus a fixed cost per item. For example, 10 poses and 2
        /// particle systems give 256 + 640 + 4096 = 4992.
        /// </summary>
        public long Estimate =>
            256 +
            poses.Count * 64L +
            declares.Count * 16L +
            particles.Count * 2048L +
            lines.Count * 256L +
            lights.Count * 24L;
    }

    public sealed class ReplayPose
    {
        /// <summary>
        /// Bit flags for mask that can be combined. For example, Position | Rotation = 3 marks a
        /// pose that has p and r but no scale or bones.
        /// </summary>
        public const int Position = 1;
        public const int Rotation = 2;
        public const int Scale = 4;
        public const int Bones = 8;

        public int id;
        public int mask;
        public int[] p;
        public int[] r;
        public float[] s;
        public List<ReplayBonePose> bones;
        public int boneCount;
    }

    [Serializable]
    public sealed class ReplaySections
    {
        public ReplayCamera cameraSettings;
        public JObject[] ui;
        public bool uiFull;
        public int[] uiRemoved;
        public JObject environment;
        public JObject[] globals;
        public JObject[] volumes;
        public string[] volumesRemoved;
        public JObject[] audio;
        public int[] audioRemoved;
        /// <summary>
        /// Nullable, so an unset value can be told apart from zero volume or false.
        /// </summary>
        public float? listenerVolume;
        public bool? listenerPaused;
    }
}
