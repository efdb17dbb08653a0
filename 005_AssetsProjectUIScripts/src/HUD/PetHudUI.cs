using Assets.Project.Pets.Scripts;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.HUD
{
    // The active companion's nameplate. It shows only while you own a pet.
    [RequireComponent(typeof(UIDocument))]
    public sealed class PetHudUI : MonoBehaviour
    {
        // Roster state doesn't change second to second; refreshing five times
        // a second is plenty and keeps Update free of work.
        const float RefreshInterval = 0.2f;

        VisualElement _plate;
        VisualElement _icon;
        VisualElement _fill;
        Label _name;
        Label _status;
        Label _bag;

        float _timer;
        string _shownId;

        void Start()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            // The plate never takes input; clicks pass through to the game.
            root.pickingMode = PickingMode.Ignore;

            // Only the plate is checked in Update; when it exists, the other elements must exist
            // too.
            _plate = root.Q("PetPlate");
            _icon = root.Q("PetIcon");
            _fill = root.Q("PetHealthFill");
            _name = root.Q<Label>("PetName");
            _status = root.Q<Label>("PetStatus");
            _bag = root.Q<Label>("PetBag");

            // Hidden from the first frame: no pop-in while the manager reads
            // the save and spawns the companion.
            _plate?.AddToClassList("pethud-plate--hidden");
        }

        void Update()
        {
            if (_plate == null)
                return;

            // The timer starts at 0, so the first Update refreshes at once. Unscaled time keeps
            // the plate updating while paused.
            _timer -= Time.unscaledDeltaTime;
            if (_timer > 0f)
                return;
            _timer = RefreshInterval;

            var pets = PetManager.Instance;
            var roster = pets != null ? pets.Roster : null;
            var pet = roster != null ? PetCatalog.Find(roster.ActiveId) : null;

            // The plate has nothing to say unless the active pet is owned.
            var shown = pet != null && roster.Owns(pet.Id);
            _plate.EnableInClassList("pethud-plate--hidden", !shown);
            if (!shown)
            {
                // Cleared so the name and portrait are rewritten when the plate comes back.
                _shownId = null;
                return;
            }

            // Name and portrait change only with the pet; health and status update on every
            // refresh.
            if (_shownId != pet.Id)
            {
                _shownId = pet.Id;
                _name.text = pet.displayName;
                _icon.style.backgroundImage = pet.portrait != null
                    ? new StyleBackground(pet.portrait)
                    : StyleKeyword.None;
            }

            var fainted = roster.IsFainted(pet.Id);
            // pets is non-null here, because the roster was read from it.
            var companion = pets.Companion;

            // Live numbers come from the companion while it's spawned; the
            // roster still holds the truth otherwise (fainted, or mid-switch).
            var maxHealth = companion != null
                ? companion.MaxHealth
                : roster.MaxHealth(pet.Id, pet.maxHealth);
            // A fainted pet always reads 0, whatever the companion reports.
            var health = fainted
                ? 0f
                : companion != null
                    ? companion.Health
                    : roster.Health(pet.Id, pet.maxHealth);

            // A max of 0 gives an empty bar instead of a division by zero. Example: 12 of 40 gives
            // 0.3.
            var ratio = maxHealth > 0f ? Mathf.Clamp01(health / maxHealth) : 0f;

            _fill.style.width = Length.Percent(ratio * 100f);
            // Strictly below 30%, so 12 of 40 isn't yet styled as low.
            _fill.EnableInClassList("pethud-fill--low", ratio < 0.3f);
            _icon.EnableInClassList("pethud-icon--fainted", fainted);

            _status.text = fainted
                ? "Knocked out — talk to Marola"
                : companion != null
                    ? companion.StatusText
                    : "Arriving...";

            // The pouch count only means something once the upgrade is earned.
            var pouch = roster.HasUpgrade(pet.Id, "core:courier")
                ? PetLoot.Count(pets.Pouch)
                : 0;
            // Blank when the pouch is empty or the upgrade isn't owned.
            _bag.text = pouch > 0 ? $"pouch {pouch}" : "";
        }
    }
}
