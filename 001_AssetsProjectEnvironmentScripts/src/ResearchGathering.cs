using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.WorldTime;
using Assets.Project.Items.Scripts;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Research harvestable: a patch of herbs or ore that gives its item once per world day.
    /// The day of the last harvest persists in player storage under "core:gather/<nodeId>".
    /// </summary>
    public sealed class ResearchGathering : MonoBehaviour, IInteractable, IDeferredInteraction
    {
        [SerializeField] private string nodeId;
        [SerializeField] private string itemId;
        [SerializeField] private string soundId = "core:gather_herbs";

        // The caller's verb ("Gather herbs" / "Mine crystals"), shown as the interaction prompt.
        [SerializeField] private string prompt;

        // The crop/ore visual; it is hidden while the node is unavailable.
        [SerializeField, InteractionVisual] private GameObject harvestVisual;

        // The particle burst played on a harvest.
        [SerializeField] private ResearchFxHub.Kind burst;

        // A press can play the shared pickup gesture; the harvest happens when the gesture commits.
        // Set while a gesture is in flight, cleared when it finishes or its handler cannot start it.
        private bool gesturePending;
        // Where the hand approaches from (the player's position), captured at press time because
        // the shared gesture is asynchronous and resolves the pose later in its own Update.
        private Vector3 approachFrom;
        public Transform Transform => transform;
        public bool IsInteractionPending => gesturePending;

        public float InteractionRadius => 1.8f;
        public string ItemId => itemId;
        public string StorageKey => "core:gather/" + nodeId;
        private bool shown = true;

        /// <summary>
        /// A node never harvested reads the default of -1, so it is available even on day 0.
        /// Example: harvested on day 5, it stores 5 and opens again once the clock reads day 6.
        /// Without a clock the day counts as 0, so a node harvested then stays closed until a clock
        /// exists.
        /// </summary>
        public bool Available => Storage.Player.Get(StorageKey, -1) < (WorldClock.Current != null ? WorldClock.Current.Day : 0);

        public void Configure(string id, string item, string action, GameObject visual, string sound, ResearchFxHub.Kind effect)
        {
            nodeId = id;
            itemId = item;
            prompt = action;
            harvestVisual = visual;
            soundId = sound;
            burst = effect;
        }

        public bool CanInteract() => isActiveAndEnabled && Available && !gesturePending;

        public string GetPromptText() => prompt;

        public bool Interact()
        {
            if (!CanInteract() || GameUi.IsWindowOpen) return false;

            // Without a gesture handler the press harvests on the spot.
            if (PickupGesture.Handler == null) { TryHarvest(); return false; }

            gesturePending = true;
            GameObject hero = GameObject.FindGameObjectWithTag("Player");
            // With no tagged player, the approach is one unit behind the node.
            approachFrom = hero != null ? hero.transform.position : transform.position - transform.forward;
            var request = new PickupGesture.Request
            {
                Target = transform,
                Radius = InteractionRadius,
                Contact = ContactPoint,
                Valid = () => this != null && isActiveAndEnabled && Available,
                Commit = CommitGesture,
                Finished = () => { if (this != null) gesturePending = false; },
            };
            // A handler that refuses the request never calls back, so the node must not stay pending.
            if (!PickupGesture.Handler(request)) gesturePending = false;
            return false;
        }

        // Reports the interaction whether or not the harvest succeeded.
        private bool CommitGesture()
        {
            // The harvest happens only while this node still counts the gesture as in flight, so a
            // late or repeated commit gives nothing.
            bool harvested = gesturePending && Harvest();
            EventBus.Publish(new InteractedEvent(gameObject, prompt, harvested));
            return harvested;
        }

        /// <summary>
        /// The point the pickup gesture reaches for: the edge of the crop's visible bounds nearest the
        /// approach, else the node's own position.
        /// </summary>
        public Vector3 ContactPoint()
        {
            if (VisibleBounds(harvestVisual != null && harvestVisual != gameObject ? harvestVisual : null, out Bounds bounds)) return EdgeContact(bounds, approachFrom);
            return transform.position;
        }

        /// <summary>
        /// The point on the bounds' horizontal edge nearest to <paramref name="from"/>, slightly inset and
        /// just above the bottom; the centre when the bounds are too thin or the approach is straight above.
        /// </summary>
        public static Vector3 EdgeContact(Bounds bounds, Vector3 from)
        {
            // Example: extents (0.5, 0.3, 0.3) give a target of 0.22, so the hand reaches 0.22 m
            // from the centre toward the approach, 0.15 m above the bottom.
            float target = Mathf.Min(bounds.extents.x, bounds.extents.z) - 0.08f;
            Vector3 outward = from - bounds.center;
            outward.y = 0f;
            if (target <= 0f || outward.sqrMagnitude < 0.0001f) return bounds.center;

            Vector3 contact = bounds.center + outward.normalized * target;
            contact.y = bounds.min.y + Mathf.Min(bounds.extents.y, 0.15f);
            return contact;
        }

        /// <summary>
        /// The combined world bounds of the mesh and skinned mesh renderers under the model; false when
        /// there are none or the model is missing.
        /// </summary>
        public static bool VisibleBounds(GameObject model, out Bounds bounds)
        {
            bounds = default;
            if (model == null) return false;

            bool found = false;
            var renderers = model.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                // Other renderer types, such as particle or line renderers, are left out of the
                // reach target.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;

                if (!found)
                {
                    // The first renderer seeds the bounds; encapsulating into the default bounds
                    // would drag the world origin in.
                    bounds = renderer.bounds;
                    found = true;
                    continue;
                }

                bounds.Encapsulate(renderer.bounds);
            }

            return found;
        }

        /// <summary>
        /// Gathers the item into the bag and arms the daily window; false (nothing changed) when
        /// unavailable or when the bag has no room. The room check runs before the storage write so a
        /// full bag never burns the day's supply.
        /// </summary>
        public bool TryHarvest()
        {
            // Unlike Harvest, this also refuses while a gesture is pending, so a direct call
            // cannot harvest under an in-flight gesture.
            if (!CanInteract()) return false;
            return Harvest();
        }

        private bool Harvest()
        {
            if (!isActiveAndEnabled || !Available) return false;

            ItemData item = ItemCatalog.Find(itemId);
            InventoryManager inventory = InventoryManager.Instance;
            if (item == null || inventory == null || !inventory.StoreForPlayer(new Item(item, 1)))
            {
                EventBus.Publish(new NoticeEvent("Make room in your bag first.", transform.position, false));
                return false;
            }

            // The day is written only after the item is in the bag.
            Storage.Player.Set(StorageKey, WorldClock.Current != null ? WorldClock.Current.Day : 0);
            EventBus.Publish(new NoticeEvent("Received: " + item.itemName, transform.position + Vector3.up * 0.5f, false));
            Vector3 soundPoint = harvestVisual != null && harvestVisual != gameObject ? harvestVisual.transform.position : transform.position;
            Sfx.Play(soundId, soundPoint, 1f, 1f);
            ResearchFxHub.Burst(burst, soundPoint + Vector3.up * 0.15f);
            // Hides the crop in the same frame as the harvest instead of waiting for the next
            // Update.
            Refresh();
            return true;
        }

        /// <summary>
        /// Polls every frame so the crop reappears when the day rolls over; Refresh does nothing
        /// until availability flips.
        /// </summary>
        private void Update() => Refresh();

        private void Refresh()
        {
            bool available = Available;
            if (available == shown) return;
            shown = available;
            // The node's own object is never deactivated, because that would stop its Update and
            // the crop could never come back.
            if (harvestVisual != null && harvestVisual != gameObject) harvestVisual.SetActive(available);
        }
    }
}
