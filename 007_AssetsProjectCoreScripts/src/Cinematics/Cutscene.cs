/*
 * Keeps one global cutscene state (id, playing flag, skip permission and a safe point) and reports
 * changes through events that presentation listeners subscribe to. Begin opens a cutscene,
 * SuspendForGameplay hands control back but keeps the id so ResumePresentation can restore it, and
 * End clears it all; Say and Fade only forward requests to their listeners.
 */
using System;
using Assets.Project.Core.Scripts.Saving;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Cinematics
{
    /// <summary>Owns a match-cut while gameplay authority remains with the live
    /// systems. The runner sends presentation commands; it never assigns state.</summary>
    public static class Cutscene
    {
        public static ICutsceneHero Hero;
        public static ICutsceneCamera Camera;
        public static bool IsPlaying { get; private set; }
        public static string CurrentId { get; private set; }
        public static bool SkipRequested { get; private set; }
        public static bool CanSkip { get; private set; }
        /// <summary>
        /// Set by Begin and cleared by End; after End, SafePoint returns false while its out values
        /// still hold the last position and yaw.
        /// </summary>
        static bool _hasSafePoint;
        static Vector3 _safePosition;
        static float _safeYaw;

        public static event Action<bool> Changed;
        public static event Action<string, string> CaptionChanged;
        public static event Action<float, float> FadeRequested;

        public static bool SafePoint(out Vector3 position, out float yaw)
        { position = _safePosition; yaw = _safeYaw; return _hasSafePoint; }
        public static void Begin(string id, Vector3 safePosition, float safeYaw, bool canSkip = true)
        {
            CurrentId = id;
            SkipRequested = false;
            CanSkip = canSkip;
            _hasSafePoint = true;
            _safePosition = safePosition;
            _safeYaw = safeYaw;
            // A second Begin while playing swaps the id, skip rule and safe point but fires no
            // Changed(true), so listeners see one continuous cutscene.
            if (IsPlaying) return;
            IsPlaying = true;
            Changed?.Invoke(true);
        }
        public static void End()
        {
            // A suspended cutscene keeps CurrentId with IsPlaying false, so this guard still lets
            // End close it.
            if (!IsPlaying && CurrentId == null) return;
            IsPlaying = false;
            SkipRequested = false;
            _hasSafePoint = false;
            CurrentId = null;
            Say(null, null);
            Camera?.Release();
            Changed?.Invoke(false);
        }
        /// <summary>Ends the stage while a preserved Sequence can still resume.</summary>
        public static void SuspendForGameplay(Vector3 checkpoint, float yaw)
        {
            // The checkpoint replaces the safe point, and CurrentId stays set because
            // ResumePresentation and RequestSkip both check it.
            _safePosition = checkpoint;
            _safeYaw = yaw;
            IsPlaying = false;
            Say(null, null);
            Camera?.Release();
            Changed?.Invoke(false);
        }
        /// <summary>Restores presentation after SuspendForGameplay.</summary>
        public static void ResumePresentation()
        {
            if (CurrentId == null) return;
            IsPlaying = true;
            Changed?.Invoke(true);
        }
        public static void RequestSkip() { if (CurrentId != null && CanSkip) SkipRequested = true; }
        public static void Say(string speaker = null, string line = null)
        {
            if (CaptionChanged == null) return;
            // A "Hero" speaker shows the session's character name, or "Adventurer" without a
            // session; a null speaker or line becomes an empty string, so Say(null, null) clears
            // the caption.
            string name = speaker == "Hero"
                ? GameSession.Current?.CharacterName ?? "Adventurer"
                : speaker ?? "";
            CaptionChanged?.Invoke(name, line ?? "");
        }
        /// <summary>
        /// Fade(1.5f, -2f) reaches listeners as alpha 1 over 0 seconds.
        /// </summary>
        public static void Fade(float alpha, float seconds) =>
            FadeRequested?.Invoke(Mathf.Clamp01(alpha), Mathf.Max(0f, seconds));

        // Clears the statics when Play Mode starts without a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            IsPlaying = false; SkipRequested = false;
            CanSkip = false; CurrentId = null; _hasSafePoint = false;
            Changed = null; CaptionChanged = null; FadeRequested = null;
            Hero = null; Camera = null;
        }
    }
}
