using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Events;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts.Cutscenes
{
    /// <summary>
    /// Base of the scripted scenes: Run holds the presentation (Core's Cutscene) under CutsceneId,
    /// plays Play, and on its end or a skip puts the hero at the end pose, applies the outcome,
    /// hands the presentation back and settles. Disabling mid-scene aborts without an outcome.
    /// </summary>
    public abstract class CutsceneSequence : MonoBehaviour
    {
        Coroutine _routine;

        public bool IsRunning { get; private set; }
        /// <summary>True when the running or last scene was cut short by a skip.</summary>
        public bool Skipped { get; private set; }

        protected abstract string CutsceneId { get; }
        protected abstract Vector3 EndPosition { get; }
        protected abstract float EndYaw { get; }
        /// <summary>Where a save taken mid-scene puts the hero.</summary>
        protected virtual Vector3 SafePosition => EndPosition;
        protected virtual bool StartsBlack => false;

        protected abstract IEnumerator Play();
        protected abstract void ApplyOutcome();
        protected virtual void Settle() { }

        protected static ICutsceneHero Hero => Cutscene.Hero;

        /// <summary>
        /// Refused while this or another scene runs, with no hero, or while disabled.
        /// </summary>
        public bool Run()
        {
            if (IsRunning || !isActiveAndEnabled || Hero == null || Cutscene.CurrentId != null) return false;
            IsRunning = true;
            Skipped = false;
            Cutscene.Begin(CutsceneId, SafePosition, EndYaw, true);
            if (StartsBlack) Cutscene.Fade(1f, 0f);
            _routine = StartCoroutine(Sequence());
            return true;
        }

        // Play's nested steps are walked here, so a skip cuts in at any depth.
        IEnumerator Sequence()
        {
            var steps = new Stack<IEnumerator>();
            steps.Push(Play());
            while (steps.Count > 0)
            {
                if (Cutscene.SkipRequested) { Skipped = true; break; }
                var top = steps.Peek();
                if (!top.MoveNext()) { steps.Pop(); continue; }
                if (top.Current is IEnumerator nested) steps.Push(nested);
                else yield return top.Current;
            }
            _routine = null;
            if (Skipped) Cutscene.Fade(1f, 0f);
            var hero = Hero;
            if (hero != null)
            {
                hero.Stop();
                hero.Teleport(EndPosition, EndYaw);
            }
            ApplyOutcome();
            IsRunning = false;
            if (Cutscene.CurrentId == CutsceneId) Cutscene.End();
            Settle();
        }

        protected virtual void OnDisable()
        {
            if (!IsRunning) return;
            if (_routine != null) StopCoroutine(_routine);
            _routine = null;
            IsRunning = false;
            if (Cutscene.CurrentId == CutsceneId) Cutscene.End();
        }

        protected static void Shot(Vector3 position, Vector3 look, float fov = 45f)
        {
            var toward = look - position;
            Cutscene.Camera?.Shot(position, toward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toward) : Quaternion.identity, fov);
        }

        /// <summary>Glides from one shot to the other, eased at both ends.</summary>
        protected static IEnumerator Pan(Vector3 fromPosition, Vector3 fromLook, Vector3 toPosition, Vector3 toLook, float seconds, float fov = 45f)
        {
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / seconds);
                Shot(Vector3.Lerp(fromPosition, toPosition, k), Vector3.Lerp(fromLook, toLook, k), fov);
                yield return null;
            }
            Shot(toPosition, toLook, fov);
        }

        /// <summary>Keeps the camera at offset from target, looking lookHeight above it.</summary>
        protected static IEnumerator Follow(Transform target, Vector3 offset, float seconds, float fov, float lookHeight)
        {
            for (float t = 0f; t < seconds && target != null; t += Time.deltaTime)
            {
                Shot(target.position + offset, target.position + Vector3.up * lookHeight, fov);
                yield return null;
            }
        }

        protected static IEnumerator Fade(float alpha, float seconds)
        {
            Cutscene.Fade(alpha, seconds);
            yield return Wait(seconds);
        }

        /// <summary>Shows the caption for its reading time plus hold; the next line replaces it.</summary>
        protected static IEnumerator Say(string speaker, string line, float hold = 0.6f)
        {
            Cutscene.Say(speaker, line);
            yield return Wait(1.2f + 0.045f * (line?.Length ?? 0) + Mathf.Max(0f, hold));
        }

        // Frame by frame, so a skip is seen while a fade or a line waits.
        static IEnumerator Wait(float seconds)
        {
            for (float end = Time.time + seconds; Time.time < end;) yield return null;
        }

        protected static IEnumerator Until(Func<bool> done, float timeout)
        {
            for (float t = 0f; t < timeout && !done(); t += Time.deltaTime) yield return null;
        }

        /// <summary>
        /// Hands play back for a stretch: the presentation is suspended with checkpoint as the
        /// safe point, the objective is shown, tick runs every frame until done, then the scene
        /// resumes.
        /// </summary>
        protected static IEnumerator PlayerSection(Func<bool> done, string objective, Vector3 checkpoint, float yaw, Action tick = null)
        {
            Cutscene.SuspendForGameplay(checkpoint, yaw);
            if (!string.IsNullOrEmpty(objective)) EventBus.Publish(new NoticeEvent(objective, checkpoint));
            while (!done())
            {
                tick?.Invoke();
                yield return null;
            }
            Cutscene.ResumePresentation();
        }

        /// <summary>Walks (or runs) the hero to position; gives up after timeout.</summary>
        protected static IEnumerator HeroTo(Vector3 position, bool running = false, float timeout = 5f)
        {
            for (float t = 0f; t < timeout && Hero != null && !Hero.MoveTowards(position, running); t += Time.deltaTime)
                yield return null;
            Hero?.Stop();
        }
    }
}
