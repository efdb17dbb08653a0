using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// One sound as designed: what it is, how loud, how varied, where it comes from in space.
    ///
    /// These are the game's own values, not Unity's. Every gameplay system plays a sound
    /// by id; none of them know what a clip or an attenuation curve is.
    /// </summary>
    public sealed class SoundDefinition
    {
        /// <summary>Stable id gameplay code passes to the player, e.g. "footstep".</summary>
        public string Id;
        /// <summary>Clip loaded from Resources/Sfx. No extension.</summary>
        public string Clip;
        public bool Loop;
        public bool Recorded;
        public bool Music;

        /// <summary>
        /// How many files carry this sound, named <c>Clip_1..Clip_n</c>. No variant plays twice running:
        /// a footstep or a wing beat that plays the same file six times is what makes sound design
        /// read as cheap, and it is the single cheapest fix for it.
        /// </summary>
        public int Variants = 1;

        /// <summary>
        /// Takes a zero-based index, while files are numbered from one: Clip "step" with Variants 3
        /// gives step_1, step_2 and step_3.
        /// </summary>
        public string ClipName(int variant)
        {
            if (Variants > 1)
                return $"{Clip}_{variant + 1}";
            // With one variant or fewer, every index maps to the bare name; Variants of zero makes
            // SoundClips load nothing at all.
            return Clip;
        }

        /// <summary>Base gain. Balance in one place, against these rather than per call site.</summary>
        public float Volume = 1f;
        /// <summary>Fraction of pitch varied per play.</summary>
        public float PitchJitter = 0.06f;

        public float Spatial = 1f;
        public float MaxDistance = 24f;

        /// <summary>Minimum seconds between two plays, so a burst of calls reads as one voice.</summary>
        public float Cooldown = 0.04f;
    }

    /// <summary>Day and night ambience for one biome, plus the sparse calls laid over it.</summary>
    public sealed class AmbienceDefinition
    {
        public string Id;
        /// <summary>The two bed loops.</summary>
        public string DayLoop;
        public string NightLoop;
        public string DayCall;
        public string NightCall;
        public float LoopVolume = 1f;
        /// <summary>Seconds between calls, drawn between the two values.</summary>
        public float CallMin = 6f;
        public float CallMax = 14f;
        public float CallDistanceMin = 7f;
        public float CallDistanceMax = 18f;
    }

    /// <summary>A walkable surface: the ground under a foot, or whatever was landed on.</summary>
    public sealed class SurfaceDefinition
    {
        public string Id;
        /// <summary>Foot one-shot ids for this surface.</summary>
        public string Step;
        public string Land;
    }
}
