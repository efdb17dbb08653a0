/*
 * Displays the keeper's pets in baskets. It places a display copy of each listed pet at a child
 * named Basket_<index>, and removes it while that pet follows the player awake or is no longer
 * listed. Update subscribes to PetManager.Changed lazily once the singleton exists, and rebuilds
 * only after a change marks the yard dirty.
 */
using System.Collections.Generic;
using UnityEngine;
using Assets.Project.Pets.Scripts;
using Assets.Project.Core.Scripts.Fx;

namespace Assets.Project.NPCs.Scripts
{
    public sealed class PetYard : MonoBehaviour
    {
        [SerializeField] private PetKeeperDefinition keeper;

        /// <summary>
        /// Display copies keyed by pet Id; a destroyed copy compares equal to null, so it is
        /// treated as absent.
        /// </summary>
        private readonly Dictionary<string, PetCompanion> _shown = new Dictionary<string, PetCompanion>();
        private PetManager _manager;
        private bool _dirty = true;
        private void OnDisable()
        {
            if (_manager != null)
            {
                // Unsubscribing and clearing the manager makes Update subscribe again on re-enable
                // and force a refresh.
                _manager.Changed -= MarkDirty;
            }

            _manager = null;
        }

        private void MarkDirty() => _dirty = true;
        private void Update()
        {
            if (_manager == null && PetManager.Instance != null)
            {
                _manager = PetManager.Instance; _manager.Changed += MarkDirty; _dirty = true;
            }
            // A missing keeper returns before the dirty flag is cleared, so a refresh still
            // happens once a keeper exists.
            if (!_dirty || keeper == null) return;
            _dirty = false;
            Refresh();
        }

        private void Refresh()
        {
            for (int i = 0; i < keeper.pets.Count; i++)
            {
                var def = keeper.pets[i];
                if (def == null || def.prefab == null) continue;

                // Baskets are matched to pets by list index; a pet without a basket is skipped.
                var mount = transform.Find("Basket_" + i);
                if (mount == null) continue;

                var roster = _manager != null ? _manager.Roster : null;
                bool followingAndAwake = roster != null && roster.ActiveId == def.Id && roster.ActiveIsAwake;
                // With no manager, nothing counts as listed, so every display copy is removed.
                bool listed = _manager != null && _manager.CanList(def);

                _shown.TryGetValue(def.Id, out var current);

                // Some quando está te seguindo, ou sumiu da loja.
                // Assim, na hora que um pet vai com o jogador, ele sai do cesto.
                if (followingAndAwake || !listed)
                {
                    if (current != null)
                    {
                        PetFx.PuffCloud(current.transform.position, 0.15f, 4);
                        Destroy(current.gameObject);
                    }

                    _shown.Remove(def.Id);
                    continue;
                }

                // Já está no cesto.
                if (current != null)
                {
                    continue;
                }

                var go = Instantiate(def.prefab, mount.position, mount.rotation, transform);
                go.name = "Vitrine_" + def.displayName;

                var shown = go.GetComponent<PetCompanion>();
                if (shown == null)
                {
                    // A prefab without PetCompanion is discarded, and instantiation is tried again
                    // on the next refresh.
                    Destroy(go); continue;
                }
                shown.InitDisplay(def, def.displayName);
                _shown[def.Id] = shown;
            }
        }
    }
}
