/*
 * Holds an NPC's id, display name and title, settable through Configure, and reports whether
 * QuestDialogue has topics for that id.
 */
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    [DisallowMultipleComponent]
    public sealed class QuestGiver : MonoBehaviour
    {
        [SerializeField] private string npcId;
        [SerializeField] private string displayName;
        [SerializeField] private string title;
        public string NpcId => npcId;
        public string DisplayName => displayName;
        public string Title => title;

        /// <summary>
        /// Define o id, o nome e o papel do personagem.
        /// </summary>
        public void Configure(string id, string name, string role) { npcId = id; displayName = name; title = role; }
        /// <summary>
        /// Queried on each access, so the result follows QuestDialogue's current state.
        /// </summary>
        public bool HasTopics => QuestDialogue.HasTopics(npcId);
    }
}
