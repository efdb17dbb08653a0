/*
 * Keeps one row per boss target under a single container. A row is added once a target listed in
 * `Active` is fighting and has no row yet. Each tick hides the container during cutscenes or open
 * windows, and clears it entirely while the hero is dead. It then updates each row, collects the
 * rows to drop in a reusable list and removes them only after the dictionary loop, because a
 * `Dictionary` cannot be modified while it is being enumerated. A dead target's row holds at full
 * opacity for `DeathPause`, then fades over `DeathFade`. Each row feeds health into a
 * `BossHealthBarState` and writes widths and text only when the values change.
 */
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Enemies.Scripts;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.HUD
{
    /// <summary>
    /// The boss bars along the bottom of the screen. A target shows while the hero fights it and animates
    /// out over its death; how much there is to show is computed in <see cref="BossHealthBarState"/>.
    /// </summary>
    public sealed class BossHealthBarHUD
    {
        /// <summary>
        /// Both values are in seconds, so a dead boss's row lasts 1.3 s in total.
        /// </summary>
        private const float DeathPause = 0.8F;
        private const float DeathFade = 0.5F;

        private readonly VisualElement _root;
        private readonly Dictionary<Assets.Project.Enemies.Scripts.BossHealthBarTarget, Row> _rows = new Dictionary<Assets.Project.Enemies.Scripts.BossHealthBarTarget, Row>();
        /// <summary>
        /// A buffer reused every tick, to collect keys that are removed after the dictionary
        /// enumeration finishes.
        /// </summary>
        private readonly List<Assets.Project.Enemies.Scripts.BossHealthBarTarget> _remove = new List<Assets.Project.Enemies.Scripts.BossHealthBarTarget>();

        public BossHealthBarHUD(VisualElement root)
        {
            this._root = Make("boss-hud", "BossHealthBars");
            root.Add(this._root);
        }

        /// <summary>Drops every row; called on game reset.</summary>
        public void Reset()
        {
            this._root.Clear();
            this._rows.Clear();
        }

        public void Tick(bool heroAlive)
        {
            if (!heroAlive)
            {
                // A fade begun before the hero died must not play out afterwards.
                this.Reset();
            }
            // This still runs when the hero is dead, so the emptied container is also set to
            // hidden.
            this._root.style.display = heroAlive && !Cutscene.IsPlaying && !GameUi.IsWindowOpen ? DisplayStyle.Flex : DisplayStyle.None;
            if (!heroAlive)
            {
                return;
            }

            foreach (Assets.Project.Enemies.Scripts.BossHealthBarTarget target in Assets.Project.Enemies.Scripts.BossHealthBarTarget.Active)
            {
                // Only targets already fighting get a row, and `ContainsKey` stops a target from
                // getting a second one.
                if (target != null && target.Fighting && !this._rows.ContainsKey(target))
                {
                    Row row = new Row(target);
                    this._rows.Add(target, row);
                    this._root.Add(row.Root);
                }
            }

            this._remove.Clear();
            foreach (KeyValuePair<Assets.Project.Enemies.Scripts.BossHealthBarTarget, Row> entry in this._rows)
            {
                Assets.Project.Enemies.Scripts.BossHealthBarTarget target = entry.Key;
                Row row = entry.Value;
                // Unity's null comparison also catches destroyed targets; those, and disabled
                // ones, lose their row at once with no fade.
                if (target == null || !target.isActiveAndEnabled)
                {
                    this._remove.Add(target);
                    continue;
                }
                bool alive = target.Alive;
                // A living target that disengages is dropped instantly. A dead target stays
                // regardless of `Fighting` so its fade can play.
                if (alive && !target.Fighting)
                {
                    this._remove.Add(target);
                    continue;
                }
                // A dying row is still ticked, so its bar and damage trail keep draining during
                // the fade.
                row.Tick(target);
                if (!alive)
                {
                    // -1 means the death is not yet recorded; the time is stamped the first frame
                    // the target is seen dead.
                    if (row.DeathTime < 0F)
                    {
                        row.DeathTime = Time.time;
                    }
                    // Worked values: 0.8 s after death gives 1 - 0/0.5 = 1, and 1.05 s gives 1 -
                    // 0.25/0.5 = 0.5. Before 0.8 s the result exceeds 1 and is clamped to 1.
                    row.Root.style.opacity = Mathf.Clamp01(1F - (Time.time - row.DeathTime - DeathPause) / DeathFade);
                    if (Time.time - row.DeathTime >= DeathPause + DeathFade)
                    {
                        this._remove.Add(target);
                    }
                }
            }
            foreach (Assets.Project.Enemies.Scripts.BossHealthBarTarget target in this._remove)
            {
                // The row is removed from the visual tree and from the dictionary, so a returning
                // target gets a fresh row.
                this._rows[target].Root.RemoveFromHierarchy();
                this._rows.Remove(target);
            }
        }

        /// <summary>
        /// Every element ignores picking, so the bars never intercept pointer input meant for the
        /// game.
        /// </summary>
        private static VisualElement Make(string css, string name = null)
        {
            VisualElement element = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            element.AddToClassList(css);
            return element;
        }

        /// <summary>One boss: its name and remaining health, with the lost part left behind it.</summary>
        private sealed class Row
        {
            public readonly VisualElement Root;
            private readonly Label _name;
            private readonly Label _damage;
            private readonly VisualElement _fill;
            private readonly VisualElement _chip;
            private string _shownName;
            /// <summary>
            /// -1 marks a boss not yet seen dead; the HUD stamps it once and uses it to time the
            /// fade.
            /// </summary>
            public float DeathTime = -1F;
            private readonly BossHealthBarState _state = new BossHealthBarState();
            /// <summary>
            /// These -1 values mark nothing written yet; any differing value from the state
            /// triggers a write.
            /// </summary>
            private int _language = -1;
            private int _shownDamage = -1;
            private float _shownFill = -1F;
            private float _shownChip = -1F;

            public Row(Assets.Project.Enemies.Scripts.BossHealthBarTarget target)
            {
                this.Root = BossHealthBarHUD.Make("boss-row");
                HudShade shade = new HudShade { pickingMode = PickingMode.Ignore };
                shade.AddToClassList("boss-shade");
                this.Root.Add(shade);

                VisualElement header = BossHealthBarHUD.Make("boss-header");
                this._name = new Label { name = "BossName", pickingMode = PickingMode.Ignore };
                this._name.AddToClassList("boss-name");
                this._damage = new Label { pickingMode = PickingMode.Ignore };
                this._damage.AddToClassList("boss-damage");
                header.Add(this._name);
                header.Add(this._damage);
                this.Root.Add(header);

                VisualElement frame = BossHealthBarHUD.Make("boss-frame");
                this._chip = BossHealthBarHUD.Make("boss-chip", "BossDamageTrail");
                this._fill = BossHealthBarHUD.Make("boss-fill", "BossHealthFill");
                frame.Add(this._chip);
                frame.Add(this._fill);
                VisualElement sheen = BossHealthBarHUD.Make("boss-sheen");
                frame.Add(sheen);
                this.Root.Add(frame);

                BossBarOrnament ornament = new BossBarOrnament { pickingMode = PickingMode.Ignore };
                ornament.AddToClassList("boss-ornament");
                this.Root.Add(ornament);

                // Ticking in the constructor fills in the name and widths before the row is first
                // drawn.
                this.Tick(target);
            }

            public void Tick(Assets.Project.Enemies.Scripts.BossHealthBarTarget target)
            {
                EnemyHealth health = target.Health;
                if (health == null)
                {
                    // Without an `EnemyHealth`, the row keeps whatever it last showed.
                    return;
                }
                // The name is retranslated when the target's display name changes or when
                // `Loc.Version` signals a language change.
                if (this._shownName != target.DisplayName || this._language != Loc.Version)
                {
                    this._shownName = target.DisplayName;
                    this._language = Loc.Version;
                    this._name.text = Loc.T(this._shownName);
                }
                // Health is handed over with the current time, and the state then advances by the
                // frame delta. `Health` and `Chip` come out as fractions, so 0.42 becomes a width
                // of 42%.
                this._state.SetHealth(health.CurrentHealth, health.MaxHealth, Time.time);
                this._state.Tick(Time.time, Time.deltaTime);
                if (this._shownFill != this._state.Health)
                {
                    this._shownFill = this._state.Health;
                    this._fill.style.width = Length.Percent(this._shownFill * 100F);
                }
                if (this._shownChip != this._state.Chip)
                {
                    this._shownChip = this._state.Chip;
                    this._chip.style.width = Length.Percent(this._shownChip * 100F);
                }
                // Damage is rounded up, so 12.1 shows as 13. A value of 0 or less shows as empty
                // text.
                int damage = Mathf.CeilToInt(this._state.Damage);
                if (this._shownDamage != damage)
                {
                    this._shownDamage = damage;
                    this._damage.text = damage > 0 ? "" + damage : "";
                }
            }
        }
    }
}
