/*
 * Runs the player's bow and staff attacks in two steps. Prepare or PrepareCritical checks the
 * main-hand weapon, resolves a spell for staffs and wands, checks mana or arrows, and stores the
 * weapon, spell, attack and mastery credit. Launch or LaunchCritical then pays the cost, works out
 * damage and spawns projectiles; Cancel clears the stored state. Launch sends Rain patterns to a
 * RangedStrike, Nova patterns to the static Burst around the player, and every other pattern to a
 * fan of projectiles through Shoot. Targets come from aiming, then lock-on, then an assist target,
 * then straight ahead. Spell cycling input and a HUD message that expires on its own are handled
 * here as well.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Haptics;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.Player.Scripts.Equipment;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using Audio = Assets.Project.Core.Scripts.Audio;
using GameState = Assets.Project.Core.Scripts.GameState;

namespace Assets.Project.Player.Scripts.Combat
{
/// <summary>
/// _aim and _spells are used without null checks, in TargetPoint, Shoot, Resolve and Cycle, so they
/// are required here. The other components Awake looks up are optional.
/// </summary>
[RequireComponent(typeof(RangedAimController), typeof(PlayerSpellbook))]
public class RangedWeaponController : MonoBehaviour
{
    PlayerStats _stats;
    PlayerSpellbook _spells;
    RangedAimController _aim;
    PlayerEquipment _equipment;
    ThirdPersonController _movement;
    CombatComboEffects _effects;
    /// <summary>
    /// Written by Prepare or PrepareCritical and cleared by Cancel. The launch methods fire only
    /// while the main-hand item is still this one and the attack passed in is _preparedAttack.
    /// </summary>
    Item _preparedWeapon;
    SpellDefinition _preparedSpell;
    AttackData _preparedAttack;
    /// <summary>
    /// Captured at prepare time and handed to every projectile, strike and burst, so that hits
    /// credit the weapon that was drawn.
    /// </summary>
    Action<IDamageable> _masteryCredit;
    Transform _assistTarget;
    /// <summary>
    /// Counts releases since the last prepare. Launch allows up to max(1, hitCount) of them, and
    /// LaunchCritical allows only one.
    /// </summary>
    int _launches;
    /// <summary>
    /// Nova's overlap buffer. A blast considers at most 32 enemy colliders, and any further
    /// overlaps are not returned.
    /// </summary>
    readonly Collider[] _novaHits = new Collider[32];
    /// <summary>
    /// Lets Burst damage an enemy with several colliders only once.
    /// </summary>
    readonly HashSet<IDamageable> _novaDamaged = new HashSet<IDamageable>();
    static readonly Color ArrowColor = new Color(1f, 0.8f, 0.4f);
    /// <summary>
    /// Random roll passed to ArmorSetModifiers.ArrowsSpent when working out how many arrows a shot
    /// consumes.
    /// </summary>
    static readonly Func<float> ArrowRoll = () => UnityEngine.Random.value;


    public bool PrepareCritical(AttackData attack, bool heavy)
    {
        ItemData data = Weapon != null ? Weapon.data : null;
        if (data == null) return false;
        // Cancel runs only once a weapon is known. With an empty main hand the earlier preparation
        // stays as it was, while every later refusal leaves nothing prepared.
        Cancel();
        // Only staffs and wands resolve a spell, and for them a missing spell refuses. Other
        // weapons fire the item's own projectile prefab.
        SpellDefinition spell = data.weaponCategory == WeaponCategory.StaffWand ? _spells.Resolve(data, heavy) : null;
        GameObject proj = spell?.projectilePrefab ?? data.projectilePrefab;
        if (proj == null || (data.weaponCategory == WeaponCategory.StaffWand && spell == null)) return false;
        if (spell != null)
        {
            // The critical cost is the spell's base cost adjusted by armor sets. Unlike Prepare,
            // it does not apply the attack's mana multiplier.
            if (_stats == null || _stats.CurrentMana < ArmorSetModifiers.Current.SpellCost(spell.manaCost))
            {
                ShowMessage("Not enough mana.");
                return false;
            }
        }
        else if (Arrows < 1)
        {
            ShowMessage("No arrows in your pockets or backpack.");
            return false;
        }
        _preparedWeapon = Weapon;
        _preparedSpell = spell;
        _preparedAttack = attack;
        _launches = 0;
        _masteryCredit = GetComponent<PlayerMastery>()?.CreditForCurrentWeapon();
        Audio.Sfx.Play(spell == null ? "core:bow_draw" : "core:spell_charge", transform.position);
        Visual?.Prepare(spell != null ? spell.color : ArrowColor, spell == null, 0f);
        return true;
    }


    /// <summary>
    /// Fires a single projectile at the critical target. Mana or arrows are paid here, and
    /// _launches blocks a second release until the next prepare.
    /// </summary>
    public void LaunchCritical(AttackData attack, ICriticalTarget target, float damage, float knockback)
    {
        if (_preparedWeapon == null || Weapon != _preparedWeapon || attack != _preparedAttack
            || _launches > 0 || target == null) return;
        ItemData data = _preparedWeapon.data;
        SpellDefinition spell = _preparedSpell;
        ArmorSetModifiers sets = ArmorSetModifiers.Current;
        List<Item> arrowUses = new List<Item>();
        if (spell != null)
        {
            // Mana is taken at release. If it has run out since preparing, nothing fires and no
            // message is shown.
            if (!_stats.TrySpendMana(sets.SpellCost(spell.manaCost))) return;
            // Example: damage 40, spell multiplier 1.5 and set multiplier 1 give 60.
            damage *= spell.damageMultiplier * sets.SpellDamageMultiplier;
        }
        else
        {
            // One arrow is nominally used. If ArrowsSpent reports zero lost, nothing is taken from
            // the inventory and arrowUses stays empty.
            int arrowsLost = sets.ArrowsSpent(1, ArrowRoll);
            if (Arrows < 1 || (arrowsLost > 0 && !RangedAmmunition.TryConsumeRecoverable(
                RangedAmmunition.Carried(InventoryManager.Instance), data.ammunitionId, arrowsLost, out arrowUses))) return;
            damage *= sets.ArrowDamageMultiplier;
        }
        // Incremented only after the cost is paid, so a failed payment leaves the preparation
        // available for another attempt.
        _launches++;
        Collider col = target.transform.GetComponentInChildren<Collider>();
        // Aims at the centre of the target's first child collider, or 0.5 above its pivot when it
        // has none.
        Vector3 point = col != null ? col.bounds.center : target.transform.position + Vector3.up * 0.5f;
        Vector3 origin = Visual != null ? Visual.MuzzlePosition
            : transform.position + Vector3.up * 0.55f;
        Vector3 dir = (point - origin).normalized;
        // Replaces a near-zero direction, which occurs when the target point sits on the muzzle
        // and LookRotation cannot use it.
        if (dir.sqrMagnitude < 0.001f) dir = transform.forward;
        RangedProjectile projectile = UnityEngine.Object.Instantiate(
            spell?.projectilePrefab ?? data.projectilePrefab,
            origin, Quaternion.LookRotation(dir)).GetComponent<RangedProjectile>();
        projectile.SetDamageCredit(_masteryCredit);
        projectile.SetRecoverableAmmunition(arrowUses);
        // Spells get 2.2 where arrows get 1, both for the critical-target setting and for the
        // scale below.
        projectile.SetCriticalTarget(target, spell == null ? 1f : 2.2f);
        projectile.SetScale(spell == null ? 1.2f : 2.2f);
        // Speed is floored at 24. For example, a spell of speed 12 flies at 24.
        projectile.Fire(transform, dir, Mathf.Max(24f, spell != null ? spell.speed : data.projectileSpeed), 6f,
            damage, knockback, 0f, spell?.impactSound ?? "core:arrow_impact");
        projectile.CheckMuzzleObstruction(transform.position + Vector3.up * 0.5f, origin);
        Audio.Sfx.Play(spell?.castSound ?? "core:bow_heavy", origin);
        // Wear is applied once per critical release. A break is announced, but the projectile has
        // already been fired.
        if (WeaponForging.Wear(_preparedWeapon, out bool broke))
        {
            InventoryManager.Instance.Equipment.NotifyItemChanged();
            if (broke) CombatController.AnnounceBrokenWeapon(transform.position);
        }
        Visual?.Release();
    }


    public float AttackMoveFactor
    {
        get
        {
            // Returns 0.3 for staffs and wands and 0.45 for other weapons while a shot is
            // prepared. It returns 1 when nothing is prepared or after Cancel.
            if (_preparedWeapon == null) return 1f;
            return _preparedWeapon.data.weaponCategory == WeaponCategory.StaffWand ? 0.3f : 0.45f;
        }
    }


    /// <summary>
    /// Read fresh on every access. It is null when there is no inventory, no equipment or an empty
    /// main hand.
    /// </summary>
    public Item Weapon => InventoryManager.Instance?.Equipment?.GetEquippedItem(EquipmentSlot.MainHand);
    public bool IsRanged => Weapon?.data?.IsRangedWeapon ?? false;
    public RangedAimController Aim => _aim;
    public string Message { get; private set; }
    public int Arrows
    {
        get
        {
            // Sums carried ammunition matching the weapon's ammunitionId across the inventories
            // RangedAmmunition counts. It is 0 without a weapon.
            return Weapon?.data == null ? 0
                : RangedAmmunition.CountCarried(InventoryManager.Instance, Weapon.data.ammunitionId);
        }
    }
    public SpellDefinition Spell(bool heavy) => _spells.Resolve(Weapon?.data, heavy);


    void Awake()
    {
        _stats = GetComponent<PlayerStats>();
        _spells = GetComponent<PlayerSpellbook>();
        _aim = GetComponent<RangedAimController>();
        _equipment = GetComponent<PlayerEquipment>();
        _movement = GetComponent<ThirdPersonController>();
        _effects = GetComponent<CombatComboEffects>();
    }


    /// <summary>Blind release — fire at this enemy rather than dead air.</summary>
    public void SetAssistTarget(Transform target) => _assistTarget = target;

    /// <summary>
    /// Falls back to 0.8 above the pivot, higher than the 0.5 LaunchCritical uses.
    /// </summary>
    static Vector3 AimPoint(Transform target)
    {
        Collider c = target.GetComponentInChildren<Collider>();
        return c != null ? c.bounds.center : target.position + Vector3.up * 0.8f;
    }


    // Expires quietly so a stale warning does not linger on screen.
    float _messageUntil;
    /// <summary>
    /// Uses unscaled time, so the 2.5 second limit still runs out while the game's time scale is
    /// paused or slowed.
    /// </summary>
    public void ShowMessage(string text)
    {
        Message = text;
        _messageUntil = Time.unscaledTime + 2.5f;
    }


    /// <summary>
    /// Input System callbacks; only the press cycles, and the release is ignored.
    /// </summary>
    public void OnSpellLight(InputValue value)
    {
        if (value.isPressed) CycleSpell(false);
    }
    public void OnSpellHeavy(InputValue value)
    {
        if (value.isPressed) CycleSpell(true);
    }


    /// <summary>Cycle the staff's spell on a button for the matching readied
    /// attack. False when there's nothing to choose between (no staff out, a
    /// menu open, only one spell known).</summary>
    public bool CycleSpell(bool heavy)
    {
        ItemData data = Weapon?.data;
        if (data == null || data.weaponCategory != WeaponCategory.StaffWand) return false;
        // No cycling while a menu is open.
        if (GameState.GameUi.IsWindowOpen) return false;
        SpellDefinition spell = _spells.Cycle(data, heavy);
        if (spell == null)
        {
            ShowMessage("There's only one spell for this button. Learn another from a scroll.");
            Audio.Sfx.Play2D("core:ui_error");
            return false;
        }
        // Example: a heavy spell whose set-adjusted cost is 12.4 shows "Heavy: <name> (12 MP)".
        // The attack's mana multiplier is not included in that figure.
        ShowMessage($"{(heavy ? "Heavy" : "Light")}: {spell.displayName} ({ArmorSetModifiers.Current.SpellCost(spell.manaCost):0} MP)");
        Audio.Sfx.Play2D("core:ui_click");
        Visual?.Flash(spell.color);
        return true;
    }


    /// <summary>Message text for the HUD — empty once it has had its time
    /// rather than lingering until the next thing goes wrong.</summary>
    public string CurrentMessage => Time.unscaledTime < _messageUntil ? Message : "";


    /// <summary>
    /// Heavy when the attack is the weapon's own heavy ranged attack or is flagged heavySpell. Both
    /// arguments must be non-null.
    /// </summary>
    public static bool UsesHeavySpell(ItemData data, AttackData attack) =>
        attack == data.rangedHeavyAttack || attack.heavySpell;


    /// <summary>
    /// Example: manaCost 10 with manaMultiplier 1.5 gives 15, which the second overload then passes
    /// through sets.SpellCost. With no spell the cost is 0.
    /// </summary>
    public static float ManaCost(SpellDefinition spell, AttackData attack) =>
        spell == null ? 0f : spell.manaCost * attack.manaMultiplier;
    public static float ManaCost(SpellDefinition spell, AttackData attack, ArmorSetModifiers sets) =>
        sets.SpellCost(ManaCost(spell, attack));


    /// <summary>
    /// Only Bloom and Rain fire several shots, in proportion to the arrows paid. Example:
    /// projectiles 5, arrowCost 3 and 2 paid give round(10 / 3) = 3. Payment above arrowCost is
    /// capped, and the result is never below 1.
    /// </summary>
    public static int Shots(AttackData attack, int arrowsPaid)
    {
        if (attack.rangedPattern != RangedPattern.Bloom && attack.rangedPattern != RangedPattern.Rain) return 1;
        return Mathf.Max(1, Mathf.RoundToInt((float)(attack.projectiles * Mathf.Min(arrowsPaid, attack.arrowCost)) / Mathf.Max(1, attack.arrowCost)));
    }


    /// <summary>Check now, commit on release.</summary>
    public bool Prepare(AttackData attack)
    {
        // Cancelling first means any refusal below leaves nothing prepared.
        Cancel();
        Item weapon = Weapon;
        if (weapon == null || !(weapon.data?.IsRangedWeapon ?? false) || attack == null) return false;
        // A non-null refusal text is shown to the player and stops the preparation.
        string requirementRefusal = ItemRequirements.Refusal(weapon.data);
        if (requirementRefusal != null) { ShowMessage(requirementRefusal); return false; }
        if (InventoryManager.Instance.Equipment.GetEquippedItem(EquipmentSlot.OffHand) != null)
        { ShowMessage("Unequip the shield to use this weapon."); return false; }
        bool heavy = UsesHeavySpell(weapon.data, attack);
        SpellDefinition spell = weapon.data.weaponCategory == WeaponCategory.StaffWand
            ? _spells.Resolve(weapon.data, heavy) : null;
        GameObject probe = spell != null ? spell.projectilePrefab : weapon.data.projectilePrefab;
        // The prefab must carry a RangedProjectile, because Launch, Shoot and Nova use that
        // component directly.
        if (probe == null || probe.GetComponent<RangedProjectile>() == null
            || (weapon.data.weaponCategory == WeaponCategory.StaffWand && spell == null))
        { ShowMessage("Spell or projectile unavailable."); return false; }
        if (spell != null)
        {
            // Checks the attack-scaled cost but spends nothing here. Mana is taken at each launch.
            if (_stats == null || _stats.currentMana < ManaCost(spell, attack, ArmorSetModifiers.Current))
            { ShowMessage("Not enough mana."); return false; }
        }
        else if (Arrows < 1) { ShowMessage("No arrows in your pockets or backpack."); return false; }
        _preparedWeapon = weapon;
        _preparedSpell = spell;
        _preparedAttack = attack;
        PlayerMastery mastery = GetComponent<PlayerMastery>();
        _masteryCredit = mastery != null ? mastery.CreditForCurrentWeapon() : null;
        Audio.Sfx.Play(spell == null ? "core:bow_draw" : "core:spell_charge", transform.position);
        // The second flag marks a bow drawing the weapon's heavy attack.
        Visual?.Prepare(spell != null ? spell.color : ArrowColor,
            spell == null && attack == weapon.data.rangedHeavyAttack, 0f, attack.bowCant);
        return true;
    }


    /// <summary>
    /// Looked up afresh from the current primary model on each access, and null when there is none.
    /// </summary>
    RangedWeaponVisual Visual => _equipment?.PrimaryModel != null
        ? _equipment.PrimaryModel.GetComponent<RangedWeaponVisual>() : null;

    public void Launch(AttackData attack, bool charged)
    {
        // A swapped weapon or a different attack makes the release do nothing, with no message.
        if (_preparedWeapon == null || Weapon != _preparedWeapon || attack != _preparedAttack) return;
        // Example: hitCount 3 allows three releases per preparation, each paying its own mana or
        // arrows.
        if (_launches >= Mathf.Max(1, attack.hitCount)) return;
        ItemData data = _preparedWeapon.data;
        SpellDefinition spell = _preparedSpell;
        ArmorSetModifiers sets = ArmorSetModifiers.Current;
        int count;
        List<Item> arrowUses = new List<Item>();
        if (spell != null)
        {
            // Mana is charged once per release, however many projectiles a Bloom or Rain spell
            // produces.
            if (!_stats.TrySpendMana(ManaCost(spell, attack, sets))) { ShowMessage("Not enough mana."); return; }
            count = attack.rangedPattern == RangedPattern.Bloom || attack.rangedPattern == RangedPattern.Rain ? attack.projectiles : 1;
        }
        else
        {
            List<Inventory> carried = RangedAmmunition.Carried(InventoryManager.Instance);
            // Example: arrowCost 3 while carrying 2 gives wanted = 2, and Shots then scales the
            // volley down.
            int wanted = Mathf.Min(attack.arrowCost, RangedAmmunition.Count(carried, data.ammunitionId));
            // Only the arrows reported lost are removed, and those removed are recorded in
            // arrowUses.
            int lost = sets.ArrowsSpent(wanted, ArrowRoll);
            if (wanted < 1 || (lost > 0 && !RangedAmmunition.TryConsumeRecoverable(carried, data.ammunitionId, lost, out arrowUses)))
            { ShowMessage("No arrows."); return; }
            count = Shots(attack, wanted);
        }
        _launches++;
        // Spell or weapon ballistics; a charged arrow flies faster.
        float range = spell != null ? spell.range : data.projectileRange;
        // Example: base speed 40 with multiplier 1 becomes 54 for a charged arrow. Charged spells
        // get no bonus.
        float speed = (spell != null ? spell.speed : data.projectileSpeed)
            * attack.projectileSpeedMultiplier * (spell == null && charged ? 1.35f : 1f);
        // Damage runs through these steps in turn: forged weapon damage, stat scaling, the
        // attack's charged or uncharged formula, the spell multiplier, and the armor-set
        // multiplier for spells or arrows.
        float damage = WeaponForging.Damage(_preparedWeapon);
        if (_stats != null) damage = _stats.ScaleWeaponDamage(damage, data);
        damage = attack.Damage(damage, charged) * (spell != null ? spell.damageMultiplier : 1f)
                 * (spell != null ? sets.SpellDamageMultiplier : sets.ArrowDamageMultiplier);
        // Wear is applied once per release, before anything spawns. A weapon that breaks here
        // still completes this release.
        if (WeaponForging.Wear(_preparedWeapon, out bool broke))
        {
            InventoryManager.Instance.Equipment.NotifyItemChanged();
            if (broke) CombatController.AnnounceBrokenWeapon(transform.position);
        }
        float knockback = attack.Knockback(data.hitKnockback, charged);
        GameObject prefab = spell != null ? spell.projectilePrefab : data.projectilePrefab;
        Color color = spell != null ? spell.color : ArrowColor;
        // Captured once, so that Release and the re-prepare at the end act on the same model even
        // if the lookup changes.
        RangedWeaponVisual occurringVisual = Visual;
        Vector3 origin = occurringVisual != null ? occurringVisual.MuzzlePosition
            : transform.position + Vector3.up * 0.62f + transform.forward * 0.28f;
        Vector3 point = TargetPoint(origin, range);
        // Nova ignores point, count and speed, and Rain uses point only to place its centre.
        if (attack.rangedPattern == RangedPattern.Rain) Rain(attack, spell, prefab, color, origin, point, count, damage, knockback, speed, arrowUses);
        else if (attack.rangedPattern == RangedPattern.Nova) Nova(attack, spell, prefab, color, damage, knockback);
        else
        {
            Vector3 forward = (point - origin).normalized;
            if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
            // Arrows glow when charged or when firing a piercing line. Spells never glow.
            bool glow = spell == null && (charged || attack.rangedPattern == RangedPattern.PierceLine);
            for (int i = 0; i < count; i++)
            {
                // Spreads shots evenly across spreadAngle. Example: 3 shots over 30 degrees fly at
                // -15, 0 and 15, while a single shot flies straight.
                float yaw = count > 1 ? Mathf.Lerp(-attack.spreadAngle * 0.5f, attack.spreadAngle * 0.5f, i / (count - 1f)) : 0f;
                Shoot(prefab, origin, Quaternion.AngleAxis(yaw, Vector3.up) * forward, speed, range, damage, knockback,
                    spell != null ? spell.blastRadius : 0f, spell?.impactSound ?? "core:arrow_impact", attack, glow,
                    RangedAmmunition.AssignRecovery(arrowUses, count - i));
            }
        }
        Audio.Sfx.Play(spell?.castSound ?? (charged || attack.rangedPattern == RangedPattern.PierceLine ? "core:bow_heavy" : "core:bow_release"), origin);
        // Shake strength is floored at 0.18, so a charged or heavy shot with a small hitShake
        // still shakes.
        if (charged || attack == data.rangedHeavyAttack || attack.hitShake >= 0.4f)
        {
            CameraShake.Add(Mathf.Max(0.18f, attack.hitShake)); Rumble.Play(Rumble.ChargeReady);
        }
        occurringVisual?.Release();
        // Readies the visual again only while further hits of this attack remain.
        if (_launches < attack.hitCount)
            occurringVisual?.Prepare(color, false, 0.1f, attack.bowCant);
    }


    Vector3 TargetPoint(Vector3 origin, float range)
    {
        // Priority order is the aim point, then the locked target's position, then the assist
        // target's collider centre, then full range straight ahead.
        if (_aim.IsAiming) return _aim.Point(range);
        if (_movement?.LockedTarget != null) return _movement.LockedTarget.position;
        // Blind assist: the assist target before shooting straight ahead.
        if (_assistTarget != null) return AimPoint(_assistTarget);
        return origin + transform.forward * range;
    }


    void Shoot(GameObject prefab, Vector3 origin, Vector3 direction, float speed, float range,
        float damage, float knockback, float blast, string sound, AttackData attack, bool glow,
        List<Item> recovery)
    {
        RangedProjectile p = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(direction)).GetComponent<RangedProjectile>();
        p.SetDamageCredit(_masteryCredit);
        p.SetRecoverableAmmunition(recovery);
        p.SetScale(attack.projectileScale);
        // PierceLine projectiles pass through up to 99 targets.
        if (attack.rangedPattern == RangedPattern.PierceLine) p.SetPierce(99);
        // Homing spells released without aiming home on the locked target, else the assist target.
        if (_preparedSpell != null && _preparedSpell.homing > 0f && !_aim.IsAiming)
            p.SetHoming(_movement?.LockedTarget != null ? _movement.LockedTarget : _assistTarget,
                _preparedSpell.homing);
        // The blast radius grows with projectileScale, and the Fire call also receives the range
        // and damage worked out by Launch.
        p.Fire(transform, direction, speed, range, damage, knockback, blast * attack.projectileScale, sound);
        // A charged arrow carries the full charge colour down its whole flight.
        if (glow) p.SetChargeColor(RangedWeaponVisual.ChargeColor(1f));
        // Checks for obstruction along the line from chest height to the muzzle.
        p.CheckMuzzleObstruction(transform.position + Vector3.up * 0.5f, origin);
    }


    void Rain(AttackData attack, SpellDefinition spell, GameObject prefab, Color color,
        Vector3 origin, Vector3 point, int shots, float damage, float knockback, float speed,
        List<Item> recovery)
    {
        // Target placed in front of the caster, within reach.
        Vector3 flat = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
        if (flat.sqrMagnitude < 0.01f) flat = transform.forward;
        // Example: an aim point 20 units away lands the centre at 14, and one 1 unit away lands it
        // at 2.5.
        float reach = Mathf.Clamp(flat.magnitude, 2.5f, 14f);
        Vector3 center = RangedStrike.Ground(transform.position + flat.normalized * reach);
        // A bow looses one arrow arcing up over the caster.
        if (spell == null)
        {
            // Pitches forward by 60 degrees about the caster's right axis. The arrow deals no
            // damage and has a range of 9.
            Vector3 arcDirection = Quaternion.AngleAxis(-60f, transform.right) * transform.forward;
            UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(arcDirection))
                .GetComponent<RangedProjectile>().Fire(transform, arcDirection, speed, 9f, 0f, 0f, 0f, null);
        }
        RangedStrike.Settings s = new RangedStrike.Settings();
        s.Owner = transform;
        s.Projectile = prefab;
        s.RingMaterial = _effects != null ? _effects.GlowMaterial : null;
        s.Color = color;
        s.Count = shots;
        s.Radius = attack.areaRadius;
        s.Delay = spell == null ? .5f : .55f;
        // Shots are staggered by 0.07 seconds only when there is more than one.
        s.Interval = shots > 1 ? .07f : 0f;
        s.Height = spell == null ? 8f : 9f;
        s.Speed = spell == null ? 30f : 16f;
        s.Scale = attack.projectileScale;
        s.Damage = damage;
        s.Knockback = knockback;
        // Spells blast at least 1.2 before scaling, while arrows use a fixed 0.45.
        s.Blast = spell != null ? Mathf.Max(spell.blastRadius, 1.2f) * attack.projectileScale : .45f;
        s.ImpactSound = spell?.impactSound ?? "core:arrow_impact";
        s.FallSound = spell?.castSound ?? "core:bow_release";
        // Falls in from the caster's side of the centre.
        s.From = transform.position - center;
        s.DamageCredit = _masteryCredit;
        s.Recovery = recovery;
        RangedStrike.Begin(center, s);
    }


    void Nova(AttackData attack, SpellDefinition spell, GameObject prefab, Color color, float damage, float knockback)
    {
        float radius = attack.areaRadius;
        if (Burst(transform.position + Vector3.up * .5f, radius, damage, knockback, transform.position,
            _novaHits, _novaDamaged, _masteryCredit) > 0) GetComponent<CombatController>()?.RegisterCombatActivity();
        _effects?.Shockwave(transform.position, radius, color);
        // The prefab passed Prepare's probe check, so its RangedProjectile is present.
        GameObject impactPrefab = prefab.GetComponent<RangedProjectile>().ImpactPrefab;
        if (impactPrefab != null)
        {
            GameObject burst = UnityEngine.Object.Instantiate(impactPrefab, transform.position + Vector3.up * .1f, Quaternion.LookRotation(Vector3.up));
            // The impact effect is scaled by the radius and destroyed after 2 seconds.
            burst.transform.localScale *= radius;
            UnityEngine.Object.Destroy(burst, 2f);
        }
        Audio.Sfx.Play(spell?.impactSound ?? "core:arrow_impact", transform.position);
        Audio.Sfx.Play("core:ground_slam", transform.position, .8f);
        Rumble.Play(Rumble.Slam);
    }


    /// <summary>Damage and push every enemy in a blast that no wall shields.
    /// Returns the number hit.</summary>
    public static int Burst(Vector3 center, float radius, float damage, float knockback, Vector3 source,
        Collider[] buffer, HashSet<IDamageable> damaged, Action<IDamageable> beforeDamage = null)
    {
        // Only colliders on the Enemy layer count, and triggers are ignored. Results beyond the
        // buffer's length are dropped.
        int count = Physics.OverlapSphereNonAlloc(center, radius, buffer,
            LayerMask.GetMask("Enemy"), QueryTriggerInteraction.Ignore);
        int structure = LayerMask.GetMask("Ground", "Obstacle");
        // Cleared at the start, so deduplication holds within one call only.
        damaged.Clear();
        int hits = 0;
        for (int i = 0; i < count; i++)
        {
            Collider hit = buffer[i];
            buffer[i] = null; // the shared buffer never keeps a resolved target alive
            IDamageable target = hit != null ? hit.GetComponentInParent<IDamageable>() : null;
            // Skips colliders without an IDamageable and any enemy already hit through another of
            // its colliders.
            if (target == null || !damaged.Add(target)) continue;
            Vector3 to = hit.bounds.center - center;
            // A wall between the blast and the enemy shields it.
            if (Physics.Raycast(center, to.normalized, Mathf.Max(0f, to.magnitude - .1f),
                structure, QueryTriggerInteraction.Ignore)) continue;
            // The attribution scope opened with beforeDamage wraps each TakeDamage call and is
            // disposed right after it.
            using (DamageAttribution.Begin(target, beforeDamage)) target.TakeDamage(damage, source, knockback);
            hits++;
        }
        // Cleared again so the shared set holds no enemies between blasts.
        damaged.Clear();
        return hits;
    }


    public void Cancel()
    {
        Visual?.Cancel();
        _preparedWeapon = null;
        _preparedSpell = null;
        _preparedAttack = null;
        _launches = 0;
        _assistTarget = null;
        _masteryCredit = null;
    }
}
}
