using System.Collections;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Enemies.Scripts.Setup;
using Assets.Project.Items.Scripts.Loot;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.QA;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts {
/// <summary>
///     AUTHORITATIVE health & damage system for all enemies.
///     Handles health tracking, hit flash, hurt animation, knockback, and death.
///     Publishes <see cref="OnHealthChanged"/> so the health bar reacts to change automatically.
/// </summary>
public class EnemyHealth : MonoBehaviour, IDamageable, ICombatTarget, IEnvironmentalDamageReceiver
{
    // ------------------------------------------------------------------ //
    #region Inspector

    [Header("Health")]
    public float maxHealth = 50f;

    public float flashDuration = 0.12f;
    public float flashOpacity = 0.6f;
    public float flashEmission = 0.6f;

    [Header("Knockback")]
    public float defaultKnockback = 5f;

    [Header("Health Bar")]
    public Transform healthBarAnchor;

    [Header("Animation")]
    public string hurtStateName = "Hurt";

    #endregion
    // ------------------------------------------------------------------ //
    #region Properties

    public float CurrentHealth => _currentHealth;
    public float MaxHealth => maxHealth;
    /// <summary>
    /// Reports not alive while the brain says the field boss is evading, without touching health.
    /// </summary>
    public bool IsAlive => !_isDead && _currentHealth > 0 && (_brain == null || !_brain.IsFieldBossEvading);
    public bool EncounterProtected { get; set; }
    public GameObject TrainingOwner { get; set; }
    public System.Action TrainingDefeated { get; set; }
    public bool NoRewards { get; set; } // summonables and adds (docx: they earn no XP or loot)
    /// <summary> True once the player has dealt this enemy damage. Faction kills
    /// pay out only when the player was part of the fight. </summary>
    public bool HeroContributed => heroContributed;

    /// <summary> Another enemy's blow (faction ally or opportunist). The victim
    /// answers by facing the attacker. </summary>
    public void TakeFactionDamage(float amount, Vector3 source, float knockback, EnemyHealth attacker)
    {
        if (!EnemyFactionCombat.CanFight(attacker, this)) return;
        GetComponent<EnemyFactionCombat>()?.Retaliate(attacker.transform);
        // Saved and restored rather than cleared, so a nested call leaves the outer state intact,
        // even if ApplyDamage throws.
        bool was = foreignDamage; foreignDamage = true;
        try { ApplyDamage(amount, source, knockback, false); }
        finally { foreignDamage = was; }
    }

    /// <summary>
    /// Set only while a faction or environmental hit is applied. Die runs inside ApplyDamage, so
    /// reward gating sees only the source of the killing blow.
    /// </summary>
    bool foreignDamage;
    /// <summary> Set while environmental damage is applied. </summary>
    bool environmentDamage;

    /// <summary> Environmental pressure: no knockback and no alert, and it counts as
    /// foreign damage for reward gating. </summary>
    public void ReceiveEnvironmentalDamage(float amount, Vector3 source)
    {
        bool was = foreignDamage, env = environmentDamage;
        foreignDamage = environmentDamage = true;
        try { ApplyDamage(amount, source, 0f, false); }
        finally { foreignDamage = was; environmentDamage = env; }
    }

    #endregion
    // ------------------------------------------------------------------ //
    #region Events

    /// <summary> Fires whenever health changes. Args: (current, max). </summary>
    public event System.Action<float, float> OnHealthChanged;

    #endregion
    // ------------------------------------------------------------------ //
    #region Private State

    private float _currentHealth;
    private bool heroContributed;
    private EnemyController _controller;
    private EnemyBrain _brain;
    private EnemyIdentity _identity;
    private Renderer[] _renderers;
    private Material[] _flashMaterials;
    private Color[] _flashBase;
    private Color[] _flashEmission;
    private bool _isFlashing;
    private bool _isDead;
    private Vector3 _lastHitSource;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    #endregion
    // ------------------------------------------------------------------ //
    #region Lifecycle

    private void Awake()
    {
        _currentHealth = maxHealth;
        _controller = GetComponent<EnemyController>();
        _brain = GetComponent<EnemyBrain>();
        _identity = GetComponent<EnemyIdentity>();
        _renderers = GetComponentsInChildren<Renderer>();

        if (healthBarAnchor == null)
            healthBarAnchor = transform;

        // Bars also pull the current value when enabled, so they do not rely on this first call.
        NotifyHealthChanged();
    }

    #endregion
    // ------------------------------------------------------------------ //
    #region Damage

    /// <summary>
    ///     Applies damage to this enemy. Triggers flash, hurt animation,
    ///     knockback, and death when health reaches zero.
    /// </summary>
    public void TakeDamage(float amount, Vector3 sourcePosition, float knockbackForce = 0f)
    { ApplyDamage(amount, sourcePosition, knockbackForce, false); }
    public void TakeCriticalDamage(float amount, Vector3 sourcePosition, float knockbackForce = 0f)
    { ApplyDamage(amount, sourcePosition, knockbackForce, true); }

    void ApplyDamage(float amount, Vector3 sourcePosition, float knockbackForce, bool critical)
    {
        // Dead, protected, NaN, infinite, zero or negative amounts return before any effect or
        // event.
        if (_isDead || EncounterProtected || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
        if (_brain != null && !_brain.AcceptFieldBossDamage()) return;
        // Zero damage is a failed hit, not a confirmed one (docx, attack pipeline).
        float originalAmount = Mathf.Min(_currentHealth, amount);
        // Attribution counts only when it names this enemy; otherwise profile and owner go out as
        // null.
        bool expected = DamageAttribution.Target == this;
        GameObject attributedOwner = expected ? DamageAttribution.Owner : null;
        // Set before the training gate, so the flag sticks even when the hit is then ignored.
        if (attributedOwner != null && attributedOwner.CompareTag("Player"))
        {
            heroContributed = true;
            GetComponent<EnemyFactionCombat>()?.PreferHero(attributedOwner.transform);
        }
        // A training enemy takes only hits attributed to this target and its owner. Anything else
        // is dropped before any feedback.
        if (TrainingOwner != null && (!expected || DamageAttribution.Owner != TrainingOwner)) return;
        // A training enemy never dies. A lethal hit leaves 1 health, blocks further damage through
        // EncounterProtected and reports the defeat instead.
        if (TrainingOwner != null && amount >= _currentHealth) { _currentHealth = 1f; EncounterProtected = true; TrainingDefeated?.Invoke(); return; }
        // Published before health is reduced.
        EventBus.Publish(new PracticeDamageEvent(gameObject, originalAmount, maxHealth, expected ? DamageAttribution.Profile : null, expected ? DamageAttribution.Owner : null));
        _lastHitSource = sourcePosition;

        Vector3 hitPoint = transform.position + Vector3.up * 1.4f;
        // Counter text only for non-critical hits. Criticals show critical damage plus a Critical!
        // label 0.35 above.
        if (!critical && CounterHit.Is(this))
            FloatingText.ShowCounterDamage(Mathf.RoundToInt(amount), hitPoint);
        else
            FloatingText.ShowDamage(Mathf.RoundToInt(amount), hitPoint, critical);
        if (critical)
            FloatingText.ShowText("Critical!", hitPoint + Vector3.up * 0.35f, FloatingTextStyle.Critical);

        // Can drop below zero here; it is clamped to 0 on death.
        _currentHealth -= amount;
        QaAudit.Record("enemy_damage", new { amount, remaining = _currentHealth, target = gameObject.GetEntityId().ToString(), critical });

        var execution = GetComponent<EnemyCriticalReaction>();
        // While a critical reaction plays it drives the body: no hurt animation, and knockback
        // only for a critical it marks as using knockback and not a blast.
        bool executionOwnsRoot = execution != null && execution.IsPlaying;

        if (executionOwnsRoot && critical) execution.Impact();

        if (_currentHealth <= 0f)
        {
            _currentHealth = 0f;
            // Die runs before the notify below, so bars are already hidden when the zero arrives.
            Die();
        }
        else
        {
            if (!executionOwnsRoot)
            {
                // A stagger or juggle already reels the body; a second Hurt on
                // top would interrupt it. Crits always read on the body.
                bool reeling = _brain != null && (_brain.IsStaggered || _brain.IsJuggled);
                if (critical || !reeling) PlayHurt();
            }
            // Hurt sound and alert only for hits that leave the enemy alive; death plays its own
            // sound.
            Sfx.Play(EnemyIdentity.SoundsOf(_identity).hurt, transform.position + Vector3.up * .5f);
            // Environmental damage never alerts, and a disabled brain is left alone.
            if (!environmentDamage && _brain != null && _brain.enabled)
                _brain.OnAlerted(sourcePosition);
        }

        NotifyHealthChanged();

        // A force of zero or below falls back to defaultKnockback, so this path cannot ask for no
        // push.
        float force = knockbackForce > 0f ? knockbackForce : defaultKnockback;
        if (!environmentDamage && _controller != null)
        {
            // Executions already carry their displacement.
            if (!executionOwnsRoot || (critical && execution.UsesKnockback && !execution.IsBlast))
            {
                Vector3 dir = transform.position - sourcePosition;
                dir.y = 0;
                // A source on top of the enemy leaves dir near zero, giving almost no push.
                if (dir.sqrMagnitude > 0.001f) dir.Normalize();
                _controller.ApplyKnockback(dir * force);
            }
        }

        // One flash at a time; hits during a flash do not restart it.
        if (!_isFlashing && _renderers != null && _renderers.Length > 0)
            StartCoroutine(FlashRoutine());
    }

    #endregion
    // ------------------------------------------------------------------ //
    #region Death

    private void Die()
    {
        // A killing blow during a critical's fall lets the body drop
        // instead of instant teardown.
        var execution = GetComponent<EnemyCriticalReaction>();
        // Falling means a critical reaction is still playing after its hit landed. That defers
        // loot, explosion and collider shutdown to FallThenExplode.
        bool falling = execution != null && execution.IsPlaying && execution.HasHit;

        // Marked dead first so any further hit is rejected at the top of ApplyDamage.
        _isDead = true;

        HideHealthBars();

        // A falling body keeps gravity; anything else stops dead.
        if (_controller != null)
        {
            if (falling) _controller.StopMovement(true);
            else _controller.KillMotor();
        }

        EnemyBrain brain = GetComponent<EnemyBrain>();
        if (brain != null) brain.enabled = false;

        Collider col = GetComponent<Collider>();
        // Keep the collider while falling so the body lands on the ground.
        if (col != null && !falling) col.enabled = false;

        Sfx.Play(EnemyIdentity.SoundsOf(_identity).death, transform.position + Vector3.up * .5f);

        EnemyIdentity identity = GetComponent<EnemyIdentity>();
        EnemyDefinition definition = identity != null ? identity.Definition : null;
        EnemyDeathExplosion explode = GetComponent<EnemyDeathExplosion>();
        // A disabled explosion is a definition that does not explode: the body stays whole.
        if (explode != null && !explode.enabled) explode = null;

        // A body still falling from a critical explodes once it lands.
        if (execution != null && execution.IsPlaying && execution.HasHit)
            StartCoroutine(FallThenExplode(execution, explode));
        else if (definition?.boss != null && definition.boss.saluteOnDefeat)
            StartCoroutine(SaluteThenExplode(explode, definition.boss.roarTime));
        else if (explode != null)
            explode.Explode(_lastHitSource);

        // A death the player never joined pays nothing; NoRewards enemies pay nothing either.
        bool rewarded = !NoRewards && (!foreignDamage || heroContributed);
        float xp = rewarded && definition != null && definition.rewards != null ? definition.rewards.experience : 0f;
        // Practice pays 0 when unrewarded, 40 for a boss, else the definition's value, or 8 when
        // the definition or its rewards are missing.
        EventBus.Publish(new EnemyKilledEvent(identity != null ? identity.EnemyId : "", gameObject, transform.position, xp, rewarded ? definition != null && definition.boss != null && definition.boss.IsBoss ? 40 : definition?.rewards?.practice ?? 8 : 0));

        // A falling body drops its loot once it lands.
        if (!falling)
            DropLoot();
    }

    private void DropLoot()
    {
        EnemyDefinition definition = GetComponent<EnemyIdentity>()?.Definition;
        if (!NoRewards && definition != null && definition.rewards != null)
            LootBag.Drop(definition.rewards.loot, transform.position, definition.DisplayName);
    }

    /// <summary>Boss death: plays the Roar salute, then lets the normal explode run.</summary>
    private IEnumerator SaluteThenExplode(EnemyDeathExplosion explode, float salute)
    {
        var animator = GetComponentInChildren<Animator>();
        // Plays Roar on layer 1 from its start with a 0.1 s blend; the explosion then waits
        // roarTime seconds.
        if (animator != null) animator.CrossFadeInFixedTime("Roar", 0.1f, 1, 0f);
        yield return new WaitForSeconds(salute);
        if (explode != null)
            explode.Explode(_lastHitSource);
    }

    /// <summary>Waits for a critical's fall to land, then detonates.</summary>
    private IEnumerator FallThenExplode(EnemyCriticalReaction execution, EnemyDeathExplosion explode)
    {
        while (execution != null && execution.IsPlaying) yield return null;
        while (_controller != null && _controller.IsAirborne) yield return null;

        // Runs once the critical has finished and the body is grounded; without a controller it
        // does not wait for landing.
        DropLoot();
        _controller?.KillMotor();
        var col = GetComponent<Collider>();
        // The collider was kept for the fall; it goes now that the body is down.
        if (col != null) col.enabled = false;
        if (explode != null)
            explode.Explode(_lastHitSource);
    }

    /// <summary>
    ///     Brings the enemy back to full health for its return. Heal
    ///     in place; an enemy already down stays down.
    /// </summary>
    internal void RestoreForReturn()
    {
        if (_isDead) return;
        _currentHealth = maxHealth;
        NotifyHealthChanged();
    }

    private void HideHealthBars()
    {
        // Includes inactive children, so bars that are already hidden are found too.
        EnemyHealthBar[] worldBars = GetComponentsInChildren<EnemyHealthBar>(true);
        for (int i = 0; i < worldBars.Length; i++)
        {
            if (worldBars[i] != null)
                worldBars[i].gameObject.SetActive(false);
        }

        EnemyHealthBarUI[] uiBars = GetComponentsInChildren<EnemyHealthBarUI>(true);
        for (int i = 0; i < uiBars.Length; i++)
        {
            if (uiBars[i] != null)
                uiBars[i].gameObject.SetActive(false);
        }
    }

    #endregion
    // ------------------------------------------------------------------ //
    #region Visual Feedback

    private IEnumerator FlashRoutine()
    {
        _isFlashing = true;
        CacheFlashMaterials();

        // Flash on
        for (int i = 0; i < _flashMaterials.Length; i++)
        {
            Material mat = _flashMaterials[i];
            if (mat == null)
                continue;

            // Read fresh on every flash so the restore returns to the color set before it. Prefers
            // _BaseColor, then _Color, else white.
            Color baseWhite = mat.HasProperty(BaseColorId) ? mat.GetColor(BaseColorId) : mat.HasProperty(ColorId) ? mat.GetColor(ColorId) : Color.white;
            Color emWhite = mat.HasProperty(EmissionColorId) ? mat.GetColor(EmissionColorId) : Color.black;

            _flashBase[i] = baseWhite;
            _flashEmission[i] = emWhite;

            // With flashOpacity 0.6, a base of (0.5, 0, 0) flashes to (0.8, 0.6, 0.6). Black
            // emission with flashEmission 0.6 goes to 0.36 grey.
            Color flashColor = Color.Lerp(baseWhite, Color.white, flashOpacity);
            Color flashEmissionColor = Color.Lerp(emWhite, Color.white * flashEmission, flashOpacity);

            if (mat.HasProperty(BaseColorId))
                mat.SetColor(BaseColorId, flashColor);
            if (mat.HasProperty(ColorId))
                mat.SetColor(ColorId, flashColor);
            if (mat.HasProperty(EmissionColorId))
            {
                // Emission shows only with this keyword on; it stays on after the flash.
                mat.EnableKeyword("_EMISSION");
                mat.SetColor(EmissionColorId, flashEmissionColor);
            }
        }

        yield return new WaitForSeconds(flashDuration);

        // Flash off
        for (int i = 0; i < _flashMaterials.Length; i++)
        {
            Material mat = _flashMaterials[i];
            if (mat == null)
                continue;

            if (mat.HasProperty(BaseColorId))
                mat.SetColor(BaseColorId, _flashBase[i]);
            if (mat.HasProperty(ColorId))
                mat.SetColor(ColorId, _flashBase[i]);
            if (mat.HasProperty(EmissionColorId))
                mat.SetColor(EmissionColorId, _flashEmission[i]);
        }

        _isFlashing = false;
    }

    private void CacheFlashMaterials()
    {
        // Built once, on the first flash, from the renderers found in Awake.
        if (_flashMaterials != null)
            return;

        var materials = new System.Collections.Generic.List<Material>();
        foreach (Renderer renderer in _renderers)
        {
            if (renderer == null)
                continue;

            // Reading materials gives this object its own copies, which is why OnDestroy destroys
            // them.
            foreach (Material mat in renderer.materials)
            {
                if (mat != null)
                    materials.Add(mat);
            }
        }

        _flashMaterials = materials.ToArray();
        _flashBase = new Color[_flashMaterials.Length];
        _flashEmission = new Color[_flashMaterials.Length];
    }

    /// <summary>
    /// Releases the per-renderer copies made in CacheFlashMaterials.
    /// </summary>
    private void OnDestroy()
    {
        if (_flashMaterials == null)
            return;

        for (int i = 0; i < _flashMaterials.Length; i++)
        {
            if (_flashMaterials[i] != null)
                Destroy(_flashMaterials[i]);
        }
    }

    #endregion
    // ------------------------------------------------------------------ //
    #region Helpers

    private void PlayHurt()
    {
        if (_controller == null) return;
        // Empty state name = the model has no Hurt clip; skip silently.
        if (string.IsNullOrEmpty(hurtStateName)) return;
        _controller.PlayHurt(hurtStateName);
    }

    /// <summary> Pushes current health values to all subscribers. </summary>
    private void NotifyHealthChanged()
    {
        OnHealthChanged?.Invoke(_currentHealth, maxHealth);
    }

    #endregion
}

/// <summary>
///     Lightweight health bar that tracks an EnemyHealth component.
///     Subscribes to health change events for zero-allocation updates.
///     Must be a child of the enemy prefab.
/// </summary>
public class EnemyHealthBar : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private EnemyHealth target;
    [SerializeField] private Transform anchor;
    [SerializeField] private UnityEngine.UI.Image fill;

    [Header("Offset")]
    public Vector3 worldOffset = new Vector3(0, 2f, 0);

    private Camera _cam;
    private bool _bossPresentation;

    /// <summary> Bosses show the top practice bar, not the floating one. </summary>
    public void SetBossPresentation(bool boss)
    {
        // Set first so updates stop. Canvas and fill stay hidden while it holds.
        _bossPresentation = boss;
        if (fill != null) fill.enabled = !boss;
        var canvas = GetComponent<Canvas>();
        if (canvas != null) canvas.enabled = !boss;
    }

    private void Awake()
    {
        if (target == null)
            target = GetComponentInParent<EnemyHealth>();

        if (target != null && anchor == null)
            anchor = target.healthBarAnchor != null ? target.healthBarAnchor : target.transform;

        _cam = Camera.main;
        // Reapplies the stored flag so canvas and fill match it from the start.
        SetBossPresentation(_bossPresentation);
    }

    private void OnEnable()
    {
        if (target != null)
        {
            target.OnHealthChanged += HandleHealthChanged;
            // Pulls the current value at once so a bar enabled late starts correct.
            HandleHealthChanged(target.CurrentHealth, target.MaxHealth);
        }
    }

    private void OnDisable()
    {
        if (target != null)
            target.OnHealthChanged -= HandleHealthChanged;
    }

    private void LateUpdate()
    {
        if (anchor != null)
            transform.position = anchor.position + worldOffset;

        // Retried each frame until a main camera exists.
        if (_cam == null)
            _cam = Camera.main;
        if (_cam != null)
            transform.forward = _cam.transform.forward;
    }

    private void HandleHealthChanged(float current, float max)
    {
        // Boss bars stay hidden and ignore changes.
        if (_bossPresentation) return;
        // At zero the bar turns itself off, which unsubscribes it in OnDisable; nothing here turns
        // it back on.
        if (current <= 0)
            gameObject.SetActive(false);
        else if (fill != null && max > 0)
            fill.fillAmount = current / max;
    }
}
}
