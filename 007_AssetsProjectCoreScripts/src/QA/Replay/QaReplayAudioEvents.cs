/*
 * Forwards each reported AudioSource playback to the active replay recorder, if any; calls compile
 * away outside QA-audit or editor builds.
 */
using System.Diagnostics;
using UnityEngine;

namespace Assets.Project.Core.Scripts.QA.Replay
{
    public static class QaReplayAudioEvents
    {
        internal static QaReplayRecorder? Recorder;

        [Conditional("BREAD_AND_BLADES_QA_AUDIT"), Conditional("UNITY_EDITOR")]
        public static void Played(AudioSource source)
        {
            Recorder?.RecordAudio(source);
        }
    }
}
