// Stand-in for the Unity engine: the profiler (Unity.Profiling, UnityEngine.Profiling).
// Plain: no counter is available here, so a recorder starts invalid and reads nothing.
using System;

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        readonly string m_name;
        ProfilerCategory(string name) { m_name = name; }
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
    }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16 }

    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.None) => default;
        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;
        public void Dispose() { }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler { }
}
