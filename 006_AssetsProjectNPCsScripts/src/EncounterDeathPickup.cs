/*
 * Keeps a pickup's world position persistent across loads. When the configured encounter raises
 * FinalDefeat, the pickup moves to the defeat point and writes it as JSON under positionKey in
 * player storage. On enable and on every GameLoadedEvent, Restore reads the point back. It falls
 * back to the position recorded in Configure when nothing valid is stored.
 */
using System;
using UnityEngine;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Enemies.Scripts.Setup;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// A pickup dropped at a scripted character's death is stateful world data, not an ordinary
    /// instance of the prefab. Its actual point is therefore saved and restored whenever a game loads.
    /// </summary>
    public sealed class EncounterDeathPickup : MonoBehaviour
    {
        /// <summary>
        /// The stored JSON has a single point field.
        /// </summary>
        [Serializable]
        private sealed class SavedPosition { public Vector3 point; }

        [SerializeField] private ScriptedEncounter encounter;
        [SerializeField] private string positionKey;
        /// <summary>
        /// Captured in Configure from the pickup's position at that moment.
        /// </summary>
        [SerializeField] private Vector3 fallback;
        /// <summary>
        /// Handle for the load subscription, disposed in OnDisable.
        /// </summary>
        private IDisposable loaded;

        public void Configure(ScriptedEncounter source, string key)
        {
            encounter = source;
            positionKey = key;
            fallback = transform.position;
        }

        private void OnEnable()
        {
            if (encounter != null) encounter.FinalDefeat += PlaceAtDefeat;
            // Restoring right away also covers enabling after a game has already loaded.
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Restore());
            Restore();
        }

        private void OnDisable()
        {
            if (encounter != null) encounter.FinalDefeat -= PlaceAtDefeat;
            loaded?.Dispose();
            loaded = null;
        }

        /// <summary>Moves to the final defeat point, snapped to the ground, and saves it.</summary>
        public void PlaceAtDefeat(Vector3 at)
        {
            // NaN or infinite points are ignored, and nothing is moved or saved.
            if (!Finite(at)) return;
            // Looks for ground from 2 m above the point down to 6 m below it. On a miss the raw
            // point is used.
            if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var ground, 8f,
                LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore))
                at = ground.point;
            transform.position = at;
            Storage.Player.SetText(positionKey, JsonUtility.ToJson(new SavedPosition { point = at }));
        }

        public void Restore()
        {
            // Without a key the position is left as it is.
            if (string.IsNullOrEmpty(positionKey)) return;
            var json = Storage.Player.GetText(positionKey);
            // Nothing saved yet, such as before the defeat, means the fallback point is used.
            if (string.IsNullOrEmpty(json)) { transform.position = fallback; return; }
            try
            {
                var saved = JsonUtility.FromJson<SavedPosition>(json);
                transform.position = saved != null && Finite(saved.point) ? saved.point : fallback;
            }
            catch (ArgumentException) { transform.position = fallback; }
        }

        private static bool Finite(Vector3 p) =>
            !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) &&
            !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
    }
}
