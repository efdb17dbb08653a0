/*
 * Describes one dialogue or inspection for UI code that installs the static Open and Close hooks.
 * A conversation holds a speaker, lines, choices and callbacks, all fixed at construction.
 * Inspection builds a world-pausing Inspect view whose opening is recorded in ReadingArchive.
 * WithExtraTopics returns a copy with topics from the ExtraTopics hook merged into the choices.
 * Reset clears all three static hooks at play start.
 */
using Assets.Project.Core.Scripts.GameState;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    public sealed class Conversation
    {
        public static Func<Conversation, bool> Open;
        public static Action<Conversation> Close;

        public readonly string SpeakerName;
        public readonly string SpeakerTitle;
        public readonly Transform Speaker;
        public readonly float Radius;
        public readonly string[] Lines;
        public readonly Choice[] Choices;
        public readonly Action OnOpen;
        public readonly Action OnClose;
        public readonly bool PauseWorld;
        public readonly ConversationKind Kind;
        public readonly Action<int> OnLine;
        public readonly bool CanCancel;
        public readonly bool CanComplete;
        public static Func<Conversation, Choice[]> ExtraTopics;
        public bool IsOpen { get; set; }

        public Conversation(string name, Transform speaker, float radius, string[] lines, Choice[] choices,
                            Action onOpen = null, Action onClose = null, bool pauseWorld = false,
                            string speakerTitle = null, ConversationKind kind = ConversationKind.Talk,
                            Action<int> onLine = null, bool canCancel = true, string readingId = null,
                            bool archiveReading = true, bool canComplete = true)
        {
            SpeakerName = name;
            Speaker = speaker;
            Radius = radius;
            // Null lines or choices become empty arrays, so callers can iterate them without null
            // checks.
            Lines = lines ?? Array.Empty<string>();
            Choices = choices ?? Array.Empty<Choice>();
            // For Inspect views with archiveReading set, opening first records the reading in
            // ReadingArchive and then runs the caller's onOpen.
            OnOpen = kind == ConversationKind.Inspect && archiveReading
                ? () => { ReadingArchive.Remember(readingId, SpeakerName, Lines, false); onOpen?.Invoke(); }
                : onOpen;
            OnClose = onClose;
            PauseWorld = pauseWorld;
            SpeakerTitle = speakerTitle;
            Kind = kind;
            OnLine = onLine;
            CanCancel = canCancel;
            CanComplete = canComplete;
        }

        public static Conversation Inspection(string title, Transform target, float radius, string[] lines,
                                              Choice[] choices = null, string readingId = null, bool archiveReading = true)
        {
            return new Conversation(title, target, radius, lines, choices, null, null, true,
                null, ConversationKind.Inspect, null, true, readingId, archiveReading);
        }

        public Conversation WithExtraTopics()
        {
            // Only Talk conversations get extra topics. When nothing changes, the same instance
            // comes back, so callers must use the returned value.
            if (ExtraTopics == null || Kind != ConversationKind.Talk)
            {
                return this;
            }
            Choice[] extras = ExtraTopics(this);
            if (extras == null || extras.Length == 0)
            {
                return this;
            }

            // Choices with a Confirm action come first, then the extras, then the Confirm-less
            // ones, with Goodbye. appended if there were none; e.g. [Ask(action), Bye] with extra
            // [Rumor] gives [Ask, Rumor, Bye].
            List<Choice> choices = new List<Choice>();
            foreach (Choice c in Choices)
            {
                if (c.Confirm != null)
                {
                    choices.Add(c);
                }
            }
            choices.AddRange(extras);
            bool goodbyeAdded = false;
            foreach (Choice c in Choices)
            {
                if (c.Confirm == null)
                {
                    choices.Add(c);
                    goodbyeAdded = true;
                }
            }
            if (!goodbyeAdded)
            {
                choices.Add(new Choice("Goodbye."));
            }
            // The copy reuses this OnOpen as given and does not share IsOpen, which starts false.
            return new Conversation(SpeakerName, Speaker, Radius, Lines, choices.ToArray(), OnOpen, OnClose, PauseWorld,
                SpeakerTitle, Kind, OnLine, CanCancel, archiveReading: false, canComplete: CanComplete);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Open = null;
            Close = null;
            ExtraTopics = null;
        }

        public sealed class Choice
        {
            public readonly string Text;
            /// <summary>
            /// Confirm may be null; WithExtraTopics keeps such choices after all the others.
            /// </summary>
            public readonly Action Confirm;

            public Choice(string text, Action confirm = null)
            {
                Text = text;
                Confirm = confirm;
            }
        }
    }
}
