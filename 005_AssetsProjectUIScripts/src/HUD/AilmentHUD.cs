/*
 * Builds two meter rows, one for poison and one for frost, and places them right after the stamina
 * bar. Each frame it reads the player's current meter through a per-row delegate and eases each
 * bar toward that value. While an ailment is only building up, the bar shows the build-up
 * fraction. Once it takes hold, the bar shows the remaining fraction, pulses, swaps its label and
 * tags the HP fill with a class. CSS classes are toggled only when the visible or active state
 * actually flips, and the easing uses `Time.deltaTime`, so `Tick` advances the rows by one frame
 * per call.
 */
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.HUD
{
    /// <summary>
    /// The two status rows of the HUD: how far the player is into a poisoning and how much they are frozen.
    /// The source of truth is the player's components, exactly as it is for the HP and ST bars.
    /// </summary>
    public sealed class AilmentHUD
    {
        private readonly Row _poison;
        private readonly Row _frost;

        public AilmentHUD(VisualElement root)
        {
            VisualElement hpBar = root.Q<VisualElement>("HPFill");
            VisualElement stBar = root.Q<VisualElement>("STBar");
            // Without an `STBar`, the rows go at the end of `root`. With one, they go right after
            // it: for example, a stamina bar at index 3 puts poison at 4 and frost at 5.
            VisualElement parent = stBar != null ? stBar.parent : root;
            int insertAt = stBar != null ? parent.IndexOf(stBar) + 1 : parent.childCount;
            // `hpBar` may be null if `HPFill` is absent; `Row` only touches it through a
            // null-conditional call.
            this._poison = new Row("PoisonMeter", "ailment-poison", "POISON", "POISONED", "hp-fill--poisoned", hpBar, Poison);
            this._frost = new Row("FrostMeter", "ailment-frost", "COLD", "FROZEN", "hp-fill--frozen", hpBar, Frost);
            parent.Insert(insertAt, this._poison.Element);
            parent.Insert(insertAt + 1, this._frost.Element);
        }

        public void Tick()
        {
            this._poison.Tick();
            this._frost.Tick();
        }

        /// <summary>
        /// `live` is false when there is no active player poison component or it has no meter. An
        /// active poisoning reports how much of it remains, otherwise how far the build-up has got.
        /// </summary>
        private static (bool active, float fraction, bool live) Poison()
        {
            PoisonMeter meter = PlayerPoison.Active != null ? PlayerPoison.Active.Meter : null;
            return meter != null
                ? (meter.IsPoisoned, meter.IsPoisoned ? meter.RemainingFraction : meter.BuildupFraction, true)
                : (false, 0F, false);
        }

        private static (bool active, float fraction, bool live) Frost()
        {
            FrostMeter meter = PlayerFrost.Active != null ? PlayerFrost.Active.Meter : null;
            return meter != null ? (meter.IsFrozen, meter.IsFrozen ? meter.RemainingFraction : meter.BuildupFraction, true) : (false, 0F, false);
        }

        private sealed class Row
        {
            private readonly VisualElement _row;
            private readonly VisualElement _fill;
            private readonly VisualElement _hpFill;
            private readonly Label _label;
            private readonly string _visibleClass;
            private readonly string _activeClass;
            private readonly string _healthClass;
            private readonly string _buildText;
            private readonly string _activeText;
            /// <summary>
            /// The reader returns the tuple in the order (active, fraction, live).
            /// </summary>
            private readonly System.Func<(bool, float, bool)> _read;
            /// <summary>
            /// The fraction actually drawn, which eases toward the reader's value rather than
            /// jumping to it.
            /// </summary>
            private float _shown;
            /// <summary>
            /// The last visible and active states written to the class lists; they let `Tick` skip
            /// redundant class and text updates.
            /// </summary>
            private bool _visible;
            private bool _active;

            public VisualElement Element => this._row;

            public Row(string name, string block, string buildText, string activeText, string healthClass, VisualElement hpFill, System.Func<(bool, float, bool)> read)
            {
                this._visibleClass = block + "--visible";
                this._activeClass = block + "--active";
                this._healthClass = healthClass;
                this._buildText = buildText;
                this._activeText = activeText;
                this._hpFill = hpFill;
                this._read = read;

                this._row = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
                this._row.AddToClassList("ailment");
                this._row.AddToClassList(block);

                VisualElement bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("status-bar");
                bar.AddToClassList("ailment__bar");
                VisualElement track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.AddToClassList("status-track");
                this._fill = new VisualElement { pickingMode = PickingMode.Ignore };
                this._fill.AddToClassList("status-fill");
                this._fill.AddToClassList(block + "__fill");
                track.Add(this._fill);
                bar.Add(track);
                this._row.Add(bar);

                this._label = new Label(buildText) { pickingMode = PickingMode.Ignore };
                this._label.AddToClassList("ailment__label");
                this._label.AddToClassList(block + "__label");
                this._row.Add(this._label);
            }

            public void Tick()
            {
                (bool active, float fraction, bool live) = this._read();
                // With no live meter, the target drops to 0 and `active` is forced off, so the row
                // drains and the HP tint is cleared.
                float target = live ? fraction : 0F;
                active = active && live;
                // The row stays visible until the drawn bar falls below 1%, even after the target
                // has reached 0, so the bar visibly empties before hiding.
                bool shown = active || target > 0.001F || this._shown > 0.01F;

                // The bar moves at 2 units per second while active and 3 otherwise. At 60 fps that
                // is about 0.05 per frame when inactive, so a full bar empties in roughly a third
                // of a second.
                this._shown = Mathf.MoveTowards(this._shown, target, Time.deltaTime * (active ? 2F : 3F));

                if (shown != this._visible)
                {
                    this._visible = shown;
                    this._row.EnableInClassList(this._visibleClass, shown);
                }
                if (active != this._active)
                {
                    this._active = active;
                    this._row.EnableInClassList(this._activeClass, active);
                    this._label.text = active ? this._activeText : this._buildText;
                    this._hpFill?.EnableInClassList(this._healthClass, active);
                    if (!active)
                    {
                        // Opacity is only written while active, so leaving the active state must
                        // reset it; otherwise the last pulse value would stick.
                        this._fill.style.opacity = 1F;
                    }
                }
                // A hidden row skips its width and pulse writes.
                if (!shown)
                {
                    return;
                }

                this._fill.style.width = Length.Percent(this._shown * 100F);
                if (active)
                {
                    // The pulse runs between 0.7 and 1.0 opacity: a sine of 1 gives 1.0 and a sine
                    // of -1 gives 0.7, with a period of about 1.26 s at 5 rad/s.
                    this._fill.style.opacity = 0.7F + 0.3F * (0.5F + 0.5F * Mathf.Sin(Time.time * 5F));
                }
            }
        }
    }
}
