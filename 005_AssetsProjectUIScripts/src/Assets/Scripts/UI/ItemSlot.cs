/*
 * Shows one inventory item inside a UXML-declarable slot as an icon, a stack-count badge, a
 * durability bar, a crack overlay for broken gear and a rarity USS class. The constructor builds
 * the child elements once and hides the optional ones. SetItem and ClearSlot only store the item
 * and then call UpdateVisuals, which turns children and classes on or off from the item's data.
 * The crack is drawn on demand through generateVisualContent, by stroking the static polylines
 * scaled to the overlay's content rect. Selection and dragging are plain classes kept apart from
 * the item, and pointer enter and leave show or hide the shared item tooltip.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.Project.Items.Scripts;
using Assets.Project.UI.Scripts.Tooltips;
using Assets.Project.UI.Scripts.Windows.Inventory;

namespace Assets.Scripts.UI
{
    [UxmlElement]
    public partial class ItemSlot : VisualElement
    {
        /// <summary>
        /// The slot's single item, where null means empty. IsEmpty checks only this reference, so
        /// an item whose data is null counts as occupied even though UpdateVisuals draws it blank.
        /// </summary>
        private Item item;

        private VisualElement iconElement;
        private Label quantityLabel;
        private VisualElement durabilityBar;
        private VisualElement durabilityFill;
        private VisualElement brokenCrack;

        /// <summary>
        /// * Fracture outline (normalized 0-1, relative to the slot): star-crack that
        /// * reads as a broken / shattered piece. A polyline path is stroked twice —
        /// * first a wide dark outline, then a thin bright fill — so the crack sits on
        /// * top of the icon and the rarity border like an overlay.
        /// </summary>
        private static readonly Vector2[] CrackMain =
        {
            new Vector2(0.70f, 0.00f),
            new Vector2(0.58f, 0.22f),
            new Vector2(0.66f, 0.36f),
            new Vector2(0.44f, 0.55f),
            new Vector2(0.50f, 0.68f),
            new Vector2(0.30f, 1.00f),
        };

        /// <summary>
        /// Each branch starts on a vertex of CrackMain, (0.66, 0.36) here, so it joins the main
        /// line instead of floating beside it.
        /// </summary>
        private static readonly Vector2[] CrackBranchA =
        {
            new Vector2(0.66f, 0.36f),
            new Vector2(0.86f, 0.46f),
            new Vector2(0.94f, 0.62f),
        };

        /// <summary>
        /// Starts at CrackMain's (0.44, 0.55) vertex and runs toward the left edge, opposite to
        /// branch A.
        /// </summary>
        private static readonly Vector2[] CrackBranchB =
        {
            new Vector2(0.44f, 0.55f),
            new Vector2(0.24f, 0.50f),
            new Vector2(0.10f, 0.58f),
        };
        public Item Item => item;
        /// <summary>
        /// SlotIndex and ContainerId are only stored here for the slot's owner to set and read;
        /// nothing in this class reads them.
        /// </summary>
        public int SlotIndex { get; set; }
        public string ContainerId { get; set; }

        public ItemSlot()
        {
            AddToClassList("item-slot");

            iconElement = new VisualElement();
            iconElement.AddToClassList("item-icon");
            // Children ignore picking so hit-testing lands on the slot itself, which carries the
            // pointer callbacks and the selection and drag classes.
            iconElement.pickingMode = PickingMode.Ignore;
            Add(iconElement);

            quantityLabel = new Label();
            quantityLabel.AddToClassList("item-quantity");
            quantityLabel.pickingMode = PickingMode.Ignore;
            Add(quantityLabel);

            // * Durability bar (fill width shows current durability).
            durabilityBar = new VisualElement();
            durabilityBar.AddToClassList("item-durability-bar");
            durabilityBar.pickingMode = PickingMode.Ignore;
            durabilityFill = new VisualElement();
            durabilityFill.AddToClassList("item-durability-fill");
            durabilityFill.pickingMode = PickingMode.Ignore;
            durabilityBar.Add(durabilityFill);
            Add(durabilityBar);

            // * Broken-weapon overlay: draws a fracture line across the icon.
            brokenCrack = new VisualElement();
            brokenCrack.AddToClassList("item-broken-crack");
            brokenCrack.pickingMode = PickingMode.Ignore;
            // DrawCrack is static and reads its element from the context, so one method serves
            // every slot's overlay.
            brokenCrack.generateVisualContent += DrawCrack;
            Add(brokenCrack);

            // * Explicitly hide child elements by default (child visibility is per-slot).
            quantityLabel.style.display = DisplayStyle.None;
            durabilityBar.style.display = DisplayStyle.None;
            brokenCrack.style.display = DisplayStyle.None;

            RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        }

        public void SetItem(Item newItem)
        {
            item = newItem;
            UpdateVisuals();
        }

        public void ClearSlot()
        {
            item = null;
            UpdateVisuals();
        }

        private void UpdateVisuals()
        {
            // A missing item or missing data resets every visual, rarity classes included, so a
            // reused slot keeps nothing from its last item.
            if (item == null || item.data == null)
            {
                iconElement.style.backgroundImage = null;
                quantityLabel.style.display = DisplayStyle.None;
                durabilityBar.style.display = DisplayStyle.None;
                SetBroken(false);
                RemoveRarityClasses();
                return;
            }

            if (item.data.icon != null)
            {
                iconElement.style.backgroundImage = new StyleBackground(item.data.icon);
            }

            // * Stack quantity badge.
            if (item.data.isStackable && item.quantity > 1)
            {
                quantityLabel.text = item.quantity.ToString();
                quantityLabel.style.display = DisplayStyle.Flex;
            }
            else
            {
                quantityLabel.style.display = DisplayStyle.None;
            }

            // * Durability bar + broken state. Broken weapons read as a
            // * cracked icon so damaged gear is obvious.
            if (item.data.itemType == ItemType.Weapon && item.durability < 100)
            {
                durabilityBar.style.display = DisplayStyle.Flex;
                durabilityFill.style.width = Length.Percent(item.durability);
            }
            else
            {
                durabilityBar.style.display = DisplayStyle.None;
            }

            // Values of 20 or below get the low class and 21 does not. This check goes through
            // WeaponForging.IsWeapon rather than the itemType test above.
            durabilityBar.EnableInClassList("item-durability-low", WeaponForging.IsWeapon(item) && item.durability <= 20);

            // Rarity comes last because ApplyRarityClass clears the old class before adding the
            // new one.
            SetBroken(WeaponForging.IsBroken(item));
            ApplyRarityClass(item.data.rarity);
        }

        private void SetBroken(bool broken)
        {
            // The slot class and the crack overlay always switch together, so styling and drawing
            // stay in step.
            EnableInClassList("item-slot-broken", broken);
            brokenCrack.style.display = broken ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void DrawCrack(MeshGenerationContext context)
        {
            var rect = context.visualElement.contentRect;
            // Drawing is skipped while the content rect is under one pixel in either size, for
            // example before layout has run.
            if (rect.width < 1f || rect.height < 1f) return;

            Painter2D painter = context.painter2D;
            painter.lineJoin = LineJoin.Miter;
            painter.lineCap = LineCap.Round;

            // Order matters: the later stroke paints over the earlier one, so swapping these calls
            // would bury the bright line under the dark one.
            StrokeCrack(painter, rect, new Color(0.08f, 0.02f, 0.01f, 0.85f), 3.6f);
            StrokeCrack(painter, rect, new Color(1.00f, 0.42f, 0.32f, 0.95f), 1.4f);
        }

        /// <summary>
        /// Maps each normalized point as rect.x + x * width. In a 48 by 48 rect at the origin,
        /// (0.70, 0.00) becomes (33.6, 0). Each polyline gets its own path and Stroke, so the three
        /// lines are never joined to one another.
        /// </summary>
        private static void StrokeCrack(Painter2D painter, Rect rect, Color color, float width)
        {
            painter.strokeColor = color;
            painter.lineWidth = width;
            foreach (Vector2[] polyline in new[] { CrackMain, CrackBranchA, CrackBranchB })
            {
                painter.BeginPath();
                painter.MoveTo(new Vector2(rect.x + polyline[0].x * rect.width, rect.y + polyline[0].y * rect.height));
                for (int i = 1; i < polyline.Length; i++)
                    painter.LineTo(new Vector2(rect.x + polyline[i].x * rect.width, rect.y + polyline[i].y * rect.height));
                painter.Stroke();
            }
        }

        /// <summary>
        /// Exactly one rarity class remains afterwards. A value outside the five cases leaves none.
        /// </summary>
        private void ApplyRarityClass(ItemRarity rarity)
        {
            RemoveRarityClasses();

            switch (rarity)
            {
                case ItemRarity.Common:   AddToClassList("rarity-common");   break;
                case ItemRarity.Uncommon: AddToClassList("rarity-uncommon"); break;
                case ItemRarity.Rare:     AddToClassList("rarity-rare");     break;
                case ItemRarity.Epic:     AddToClassList("rarity-epic");     break;
                case ItemRarity.Legendary: AddToClassList("rarity-legendary"); break;
            }
        }

        private void RemoveRarityClasses()
        {
            RemoveFromClassList("rarity-common");
            RemoveFromClassList("rarity-uncommon");
            RemoveFromClassList("rarity-rare");
            RemoveFromClassList("rarity-epic");
            RemoveFromClassList("rarity-legendary");
        }

        public bool IsEmpty()
        {
            return item == null;
        }

        /// <summary>
        /// Selection and dragging live apart from the item and stay on through SetItem and
        /// ClearSlot.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (selected)
                AddToClassList("item-slot-selected");
            else
                RemoveFromClassList("item-slot-selected");
        }

        public void SetDragging(bool dragging)
        {
            if (dragging)
                AddToClassList("item-slot-dragging");
            else
                RemoveFromClassList("item-slot-dragging");
        }

        /// <summary>
        /// The tooltip opens only for an occupied slot, while leaving hides it every time.
        /// </summary>
        private void OnPointerEnter(PointerEnterEvent evt)
        {
            if (item != null)
                ItemTooltip.Show(item, evt.position, InventoryQuickActions.MouseHints(this));
        }

        private void OnPointerLeave(PointerLeaveEvent evt)
        {
            ItemTooltip.Hide();
        }
    }
}
