/*
 * Keeps the player's health, mana, stamina, experience, level and point-based attributes, and
 * derives the bar maxima from captured base values plus spent attributes and equipment bonus in
 * RecalculateDerived. Awake captures those bases and registers a save section. OnEnable installs
 * this instance into static hooks (Active, ItemUse, ItemRequirements, EquipLoad), and OnDisable
 * removes only the hooks that still point at it. Update regenerates stamina and mana, retries the
 * equipment hookup, and raises Changed only when a shown value moved. CaptureState and
 * RestoreState move the numbers in and out of saves; a restore before Start stops Start from
 * refilling the bars.
 */
using System;
using Newtonsoft.Json;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.Stats;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Movement;
using UnityEngine;
using UnityEngine.InputSystem;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.QA;
using Assets.Project.Core.Scripts.Haptics;

namespace Assets.Project.Player.Scripts.Stats
{
    /// <summary>
    /// Most state changes end in UpdateHUD, so listeners of Changed see each change. Public fields
    /// written from outside are picked up by the cache comparison in Update.
    /// </summary>
    public class PlayerStats : MonoBehaviour
    {
        /// <summary>The active player's stats (set when one spawns).</summary>
        public static PlayerStats Active { get; private set; }

        // --- Attributes ---------------------------------------------------

        [Header("Attributes")]
        [Tooltip("Pontos distribuídos (sem o bônus do equipamento). Começa com 10 em tudo.")]
        [SerializeField] AttributeValues attributes = AttributeValues.All(10);

        /// <summary>
        /// Filled by GainExperience (3 per level), Rebirth and RestoreAttributes, and spent only by
        /// TryAllocate.
        /// </summary>
        [Tooltip("Pontos ganhos subindo de nível e ainda não distribuídos.")]
        [SerializeField] int unspentPoints;

        public AttributeValues Attributes => attributes;
        /// <summary>
        /// Cached value that only RecalculateDerived refreshes. It is stale until the next
        /// recalculation after the equipment changes, which OnEquipmentChanged triggers.
        /// </summary>
        public AttributeValues EquipmentBonus => _equipmentBonus;
        /// <summary>What everything reads: spent + equipped.</summary>
        public AttributeValues EffectiveAttributes => (attributes + _equipmentBonus).Clamped(1, 999);
        public int UnspentPoints => unspentPoints;

        /// <summary>
        /// After the first RecalculateDerived these three fields hold the derived maxima, not the
        /// inspector values. The inspector values survive only in the _default* fields captured
        /// below.
        /// </summary>
        [Header("Max Values")]
        [Tooltip("Vida máxima com Vitalidade 10. A de agora sai dos atributos (AttributeRules.MaxHealth).")]
        [SerializeField] float maxHealth = 100f;
        [Tooltip("Mana máxima com Inteligência 10.")]
        [SerializeField] float maxMana = 100f;
        [Tooltip("Vigor máximo com Fôlego 10.")]
        [SerializeField] float maxStamina = 100f;

        // Bases de verdade: os valores dos campos antes dos atributos. Capturadas no Awake.
        float _defaultMaxHealth, _defaultMaxMana, _defaultMaxStamina;
        /// <summary>
        /// Guards a one-time capture of the bases. Capturing again after a recalculation would take
        /// a derived maximum as the base and compound the attribute bonus each time.
        /// </summary>
        bool _defaultsCaptured;

        /// <summary>Vida base de verdade do personagem (o campo maxHealth, sem nível nem atributo).</summary>
        public float BaseMaxHealth => _defaultsCaptured ? _defaultMaxHealth : maxHealth;
        /// <summary>
        /// Before capture the field still holds the inspector value, so the fallback returns the
        /// same number the capture would store.
        /// </summary>
        public float BaseMaxMana => _defaultsCaptured ? _defaultMaxMana : maxMana;
        public float BaseMaxStamina => _defaultsCaptured ? _defaultMaxStamina : maxStamina;

        /// <summary>Pontos gastos em atributos (para o Rebirth devolver).</summary>
        public int SpentPoints => Mathf.Max(0, (attributes - AttributeValues.All(10)).Total);

        // --- Peso do equip e Poise (Elden Ring: Stat/Load e poise) --------

        float _equipLoad;   // peso total equipado; atualizado em RecalculateDerived
        /// <summary>
        /// Like _equipLoad, refreshed only by RecalculateDerived; zero without an equipment
        /// container.
        /// </summary>
        float _poise;       // poise total do equip
        public float EquipLoadWeight => _equipLoad;
        /// <summary>
        /// Uses effective attributes, so equipment bonuses to endurance or strength raise the load
        /// limit.
        /// </summary>
        public float MaxEquipLoad => AttributeRules.MaxLoad(EffectiveAttributes.endurance, EffectiveAttributes.strength);
        /// <summary>
        /// Tier compares the cached weight against the live limit; with no equipment the weight is
        /// 0.
        /// </summary>
        public LoadTier LoadTier => EquipLoad.TierFor(_equipLoad, MaxEquipLoad);
        public LoadEffects Load => EquipLoad.EffectsOf(LoadTier);
        public float Poise => _poise;

        /// <summary>Dano de arma dos atributos × o bônus de set (um set pode aumentar o dano de uma categoria de arma).</summary>
        public float ScaleWeaponDamage(float baseDamage, ItemData weapon)
        {
            // Attribute scaling comes first and the armor set multiplier applies to the scaled
            // result, so the two multiply rather than add.
            return WeaponScaling.Scaled(baseDamage, weapon, EffectiveAttributes) * ArmorSetModifiers.Current.WeaponDamageMultiplier(weapon);
        }

        /// <summary>Distribui pontos dos não gastos. Devolve se deu.</summary>
        public bool TryAllocate(AttributeValues allocation)
        {
            // Validates the whole allocation before changing anything, so a rejected call leaves
            // attributes and points untouched.
            int total = 0;
            // Walks indices 0 to 4 cast to CharacterAttribute and reads the same attribute from
            // both value sets.
            for (int i = 0; i < 5; i++)
            {
                CharacterAttribute a = (CharacterAttribute)i;
                int add = allocation[a];
                // Any negative entry, or any attribute that would pass 99, rejects the whole call.
                // Example: strength 98 plus 2 gives 100 and fails.
                if (add < 0 || attributes[a] + add > 99) return false;
                total += add;
            }
            // An all-zero allocation is refused, and so is one costing more than is banked.
            // Example: 5 unspent with 3+3 requested gives 6 > 5, so it fails.
            if (total <= 0 || total > unspentPoints) return false;

            attributes += allocation;
            unspentPoints -= total;
            RecalculateDerived(growCurrent: true); // os pontos novos também enchem o valor atual
            return true;
        }

        /// <summary>Aplica um build de treino pronto: nível e atributos definidos de uma vez.</summary>
        public void ApplyTrainingBuild(int level, AttributeValues build)
        {
            // Level is floored at 1 and XP cleared. Attributes are forced into 10..99 and no
            // points are left to spend.
            currentLevel = Mathf.Max(1, level);
            currentExperience = 0f;
            attributes = build.Clamped(10, 99);
            unspentPoints = 0;
            // No growth here, because Revive right after fills every bar to the new maxima.
            RecalculateDerived(growCurrent: false);
            Revive();
        }

        /// <summary>Devolve todos os pontos gastos. Retorna false se não havia nada para resetar.</summary>
        public bool Rebirth()
        {
            // Read before the reset, since SpentPoints is computed from the current attributes.
            // Example: strength 15 and the rest at 10 gives 5 points back.
            int spent = SpentPoints;
            if (spent <= 0) return false;
            attributes = AttributeValues.All(10);
            unspentPoints += spent;
            // Without growth, current values only clamp down to the lower maxima; they never rise.
            RecalculateDerived(growCurrent: false);
            return true;
        }

        // --- Rebirth pelo item (effect core:rebirth) ------------------------

        /// <summary>
        /// Devolve os pontos gastos para redistribuir. Nível, XP e equipamento ficam;
        /// o char morto não mexe.
        /// Em combate não vale (sem usar o reset para escapar de luta).
        /// </summary>
        bool TryRebirth(ItemData item)
        {
            // Messages appear about 1.6 units above the player, the same height TryConsume uses.
            Vector3 pos = transform.position + Vector3.up * 1.6f;

            // A dead player gets a refusal with no message.
            if (IsDead) return false;

            CombatController combat = GetComponent<CombatController>();
            if (combat != null && combat.IsInBattle)
            {
                FloatingText.ShowText("Can't start over in combat", pos, FloatingTextStyle.Warning);
                return false;
            }

            // Captured before Rebirth runs, because Rebirth resets the attributes and SpentPoints
            // would then read 0 for the message.
            int spent = SpentPoints;
            if (!Rebirth())
            {
                FloatingText.ShowText("No points to redistribute", pos, FloatingTextStyle.Warning);
                return false; // não consome o item
            }

            FloatingText.ShowText($"A fresh start! {spent} points to distribute", pos, FloatingTextStyle.Level);
            return true;
        }

        /// <summary>
        /// Recalcula o teto das barras: equip primeiro (soma no atributo), depois os
        /// atributos. growCurrent=true: o crescimento entra no valor atual,
        /// mas o atual nunca passa do novo máximo.
        /// </summary>
        internal void RecalculateDerived(bool growCurrent)
        {
            // Fallback capture for a call that comes before Awake; otherwise Awake has already set
            // the bases.
            if (!_defaultsCaptured)
            {
                _defaultMaxHealth = maxHealth;
                _defaultMaxMana = maxMana;
                _defaultMaxStamina = maxStamina;
                _defaultsCaptured = true;
            }

            // With no equipment container, bonus, weight and poise all drop to zero, so removing
            // the hookup also removes its effects.
            _equipmentBonus = _equipment != null ? _equipment.AttributeBonus : default;
            _equipLoad = _equipment != null ? _equipment.TotalWeight : 0f;
            _poise = _equipment != null ? _equipment.TotalPoise : 0f;
            // Read after _equipmentBonus is set, so the new maxima already include the fresh gear
            // bonus.
            var eff = EffectiveAttributes;
            float newMaxHealth = AttributeRules.MaxHealth(_defaultMaxHealth, eff.vitality);
            float newMaxMana = AttributeRules.MaxMana(_defaultMaxMana, eff.intelligence);
            float newMaxStamina = AttributeRules.MaxStamina(_defaultMaxStamina, eff.endurance);

            // Primeiro cresce o valor atual, clamp só depois.
            if (growCurrent && !IsDead) currentHealth += Mathf.Max(0f, newMaxHealth - maxHealth);
            // Mana and stamina grow even while dead; only health skips growth when dead.
            if (growCurrent) currentMana += Mathf.Max(0f, newMaxMana - maxMana);
            if (growCurrent) currentStamina += Mathf.Max(0f, newMaxStamina - maxStamina);

            // The growth above measures against the old maxima still in the fields, so the fields
            // are overwritten only here. Example: max health 100 becoming 110 with current 80
            // gives 90 with growth and stays 80 without it.
            maxHealth = newMaxHealth;
            maxMana = newMaxMana;
            maxStamina = newMaxStamina;
            // A shrinking max pulls current down. Example: new max 90 with current 95 gives 90.
            currentHealth = Mathf.Clamp(currentHealth, 0f, maxHealth);
            currentMana = Mathf.Clamp(currentMana, 0f, maxMana);
            currentStamina = Mathf.Clamp(currentStamina, 0f, maxStamina);
            UpdateHUD();
        }

        /// <summary>Start do personagem: atributos na base (sem pontos).</summary>
        void ResetAttributes()
        {
            // Base of 10 in every attribute with no banked points. SpentPoints measures from this
            // same base.
            attributes = AttributeValues.All(10);
            unspentPoints = 0;
        }

        void RestoreAttributes(State state)
        {
            // A version of 0 or less marks a save written before attributes were stored. Such a
            // player is reset to base and gets the points for their level, which RestoreState sets
            // before calling this.
            if (state.attributesVersion <= 0)
            {
                // Save antigo: devolve os pontos do nível para distribuir.
                attributes = AttributeValues.All(10);
                unspentPoints = AttributeRules.PointsForLevel(currentLevel);
                return;
            }
            // Saved attributes are forced into 10..99 and a negative point bank becomes 0.
            attributes = state.attributes.Clamped(10, 99);
            unspentPoints = Mathf.Max(0, state.unspentPoints);
        }

        // --- Equipment ------------------------------------------------------

        EquipmentContainer _equipment;
        AttributeValues _equipmentBonus;

        /// <summary>Conecta ao equip do InventoryManager (quando ele existe na cena).</summary>
        void HookEquipment()
        {
            // Equip desabilitado globalmente chega aqui como null.
            EquipmentContainer equipment = InventoryManager.Instance != null ? InventoryManager.Instance.Equipment : null;
            // A missing container, or the one already hooked, returns early. That lets Update,
            // Start and OnEnable call this repeatedly with a single subscription.
            if (equipment == null || equipment == _equipment) return;

            // Drops the handler from any previous container before switching, so an old container
            // cannot keep triggering recalculations.
            UnhookEquipment();
            _equipment = equipment;
            _equipment.OnEquipmentChanged += OnEquipmentChanged;
            // Recalculates at once so the new container's bonus, weight and poise apply without
            // waiting for its first change event.
            RecalculateDerived(growCurrent: false);
        }

        void UnhookEquipment()
        {
            // Unsubscribing and nulling together lets Update retry HookEquipment on a later frame.
            if (_equipment != null) _equipment.OnEquipmentChanged -= OnEquipmentChanged;
            _equipment = null;
        }

        /// <summary>
        /// Gear changes never grow current values; they can only clamp them when a maximum falls.
        /// </summary>
        void OnEquipmentChanged() => RecalculateDerived(growCurrent: false);

        // --- Regen / consume rates ----------------------------------------

        [Header("Regeneration Rates")]
        [Tooltip("Segundos para a stamina ir de vazia a cheia. Elden Ring: ~45 por segundo numa barra de ~100, uns 2 s. É fração da barra (não valor fixo) porque a barra cresce a cada nível.")]
        [SerializeField, Min(0.1f)] float staminaRefillTime = 2.2f;
        /// <summary>
        /// Base mana per second, scaled by ManaRegenPerSecond.
        /// </summary>
        [SerializeField] float manaRegenRate = 10f;

        [Header("Costs")]
        [SerializeField] float sprintStaminaCost = 30f;
        [SerializeField] float jumpStaminaCost = 5f;

        [Header("Stamina Regen Tuning")]
        [Tooltip("Segundos depois do último gasto (rolar, pular, parar de correr) até a stamina começar a voltar. Golpe e defesa pausam a volta à parte (CombatController).")]
        [SerializeField, Min(0f)] float staminaRegenDelay = 0.35f;
        [Tooltip("Espera a mais quando a stamina zera.")]
        [SerializeField, Min(0f)] float staminaExhaustedDelay = 0.4f;
        [Tooltip("Zerada, a stamina precisa voltar até aqui para correr, rolar, pular e golpear de novo.")]
        [SerializeField, Min(0f)] float staminaRecoveryThreshold = 5f;

        public float SprintStaminaCost => sprintStaminaCost;
        public float JumpStaminaCost => jumpStaminaCost;
        /// <summary>
        /// Raised only when TakeDamage takes a living player to 0. Later hits return early, so it
        /// fires once per death.
        /// </summary>
        public event Action Died;
        /// <summary>
        /// When set, a lethal hit leaves 1 health and calls this instead of Died.
        /// </summary>
        public Action TrainingDefeated { get; set; }
        /// <summary>
        /// Derived from health, so any path that sets health to 0 counts as death.
        /// </summary>
        public bool IsDead => currentHealth <= 0;
        public float CurrentHealth => currentHealth;
        public float MaxHealth => maxHealth;
        public float CurrentMana => currentMana;
        public float MaxMana => maxMana;
        public float CurrentExperience => currentExperience;
        public event Action<PlayerStats> Changed;

        [SerializeField] public float currentHealth;
        [SerializeField] public float currentMana;
        [SerializeField] public float currentStamina;

        [SerializeField] public float currentExperience;
        /// <summary>
        /// Kept between 1 and 30; GainExperience stops at 30.
        /// </summary>
        [SerializeField] public int currentLevel = 1;

        /// <summary>
        /// Start of the regen delay, set by SpendStamina and by pausing regen.
        /// </summary>
        float lastStaminaSpendTime;
        /// <summary>
        /// Set when stamina hits 0 and cleared only once stamina climbs back to the recovery
        /// threshold. Sprint and jump checks read it.
        /// </summary>
        bool staminaExhausted;
        bool staminaRegenPaused;

        PlayerSaveSection _saveSection;
        /// <summary>
        /// Set by RestoreState and ResetToDefault so Start keeps those values instead of refilling
        /// the bars.
        /// </summary>
        bool _restoredFromSave;
        /// <summary>
        /// Both bus subscriptions are disposed in OnDisable, so the lambda for adventure XP needs
        /// no stored delegate.
        /// </summary>
        IDisposable _killSubscription;
        IDisposable _adventureSubscription;
        ThirdPersonController _movement;
        /// <summary>
        /// Starts at negative infinity, so mana regen has no initial delay.
        /// </summary>
        float _lastManaSpend = float.NegativeInfinity;

        // HUD change tracking: UpdateHUD caches the shown values and Update
        // only fires it when one moved. Every state mutation already funnels
        // through UpdateHUD.
        Vector4 _shownCurrent;
        Vector3 _shownMax;
        int _shownLevel;
        bool _shownExhausted;

        PlayerFrost _frost;

        void Awake()
        {
            // GetComponent-guarded AddComponent: the gameplay components are
            // added when the player object doesn't already carry them.
            if (GetComponent<PlayerDeath>() == null) gameObject.AddComponent<PlayerDeath>();
            if (GetComponent<PlayerHeartbeat>() == null) gameObject.AddComponent<PlayerHeartbeat>();
            if (GetComponent<PlayerPoison>() == null) gameObject.AddComponent<PlayerPoison>();
            // Kept in a field because FrostFactor reads it each frame for stamina regen.
            _frost = GetComponent<PlayerFrost>();
            if (_frost == null) _frost = gameObject.AddComponent<PlayerFrost>();

            // Os campos serializados viram as bases antes dos atributos.
            _defaultMaxHealth = maxHealth;
            _defaultMaxMana = maxMana;
            _defaultMaxStamina = maxStamina;
            _defaultsCaptured = true;

            // Base attributes are set before the first recalculation, so the initial maxima come
            // from attributes of 10 and whatever equipment is hooked.
            ResetAttributes();
            RecalculateDerived(growCurrent: false);
            // The save section lives from Awake to OnDestroy, not enable to disable, so a disabled
            // player is still saved.
            _saveSection = new PlayerSaveSection(this);
            SaveService.Register(_saveSection);
        }

        void OnEnable()
        {
            _killSubscription = EventBus.Subscribe<EnemyKilledEvent>(OnEnemyKilled);
            // Assigns global hooks; the most recently enabled PlayerStats owns them.
            ItemUse.Consumer = TryConsume;
            ItemUse.ConsumerCheck = CanConsume;
            ItemUse.RegisterEffect(RebirthEffectId, TryRebirth);
            HookEquipment();
            Active = this;
            // Item requirements are checked against PersonalAttributes, which excludes the
            // equipment bonus.
            ItemRequirements.AttributesProvider = PersonalAttributes;
            _movement = GetComponent<ThirdPersonController>();
            _adventureSubscription = EventBus.Subscribe<AdventureExperienceEvent>(e => GainExperience(e.Amount));
            // Assigned as a method group so OnDisable can compare it against the same method and
            // instance.
            EquipLoad.Hero = HeroLoadTier;
        }

        LoadTier HeroLoadTier() => LoadTier; // método (não lambda) para o Unsubscribe bater referência

        void OnDisable()
        {
            _killSubscription?.Dispose();
            _killSubscription = null;
            _adventureSubscription?.Dispose();
            _adventureSubscription = null;
            // Each hook is cleared only if it still points at this instance. Delegate equality
            // compares both target and method, so another player that took over keeps its hooks.
            if (ItemRequirements.AttributesProvider == (Func<AttributeValues>)PersonalAttributes)
                ItemRequirements.AttributesProvider = null;
            if (ItemUse.Consumer == (Func<ItemData, bool>)TryConsume) ItemUse.Consumer = null;
            if (ItemUse.ConsumerCheck == (Func<ItemData, bool>)CanConsume) ItemUse.ConsumerCheck = null;
            ItemUse.UnregisterEffect(RebirthEffectId, TryRebirth);
            UnhookEquipment();
            if (Active == this) Active = null;
            // A neutral Light tier stays in place while no player is active.
            if (EquipLoad.Hero == (Func<LoadTier>)HeroLoadTier) EquipLoad.Hero = () => LoadTier.Light; // sem Player na cena, peso neutro
        }

        void OnDestroy()
        {
            // Guards against unregistering twice.
            if (_saveSection == null) return;
            SaveService.Unregister(_saveSection);
            _saveSection = null;
        }

        // InputActions (PlayerInput/Broadcast) entregam "UseItem" como método
        // OnUseItem(InputValue). Consome a POÇÃO selecionada da pouch no Item Wheel.
        public void OnUseItem(InputValue value)
        {
            // Only the press acts, not the release. Nothing happens without an inventory.
            if (!value.isPressed || InventoryManager.Instance == null) return;
            var im = InventoryManager.Instance;
            ItemUse.Request(im.PotionPouch, im.SelectedPotionIndex);
        }

        void Start()
        {
            // Negative infinity means stamina regen is not delayed at the start.
            lastStaminaSpendTime = Mathf.NegativeInfinity;

            // Retried here because the inventory may appear after Awake and OnEnable ran.
            HookEquipment();
            RecalculateDerived(growCurrent: false);

            // A fresh spawn fills the bars and clears XP. A restored or reset player keeps the
            // values it was given.
            if (!_restoredFromSave)
            {
                currentHealth = maxHealth;
                currentMana = maxMana;
                currentStamina = maxStamina;
                currentExperience = 0f;
            }

            UpdateHUD();
        }

        /// <summary>
        /// Returns the spent attributes only, so gear that grants attributes cannot satisfy an
        /// item's requirements.
        /// </summary>
        AttributeValues PersonalAttributes() => Attributes;

        void Update()
        {
            // O InventoryManager Instance pode aparecer depois do Awake.
            if (_equipment == null) HookEquipment();

            // Stamina regen com delay depois do último gasto.
            // RegenPaused trava a volta enquanto o char ataca ou defende.
            if (!staminaRegenPaused && currentStamina < maxStamina)
            {
                // Exhaustion adds extra wait. With the defaults that is 0.35 + 0.4 = 0.75 s
                // instead of 0.35 s.
                float delay = staminaRegenDelay + (staminaExhausted ? staminaExhaustedDelay : 0f);
                if (Time.time >= lastStaminaSpendTime + delay)
                {
                    // Scaled by frame time. Example: max 100 over 2.2 s is about 45.5 per second
                    // before load, frost and set multipliers.
                    currentStamina += StaminaRegenPerSecond * Time.deltaTime;
                    currentStamina = Mathf.Min(currentStamina, maxStamina);
                }
            }

            // Run each frame so exhaustion clears as soon as regen reaches the threshold.
            UpdateStaminaExhaustion();

            // Mana waits 1.5 s after the last nonzero spend and does not regenerate while dead.
            if (!IsDead && currentMana < maxMana && Time.time >= _lastManaSpend + 1.5f)
            {
                currentMana += ManaRegenPerSecond * Time.deltaTime;
                currentMana = Mathf.Min(currentMana, maxMana);
            }

            // fire only on an actual shown-value change (see cache fields up top)
            if (_shownCurrent != new Vector4(currentHealth, currentMana, currentStamina, currentExperience)
                || _shownMax != new Vector3(maxHealth, maxMana, maxStamina)
                || _shownLevel != currentLevel
                || _shownExhausted != staminaExhausted)
                UpdateHUD();
        }

        public void TakeDamage(float amount)
        {
            // Zero or negative damage, or damage to a dead player, changes nothing and raises no
            // events.
            if (IsDead || amount <= 0f) return;
            // Invulnerability on the combat component (for example during a dodge) blocks the hit
            // entirely.
            if (TryGetComponent<CombatController>(out var combat) && combat.IsInvulnerable) return;

            // Lethal means the hit is at least the current health. Example: 20 health taking 20
            // stays at 1 in training.
            if (TrainingDefeated != null && amount >= currentHealth)
            {
                // Cenário de treino não tem tela/respawn de morte: fica com 1.
                currentHealth = 1f;
                TrainingDefeated();
                UpdateHUD();
                return;
            }

            // Health is floored at 0 so IsDead turns true exactly at zero.
            currentHealth -= amount;
            currentHealth = Mathf.Max(currentHealth, 0f);
            // Logs every non-lethal and lethal normal hit with the resulting health.
            QaAudit.Record("player_damage", new { amount, health = currentHealth });
            UpdateHUD();

            // Died fires after the HUD update, so listeners already see health 0.
            if (IsDead)
            {
                Died?.Invoke();
            }
        }

        public void Revive()
        {
            // Refills every bar and clears exhaustion and the regen pause. Level, XP and
            // attributes stay.
            currentHealth = maxHealth;
            currentMana = maxMana;
            currentStamina = maxStamina;
            staminaExhausted = false;
            staminaRegenPaused = false;
            // Negative infinity lets stamina regen start without delay.
            lastStaminaSpendTime = float.NegativeInfinity;
            UpdateHUD();
        }

        // --- Items: consumíveis --------------------------------------------

        /// <summary>Consome um item que restaura vida/mana (ItemUse.Consumer).</summary>
        public bool TryConsume(ItemData item)
        {
            // CanConsume also shows the warning text when the item would do nothing.
            if (!CanConsume(item)) return false;

            // só restaura até o máximo
            float health = item.healthRestore > 0 ? Mathf.Min(item.healthRestore, maxHealth - currentHealth) : 0f;
            // Restores are capped at the missing amount. Example: restore 50 with health 80/100
            // adds 20 and shows "+20 Health".
            float mana = item.manaRestore > 0 ? Mathf.Min(item.manaRestore, maxMana - currentMana) : 0f;
            currentHealth += health;
            currentMana += mana;
            UpdateHUD();

            // Both texts share one position, one for each restored bar.
            Vector3 pos = transform.position + Vector3.up * 1.6f;
            if (health > 0f)
                FloatingText.ShowText($"+{Mathf.CeilToInt(health)} Health", pos, FloatingTextStyle.Healing);
            if (mana > 0f)
                FloatingText.ShowText($"+{Mathf.CeilToInt(mana)} Mana", pos, FloatingTextStyle.Healing);
            return true;
        }

        /// <summary>Se o item teria efeito agora (ItemUse.ConsumerCheck). Avisa quando não tem.</summary>
        public bool CanConsume(ItemData item)
        {
            // A null item or a dead player never consumes, and no message is shown.
            if (item == null || IsDead) return false;

            bool restoresHealth = item.healthRestore > 0 && currentHealth < maxHealth;
            bool restoresMana = item.manaRestore > 0 && currentMana < maxMana;
            // The item is usable if either bar can gain, so a mixed potion works when only one bar
            // is missing.
            if (restoresHealth | restoresMana) return true;

            // Health takes precedence in the message. A full player using an item that restores
            // both sees "Health full".
            string message = item.healthRestore > 0 ? "Health full" : item.manaRestore > 0 ? "Mana full" : "No effect";
            FloatingText.ShowText(message, transform.position + Vector3.up * 1.6f, FloatingTextStyle.Warning);
            return false;
        }

        public bool CanCastSpell(float manaCost)
        {
            // Only checks; nothing is spent and the regen timer stays as it is.
            return currentMana >= manaCost;
        }

        public bool TrySpendMana(float amount)
        {
            // NaN, infinite, negative or unaffordable costs are refused before SpendMana runs.
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount < 0f || currentMana < amount)
                return false;
            SpendMana(amount);
            return true;
        }

        public void SpendMana(float amount)
        {
            // An unaffordable cost is skipped silently. A zero cost leaves the regen timer
            // untouched.
            if (currentMana >= amount)
            {
                currentMana -= amount;
                if (amount > 0f) _lastManaSpend = Time.time;
                UpdateHUD();
            }
        }

        public void SpendStamina(float amount)
        {
            // Empty stamina or a non-positive cost changes nothing, not even the regen timer.
            if (amount <= 0f || currentStamina <= 0f)
            {
                return;
            }

            // An overspend drains to 0 instead of refusing. Example: 10 stamina with a cost of 30
            // gives 0 and exhaustion.
            if (currentStamina >= amount)
            {
                currentStamina -= amount;
            }
            else
            {
                currentStamina = 0f;
            }

            currentStamina = Mathf.Max(currentStamina, 0f);
            // Every real spend restarts the regen delay.
            lastStaminaSpendTime = Time.time;
            if (currentStamina <= 0f)
            {
                staminaExhausted = true;
            }
            UpdateHUD();
        }

        public void RestoreStamina(float amount)
        {
            // Dead players and non-positive amounts are ignored.
            if (amount <= 0f || IsDead) return;

            currentStamina = Mathf.Min(maxStamina, currentStamina + amount);
            // A restore past the threshold can clear exhaustion at once.
            UpdateStaminaExhaustion();
            UpdateHUD();
        }

        public void GainExperience(float amount)
        {
            // Bad or non-positive amounts are ignored, and nothing is gained at level 30.
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f || currentLevel >= 30)
            {
                return;
            }

            int initialLevel = currentLevel;
            currentExperience += amount;

            // The loop handles several level-ups from one gain. Example: level 1 with 0 XP gaining
            // 250 passes 100 and then 100 more, ending at level 3 with 50 XP of the 200 needed
            // next, plus 6 points.
            while (currentLevel < 30 && currentExperience >= ExperienceToNextLevel(currentLevel))
            {
                currentExperience -= ExperienceToNextLevel(currentLevel);
                currentLevel++;
                // Atributos viram pontos para distribuir (3 por nível).
                unspentPoints += 3;
                // Refills to the current maxima. Levels do not raise maxima here; only spent
                // points do that through TryAllocate.
                if (!IsDead) currentHealth = maxHealth;
                currentMana = maxMana;
                currentStamina = maxStamina;
            }

            // XP is kept at 0 at the cap so no progress bar shows beyond level 30.
            if (currentLevel == 30)
            {
                currentExperience = 0f;
            }

            UpdateStaminaExhaustion();
            UpdateHUD();

            // Event, sound and rumble fire once per call even when several levels were gained.
            if (currentLevel != initialLevel)
            {
                EventBus.Publish(new PlayerLevelUpEvent(initialLevel, currentLevel));
                Sfx.Play2D("core:level_up", 1f);
                Rumble.Play(Rumble.LevelUp);
            }
        }

        public void OnEnemyKilled(EnemyKilledEvent killed)
        {
            if (killed.Experience <= 0f || currentLevel >= 30)
                return;

            // The campaign factor scales the XP, and the floating text shows that scaled amount
            // rounded.
            float effectiveExperience = killed.Experience * CampaignProgress.RepeatedExperienceFactor(currentLevel);
            int initialLevel = currentLevel;
            GainExperience(effectiveExperience);
            FloatingText.ShowText(
                $"+{Mathf.RoundToInt(effectiveExperience)} XP",
                killed.Position + Vector3.up * 1.1f,
                FloatingTextStyle.Experience);
            if (currentLevel > initialLevel)
            {
                FloatingText.ShowText(
                    $"Level {currentLevel}!",
                    transform.position + Vector3.up * 1.4f,
                    FloatingTextStyle.Level);
                // Matches the 3 points per level in GainExperience. Example: two levels show "+6
                // attribute points".
                int bonus = (currentLevel - initialLevel) * 3;
                FloatingText.ShowText(
                    $"+{bonus} attribute points",
                    transform.position + Vector3.up * 1.9f,
                    FloatingTextStyle.Warning);
            }
        }

        /// <summary>
        /// Also requires the load tier to allow sprinting. An exhausted player cannot sprint even
        /// with stamina above 0.
        /// </summary>
        public bool CanSprint() => currentStamina > 0f && !staminaExhausted && Load.CanSprint;

        public bool CanJump() => currentStamina > 0f && !staminaExhausted && Load.CanJump;

        public float CurrentStamina => currentStamina;
        public float MaxStamina => maxStamina;

        /// <summary>XP cumulativo para atingir o nível (curva cúbica, em centenas).</summary>
        public static long ExperienceForLevel(int level)
        {
            // Levels below 1 count as 1. Integer division by 6 happens before the ×100. Levels 1
            // to 6 give 0, 100, 200, 400, 800 and 1500 cumulative.
            long n = Mathf.Max(1, level);
            long cubic = ((n - 6L) * n + 17L) * n - 12L;
            return cubic > 0L ? cubic / 6L * 100L : 0L;
        }

        public static long ExperienceToNextLevel(int level)
        {
            int n = Mathf.Max(1, level);
            // The gap between consecutive cumulative totals. Example: level 3 needs 400 − 200 =
            // 200.
            return ExperienceForLevel(n + 1) - ExperienceForLevel(n);
        }

        /// <summary>Stamina/segundo: maxStamina cobre o refil em staminaRefillTime (Elden 2.2 s), modulado pelo peso.</summary>
        public float StaminaRegenPerSecond =>
            maxStamina / Mathf.Max(0.1f, staminaRefillTime) * Load.StaminaRegen
            * FrostFactor(f => f.StaminaRegenFactor) * ArmorSetModifiers.Current.StaminaRegenMultiplier;

        public PlayerFrost Frost => _frost;
        /// <summary>
        /// Without a frost component the factor is 1, so regen is unaffected.
        /// </summary>
        float FrostFactor(Func<PlayerFrost, float> pick) => _frost != null ? pick(_frost) : 1f;
        /// <summary>
        /// Combat cuts mana regen to 20%. Example: 10 per second becomes 2.
        /// </summary>
        public float ManaRegenPerSecond =>
            manaRegenRate * ArmorSetModifiers.Current.ManaRegenMultiplier * (_movement != null && _movement.InCombat ? 0.2f : 1f);
        public int CurrentLevel => currentLevel;
        public bool IsStaminaExhausted => staminaExhausted;

        void UpdateStaminaExhaustion()
        {
            if (currentStamina <= 0f)
            {
                staminaExhausted = true;
                return;
            }

            // The threshold is capped at max stamina, so a bar smaller than the threshold can
            // still recover when full.
            if (staminaExhausted && currentStamina >= Mathf.Min(staminaRecoveryThreshold, maxStamina))
            {
                staminaExhausted = false;
            }
        }

        public void SetStaminaRegenPaused(bool paused)
        {
            // Repeating the same state does nothing, so the timestamp is not reset by repeated
            // calls.
            if (staminaRegenPaused == paused) return;
            staminaRegenPaused = paused;
            // The delay counts from the start of the pause; after a pause longer than the delay,
            // regen resumes as soon as the pause ends.
            if (paused) lastStaminaSpendTime = Time.time;
        }

        /// <summary>
        /// Maxima are written to the save, but RestoreState ignores them and derives fresh ones.
        /// </summary>
        public State CaptureState()
        {
            return new State
            {
                maxHealth = maxHealth,
                maxMana = maxMana,
                maxStamina = maxStamina,
                health = currentHealth,
                mana = currentMana,
                stamina = currentStamina,
                experience = currentExperience,
                level = currentLevel,
                attributes = attributes,
                unspentPoints = unspentPoints,
                attributesVersion = AttributesSaveVersion
            };
        }

        public void ResetToDefault()
        {
            // Fallback capture so the recalculation below uses proper bases even before Awake.
            if (!_defaultsCaptured)
            {
                _defaultMaxHealth = maxHealth;
                _defaultMaxMana = maxMana;
                _defaultMaxStamina = maxStamina;
                _defaultsCaptured = true;
            }

            ResetAttributes();
            RecalculateDerived(growCurrent: false);
            currentHealth = maxHealth;
            currentMana = maxMana;
            currentStamina = maxStamina;
            currentExperience = 0f;
            currentLevel = 1;
            staminaExhausted = false;
            staminaRegenPaused = false;
            lastStaminaSpendTime = Mathf.NegativeInfinity;
            // Marks the values as set so a later Start does not overwrite them.
            _restoredFromSave = true;
            UpdateHUD();
        }

        // restore from savegame
        public void RestoreState(State state)
        {
            // Os máximos são recalculados da base e dos atributos, não lidos do save.
            currentLevel = Mathf.Max(1, state.level);
            // Level is already set because old saves turn the level into points here.
            RestoreAttributes(state);
            // Recalculated first so the saved values clamp against maxima derived from the
            // restored attributes.
            RecalculateDerived(growCurrent: false);
            currentHealth = Mathf.Clamp(state.health, 0f, maxHealth);
            currentMana = Mathf.Clamp(state.mana, 0f, maxMana);
            currentStamina = Mathf.Clamp(state.stamina, 0f, maxStamina);
            // Experience is not checked against the level's requirement; negative values become 0.
            currentExperience = Mathf.Max(0f, state.experience);
            // Cleared even if stamina is 0; the next Update sets it again through
            // UpdateStaminaExhaustion.
            staminaExhausted = false;
            _restoredFromSave = true;
            UpdateHUD();
        }

        /// <summary>
        /// Stores the shown values before raising Changed, so the Update comparison stays quiet
        /// until something moves.
        /// </summary>
        void UpdateHUD()
        {
            _shownCurrent = new Vector4(currentHealth, currentMana, currentStamina, currentExperience);
            _shownMax = new Vector3(maxHealth, maxMana, maxStamina);
            _shownLevel = currentLevel;
            _shownExhausted = staminaExhausted;
            Changed?.Invoke(this);
        }


        [Serializable]
        public struct State
        {
            public float maxHealth;
            public float maxMana;
            public float maxStamina;
            public float health;
            public float mana;
            public float stamina;
            public float experience;
            public int level;
            public AttributeValues attributes;
            public int unspentPoints;
            public int attributesVersion;
        }

        /// <summary>
        /// Stamped into each captured State; RestoreAttributes treats a version of 0 or less as a
        /// save without attributes.
        /// </summary>
        internal const int AttributesSaveVersion = 1; // v1: atributos + pontos no save
        public const string RebirthEffectId = "core:rebirth";
    }
}
