using UnityEngine;
using UnityEngine.UIElements;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Player.Scripts.Stats;
using PlayerStats = Assets.Project.Player.Scripts.Stats.PlayerStats;
using Assets.Project.Core.Scripts.Localization;

namespace Assets.Project.UI.Scripts.Tooltips
{
    /// <summary>
    /// One shared tooltip element for the whole UI. Initialize must run first: until it does, Build
    /// returns without showing anything.
    /// </summary>
    public static class ItemTooltip
    {
        private static VisualElement? tooltipElement;
        private static VisualElement? rootElement;
        /// <summary>
        /// Set true as soon as Build runs, even while the panel is still hidden waiting for layout.
        /// UpdatePosition therefore also requires a measured, non-zero width before it moves
        /// anything.
        /// </summary>
        private static bool isVisible = false;
        private static Vector2 targetPosition;
        /// <summary>
        /// Quando não é null, o painel se posiciona ao lado deste retângulo (no
        /// espaço de coordenadas do painel) em vez de seguir o cursor.
        /// </summary>
        private static Rect? anchorRect;

        /// <summary>
        /// Hint shown at the end of the tooltip for usable items; names the action generically.
        /// </summary>
        public const string DefaultUseHint = "Right click: use";

        public static string UseHintText { get; set; } = DefaultUseHint;

        /// <summary>
        /// Each call creates and adds a fresh tooltip element to the given root.
        /// </summary>
        public static void Initialize(VisualElement root)
        {
            rootElement = root;
            CreateTooltipElement();
        }

        private static void CreateTooltipElement()
        {
            tooltipElement = new VisualElement();
            tooltipElement.AddToClassList("item-tooltip");
            tooltipElement.style.position = Position.Absolute;
            tooltipElement.style.display = DisplayStyle.None;
            // Pointer events pass through to the slots underneath, so the tooltip never takes
            // hover away from the element that opened it.
            tooltipElement.pickingMode = PickingMode.Ignore;
            tooltipElement.style.flexShrink = 0;

            if (rootElement != null)
            {
                rootElement.Add(tooltipElement);
                // BringToFront makes it the last child of the root, so it draws above siblings
                // added earlier.
                tooltipElement.BringToFront();
            }
        }

        public static void Show(Item item, Vector2 position)
        {
            Show(item, position, null);
        }

        public static void Show(Item item, Vector2 position, string? mouseHints)
        {
            // Seguindo o cursor volta ao posicionamento padrão.
            anchorRect = null;
            Build(item, position, mouseHints);
        }

        /// <summary>
        /// Shows the tooltip next to an element, on its right edge, clamped to the screen — used
        /// when keyboard/gamepad focus lands on a slot so the information appears where the cursor
        /// no longer is.
        /// </summary>
        public static void ShowNextTo(Item item, Rect anchor)
        {
            anchorRect = anchor;
            Build(item, new Vector2(anchor.xMax, anchor.yMin), null);
        }

        private static void Build(Item item, Vector2 position, string? mouseHints)
        {
            if (item == null || item.data == null || tooltipElement == null)
                return;

            // The element is reused between items, so the previous item's labels are removed
            // first.
            tooltipElement.Clear();
            isVisible = true;
            targetPosition = position;

            Describe(tooltipElement, item);

            // Every item gets a use hint when it is usable — otherwise some entries offered the
            // action and some did not, depending on whether the item had extra flavour text.
            var hint = !string.IsNullOrEmpty(mouseHints)
                ? mouseHints
                : ItemUse.IsUsable(item) ? UseHintText : null;
            // A non-empty mouseHints replaces the default use hint. An empty string counts as
            // absent.
            if (hint != null)
            {
                var hintLabel = new Label(hint);
                hintLabel.AddToClassList("tooltip-hint");
                tooltipElement.Add(hintLabel);
            }

            // Mantém invisível, mas adiciona à tela, até o cálculo de layout terminar
            tooltipElement.style.display = DisplayStyle.Flex;
            // Hidden still takes part in layout and gets a real size. DisplayStyle.None would
            // leave it unmeasured.
            tooltipElement.style.visibility = Visibility.Hidden;

            // Mede o tamanho de verdade e reposiciona quando o layout for calculado
            tooltipElement.RegisterCallback<GeometryChangedEvent>(OnTooltipLayoutCalculated);

            // Fallback (Executa após 1 frame) caso o evento de tamanho não dispare por algum motivo
            tooltipElement.schedule.Execute(PlaceIfStillHidden).ExecuteLater(1);
        }

        /// <summary>
        /// Builds the tooltip contents for an item into the given container: rarity,
        /// name, type and its stats. Shared with the craft preview so both show the
        /// same information.
        /// </summary>
        public static void Describe(VisualElement into, Item item)
        {
            // Public and shared, so it writes only into the container it is given and leaves
            // visibility and position alone.
            if (into == null || item == null || item.data == null)
                return;

            // Rarity eyebrow (drawn in the rarity color)
            var eyebrow = new Label(RarityName(item.data.rarity).ToUpperInvariant());
            eyebrow.AddToClassList("tooltip-eyebrow");
            eyebrow.style.color = new StyleColor(GetRarityColor(item.data.rarity));
            into.Add(eyebrow);

            // Nome (com "+nível" adiante para equipamento elevado na forja)
            var nameLabel = new Label(WeaponForging.Name(item));
            nameLabel.AddToClassList("tooltip-name");
            into.Add(nameLabel);

            // Type (and slot for equipment), e.g. "Equipment  ·  Head"
            string typeInfo = TypeName(item.data.itemType);
            // Parts are joined with "  ·  ", e.g. "Equipment  ·  Weapon  ·  Dual wield" for an
            // off-hand weapon.
            if (item.data.itemType == ItemType.Equipment)
            {
                typeInfo += "  ·  " + SlotName(item.data.equipmentSlot);
                if (item.data.IsOffHandWeapon)
                    typeInfo += "  ·  Dual wield";
            }
            var typeLabel = new Label(typeInfo);
            typeLabel.AddToClassList("tooltip-type");
            into.Add(typeLabel);

            // Equipment stats
            if (item.data.itemType == ItemType.Equipment)
            {
                // AddStatLine skips values of zero or below, so only positive stats produce a
                // line.
                AddStatLine(into, "Armor", item.data.armor);
                AddDamageLine(into, item);
                AddScalingLine(into, item.data);
                // What equipping it requires — drawn in red when the current build does not meet it.
                var requirements = ItemRequirements.Describe(item.data);
                if (!string.IsNullOrEmpty(requirements))
                {
                    var requirementLabel = new Label(requirements);
                    requirementLabel.AddToClassList("tooltip-hint");
                    // Current is the player's present build. The line is recoloured only when that
                    // build falls short.
                    if (!ItemRequirements.Meets(item.data, ItemRequirements.Current))
                        requirementLabel.style.color = new StyleColor(new Color(0.95f, 0.42f, 0.3f));
                    into.Add(requirementLabel);
                }
                AddStatLine(into, "Poise", item.data.poise);
                AddStatLine(into, "Strength", item.data.strength);
                AddStatLine(into, "Dexterity", item.data.dexterity);
                AddStatLine(into, "Intelligence", item.data.intelligence);
                AddStatLine(into, "Vitality", item.data.vitality);

                AddArmorSet(into, item.data);
            }

            // Consumable effects
            if (item.data.itemType == ItemType.Consumable)
            {
                if (item.data.healthRestore > 0)
                    AddStatLine(into, "Health", item.data.healthRestore);
                if (item.data.manaRestore > 0)
                    AddStatLine(into, "Mana", item.data.manaRestore);
            }

            // Container capacity
            if (item.data.itemType == ItemType.Container)
            {
                AddPlainLine(into, $"Slots: {item.data.containerSlots}");
            }

            // Weight
            if (item.data.weight > 0f)
            {
                // The "0.#" format shows at most one decimal: 3.0 prints "3" and 2.5 prints "2.5".
                AddPlainLine(into, $"Weight: {item.data.weight:0.#}");
            }

            // Value
            if (item.data.value > 0)
            {
                AddPlainLine(into, $"Value: {item.data.value} coins");
            }

            // Durability
            if (item.data.itemType == ItemType.Equipment)
            {
                // Durability is printed as a percentage and coloured by GetDurabilityColor's
                // bands.
                var durabilityLabel = new Label($"Durability: {item.durability}%");
                durabilityLabel.AddToClassList("tooltip-stats");
                durabilityLabel.style.color = new StyleColor(GetDurabilityColor(item.durability));
                into.Add(durabilityLabel);

                // Worn blade: smiths repair weapons, not armour — only mention it on weapons.
                if (WeaponForging.IsWeapon(item) && item.durability <= 20)
                {
                    AddPlainLine(into, item.durability <= 0
                        ? "Broken weapon: damage reduced by 50%. See the blacksmith."
                        : "Dull edge: damage reduced by 20%. See the blacksmith.");
                }
            }

            // Description last, once the whole fiche is in place
            if (!string.IsNullOrEmpty(item.data.description))
            {
                var descLabel = new Label(item.data.description);
                descLabel.AddToClassList("tooltip-description");
                into.Add(descLabel);
            }
        }

        private static void PlaceIfStillHidden()
        {
            // Se for ocultado antes do delay do schedule, aborta a execução
            if (!isVisible || tooltipElement == null || tooltipElement.style.visibility != Visibility.Hidden)
                return;

            float width = tooltipElement.resolvedStyle.width;
            float height = tooltipElement.resolvedStyle.height;

            // Only the width is checked. With no resolved width the tooltip stays hidden until
            // GeometryChangedEvent arrives.
            if (float.IsNaN(width) || width <= 0)
                return; // Fallback rápido caso o calculo não tenha engatado

            ApplyPositionLogic(targetPosition, width, height);

            tooltipElement.style.visibility = Visibility.Visible;
            tooltipElement.BringToFront();
        }

        private static void OnTooltipLayoutCalculated(GeometryChangedEvent evt)
        {
            // Remove o evento para não recalcular a cada mudança de tamanho subsequente
            tooltipElement.UnregisterCallback<GeometryChangedEvent>(OnTooltipLayoutCalculated);

            // Captura tamanhos reais instantaneamente do evento do Toolkit
            float width = evt.newRect.width;
            // The event's new rect carries the freshly computed size, so resolvedStyle is not
            // needed here.
            float height = evt.newRect.height;

            ApplyPositionLogic(targetPosition, width, height);

            tooltipElement.style.visibility = Visibility.Visible;
            tooltipElement.BringToFront();
        }

        public static void UpdatePosition(Vector2 position)
        {
            // Se ainda não estamos visíveis (calculando layout invisível), não processa o mouse atrasado
            if (!isVisible || tooltipElement == null)
                return;

            // Stored even when the size is still unknown, so a pending reveal uses the latest
            // cursor position.
            targetPosition = position;

            float width = tooltipElement.resolvedStyle.width;
            float height = tooltipElement.resolvedStyle.height;

            // Before the first layout pass the size is NaN or 0, and placing with it would put the
            // panel in the wrong spot.
            if (float.IsNaN(width) || float.IsNaN(height) || width == 0)
                return;

            ApplyPositionLogic(position, width, height);
        }

        private static void ApplyPositionLogic(Vector2 mousePos, float width, float height)
        {
            if (rootElement == null) return;

            // Screen dimensions in UI Toolkit panel space
            float screenWidth = rootElement.resolvedStyle.width;
            float screenHeight = rootElement.resolvedStyle.height;

            // Falls back to Screen size when the root has not resolved its own size yet.
            if (float.IsNaN(screenWidth) || screenWidth == 0) screenWidth = Screen.width;
            if (float.IsNaN(screenHeight) || screenHeight == 0) screenHeight = Screen.height;

            // In anchored mode mousePos is ignored entirely.
            if (anchorRect.HasValue)
            {
                ApplyAnchoredPosition(anchorRect.Value, width, height, screenWidth, screenHeight);
                return;
            }

            // Default right/bottom position next to the cursor (pivot is top-left)
            float left = mousePos.x + 15f;
            float top = mousePos.y + 15f;

            // Bounds checking and clamping to screen
            if (left + width > screenWidth)
                left = mousePos.x - width - 15f;

            if (top + height > screenHeight)
                top = mousePos.y - height - 15f;

            // If the flipped side also runs past the edge, it is pinned 10 units in. A tooltip
            // wider than the screen still overflows on the right.
            if (left < 0) left = 10f;
            if (top < 0) top = 10f;

            tooltipElement.style.left = left;
            tooltipElement.style.top = top;
        }

        private static void ApplyAnchoredPosition(Rect anchor, float width, float height, float screenWidth, float screenHeight)
        {
            // Prefer the element's right edge; flip to its left edge when there is no room.
            float left = anchor.xMax + 10f;
            // Example: anchor xMax 800, width 300, screen 1024. 810 + 300 > 1014, so it flips to
            // anchor.xMin - 310.
            if (left + width > screenWidth - 10f)
                left = anchor.xMin - width - 10f;

            // Align with the element's top edge, but never run off-screen.
            float top = Mathf.Min(anchor.yMin, screenHeight - height - 10f);

            tooltipElement.style.left = Mathf.Max(10f, left);
            tooltipElement.style.top = Mathf.Max(10f, top);
        }

        public static void Hide()
        {
            if (tooltipElement != null)
            {
                // The contents stay in place until the next Build clears them.
                tooltipElement.style.display = DisplayStyle.None;
                isVisible = false;
            }
        }

        private static void AddStatLine(VisualElement into, string statName, float value)
        {
            if (value <= 0) return;

            // statName is passed to Loc.T as the lookup key. The float uses default formatting,
            // e.g. "+12  Armor".
            var label = new Label($"+{value}  {Loc.T(statName)}");
            label.AddToClassList("tooltip-stats");
            label.AddToClassList("tooltip-stat--bonus");
            into.Add(label);
        }

        // "FULL SET  ·  2/4" with its bonus list. Bonuses the player has reached are marked
        // active, the rest stay dimmed so the reward reads as something still to work for.
        private static void AddArmorSet(VisualElement into, ItemData data)
        {
            var set = ArmorSetCatalog.Find(data.armorSet);
            if (set == null) return;

            // Falls back to 0 worn pieces when there is no inventory or equipment, which leaves
            // every bonus dimmed.
            int worn = InventoryManager.Instance?.Equipment?.Sets.PiecesOf(set.Id) ?? 0;

            var header = new VisualElement();
            header.AddToClassList("tooltip-set");

            var title = new Label($"{Loc.T(set.displayName).ToUpperInvariant()}  ·  {worn}/{set.FullPieces}");
            title.AddToClassList("tooltip-set__name");
            header.Add(title);

            foreach (var bonus in set.bonuses)
            {
                if (bonus == null) continue;
                var line = new Label($"{bonus.pieces} pieces: {bonus.Describe()}");
                line.AddToClassList("tooltip-set__bonus");
                // Active once worn >= pieces. With 2 of 4 worn, the 2-piece bonus lights up and
                // the 4-piece bonus stays dimmed.
                line.EnableInClassList("tooltip-set__bonus--active", worn >= bonus.pieces);
                header.Add(line);
            }

            into.Add(header);
        }

        // Damage from the item fiche; forged weapons show their effective (forged) value.
        // Items with attribute scaling also show the bonus your current build adds.
        private static void AddDamageLine(VisualElement into, Item item)
        {
            // Weapons take the forged value. Everything else uses the raw data.damage.
            int baseDamage = WeaponForging.IsWeapon(item) ? WeaponForging.Damage(item) : item.data.damage;
            if (baseDamage <= 0) return;

            var player = PlayerStats.Active;
            // With no active player the attribute bonus is left out rather than guessed.
            int bonus = player != null ? WeaponScaling.BonusDamage(baseDamage, item.data, player.EffectiveAttributes) : 0;

            // Only ranged weapons of the Magic category are labelled "Magic damage".
            string kind = item.data.IsRangedWeapon && item.data.weaponCategory == WeaponCategory.Magic
                ? "Magic damage"
                : "Damage";
            kind = Loc.T(kind);

            var label = new Label(bonus > 0
                ? $"+{baseDamage}  {kind}  (+{bonus} from attributes)"
                : $"+{baseDamage}  {kind}");
            label.AddToClassList("tooltip-stats");
            label.AddToClassList("tooltip-stat--bonus");
            into.Add(label);
        }

        // One line saying which attribute each scaling grade counts — building toward it is
        // the whole point of the mechanic.
        private static void AddScalingLine(VisualElement into, ItemData data)
        {
            string line = WeaponScaling.GradeLine(data);
            if (string.IsNullOrEmpty(line)) return;

            AddPlainLine(into, "Scaling: " + line);
        }

        private static void AddPlainLine(VisualElement into, string text)
        {
            var label = new Label(text);
            label.AddToClassList("tooltip-stats");
            into.Add(label);
        }

        // Rarity palette in warm tones.
        private static Color GetRarityColor(ItemRarity rarity)
        {
            // Rarities not listed here fall back to white.
            switch (rarity)
            {
                case ItemRarity.Common:   return new Color32(0xBE, 0xB4, 0xA2, 0xFF);
                case ItemRarity.Uncommon: return new Color32(0x8C, 0xC8, 0x64, 0xFF);
                case ItemRarity.Rare:     return new Color32(0x6E, 0xA8, 0xE8, 0xFF);
                case ItemRarity.Epic:     return new Color32(0xC4, 0x88, 0xF0, 0xFF);
                case ItemRarity.Legendary:return new Color32(0xF8, 0xB8, 0x50, 0xFF);
                default:                  return Color.white;
            }
        }

        // Durability: warm greens, straw and copper — failure means "worn out", not red-alert.
        private static Color GetDurabilityColor(int durability)
        {
            // Bands are 76–100, 51–75, 26–50, then 25 and below.
            if (durability > 75) return new Color32(0x96, 0xD2, 0x6E, 0xFF);
            if (durability > 50) return new Color32(0xEC, 0xCE, 0x60, 0xFF);
            if (durability > 25) return new Color32(0xF0, 0x96, 0x46, 0xFF);
            return new Color32(0xEC, 0x60, 0x50, 0xFF);
        }

        private static string RarityName(ItemRarity rarity)
        {
            switch (rarity)
            {
                case ItemRarity.Common:   return "Common";
                case ItemRarity.Uncommon: return "Uncommon";
                case ItemRarity.Rare:     return "Rare";
                case ItemRarity.Epic:     return "Epic";
                case ItemRarity.Legendary:return "Legendary";
                default:                  return rarity.ToString();
            }
        }

        private static string TypeName(ItemType type)
        {
            switch (type)
            {
                case ItemType.Equipment: return "Equipment";
                case ItemType.Consumable: return "Consumable";
                case ItemType.Material: return "Material";
                case ItemType.Quest: return "Quest item";
                case ItemType.Container: return "Container";
                case ItemType.Miscellaneous: return "Miscellaneous";
                default: return type.ToString();
            }
        }

        private static string SlotName(EquipmentSlot slot)
        {
            switch (slot)
            {
                case EquipmentSlot.Head:   return "Head";
                case EquipmentSlot.Chest:  return "Chest";
                case EquipmentSlot.Legs:   return "Legs";
                case EquipmentSlot.Boots:  return "Boots";
                case EquipmentSlot.Weapon: return "Weapon";
                case EquipmentSlot.Shield: return "Shield";
                case EquipmentSlot.Back:   return "Back";
                case EquipmentSlot.Amulet: return "Amulet";
                // Both ring slots show the same label.
                case EquipmentSlot.Ring1:
                case EquipmentSlot.Ring2:  return "Ring";
                case EquipmentSlot.Quest:  return "Special";
                default:                   return slot.ToString();
            }
        }
    }
}
