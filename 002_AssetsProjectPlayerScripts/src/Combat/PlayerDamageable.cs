using System.Collections.Generic;
using UnityEngine;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Haptics;
using Assets.Project.Core.Scripts.QA;
using Assets.Project.Core.Scripts.Stats;
using Assets.Project.Player.Scripts.Interaction;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;

namespace Assets.Project.Player.Scripts.Combat
{
	/// <summary>
	/// Takes damage dealt by enemies and plays a short hit flash.
	/// </summary>
	[RequireComponent(typeof(PlayerStats))]
	public class PlayerDamageable : MonoBehaviour, IDamageable, IAttackReceiver, IHazardReceiver, IHazardEffectReceiver
	{
		[Header("Damage")]
		public float defaultKnockback = 6f;

		[Header("Hit VFX")]
		[SerializeField] private GameObject hitImpactPrefab;
		[SerializeField] private float hitImpactScale = 0.4f;
		[SerializeField] private float hitImpactLifetime = 1.2f;
		[SerializeField] private Vector3 hitImpactOffset = new Vector3(0f, 0.4f, 0f);
		[SerializeField] private bool orientImpactToSource = true;
		[Header("Block VFX")]
		[SerializeField] private GameObject blockImpactPrefab;
		[SerializeField] private float blockImpactScale = 0.3f;
		[SerializeField] private float blockImpactLifetime = 1.2f;
		[SerializeField] private Vector3 blockImpactOffset = new Vector3(0f, 0.2f, 0f);
		[Header("Golpeando (o golpe não é interrompido)")]
		[Range(0f, 1f), Tooltip("Fração do empurrão quando a pancada pega no meio de um golpe do herói.")]
		public float attackingPushback = 0.5f;

		[Range(0f, 1f), Tooltip("Fração do empurrão com hiper-armadura (pesados do espadão).")]
		public float hyperArmorPushback = 0.2f;

		[Range(0f, 1f), Tooltip("Fração do dano de postura com hiper-armadura (o golpe pesado segura mais pancada).")]
		public float hyperArmorPosture = 0.5f;

		public float flashDuration = 0.12f;
		public float flashOpacity = 0.6f;
		public float flashEmission = 0.6f;

		[Header("Animation")]
		public string hurtStateName = "Hurt";

		[Header("Block")]
		public float blockStaminaCost = 20f;

		[Range(0f, 1f), Tooltip("Fração do empurrão do golpe que ainda chega com o golpe parado no escudo (bloqueio, não aparo).")]
		public float blockPushback = 0.25f;

		private PlayerStats _stats;
		private PlayerDeath _death;
		private ThirdPersonController _controller;
		private CombatController _combatController;
		private PlayerPosture _posture;
		private Animator _animator;
		private Renderer[] _renderers;
		private CharacterController _characterController;
		private bool _isFlashing;
		public const float PerfectDodgeStaminaRefund = 0.20f;
		/// <summary>
		/// One third of the dodge refund. With 120 max stamina, a perfect parry restores 8 and a
		/// perfect dodge restores 24.
		/// </summary>
		public const float PerfectParryStaminaRefund = 0.20f / 3f;

		private void Awake()
		{
			_stats = GetComponent<PlayerStats>();
			_controller = GetComponent<ThirdPersonController>();
			_combatController = GetComponent<CombatController>();
			_animator = GetComponentInChildren<Animator>();
			_renderers = GetComponentsInChildren<Renderer>();
			_characterController = GetComponent<CharacterController>();

			_posture = GetComponent<PlayerPosture>();
			// Posture is added on demand, so a hero without one still takes posture damage after
			// Awake.
			if (_posture == null) _posture = gameObject.AddComponent<PlayerPosture>();
		}

		/// <summary>
		/// IDamageable implementation - receives damage without knowing the source's position precisely.
		/// </summary>
		public void TakeDamage(float amount, Vector3 sourcePosition, float knockbackForce = 0f)
		{
			ReceiveAttack(amount, sourcePosition, knockbackForce);
		}

		/// <summary>
		/// IAttackReceiver implementation - resolves against the player's guard before applying damage.
		/// A blocked attack hits posture; the guard wears down only against heavier attacks.
		/// </summary>
		public GuardResult ReceiveAttack(float amount, Vector3 sourcePosition, float knockbackForce, bool unblockable = false, float postureDamage = -1f)
		{
			if (_stats == null) return GuardResult.Hit;
			// PlayerDeath is looked up lazily on each entry point rather than cached in Awake.
			if (_death == null) _death = GetComponent<PlayerDeath>();
			// Dead or downed heroes report FullBlock, so the caller treats the hit as absorbed and
			// nothing here plays.
			if (_stats.IsDead || (_death != null && _death.IsDowned)) return GuardResult.FullBlock;

			// Only damaging attacks count as combat activity. This runs before the dodge check, so
			// an evaded hit still keeps the hero in combat.
			if (amount > 0f && _combatController != null)
				_combatController.RegisterCombatActivity();

			if (_controller != null && _controller.IsInvulnerable)
			{
				// The perfect-dodge claim is only asked for with a damaging attack, so zero-damage
				// contacts never spend it.
				if (amount > 0f && _controller.TryClaimPerfectDodge())
					OnPerfectDodge();
				QaAudit.Record("attack_evaded", new { amount, reason = "dodge" });
				return GuardResult.FullBlock;
			}

			// This invulnerability returns FullBlock silently: no dodge claim and no evasion
			// record.
			if (_combatController != null && _combatController.IsInvulnerable)
				return GuardResult.FullBlock;

			Vector3 impactPoint = transform.position + Vector3.up * 1.4f;

			// Damage the player does not defend against: some guard-smashing hits come on regardless,
			// but a raised block is still broken.
			GuardResult blocked;
			// Unblockable attacks skip ResolveGuard entirely, so they never parry and never charge
			// block stamina. A raised guard is broken and the hit still lands.
			if (unblockable)
			{
				blocked = GuardResult.Hit;
				if (_combatController != null && _combatController.IsBlocking)
				{
					_combatController.BreakGuard();
					Sfx.Play("core:guard_break", impactPoint);
				}
			}
			else
			{
				blocked = _combatController != null
					? _combatController.ResolveGuard(amount, blockStaminaCost)
					: GuardResult.Hit;
			}

			QaAudit.Record("guard_result", new { amount, result = blocked.ToString(), unblockable });

			// Perfect, PartialParry and Blocked deal no health or posture damage. Only the default
			// branch reaches ApplyHit.
			switch (blocked)
			{
				case GuardResult.Perfect:
					// The well-timed parry refunds part of the stamina.
					RefundStamina(PerfectParryStaminaRefund);
					SpawnParryImpact(sourcePosition, true);
					Sfx.Play("core:parry_perfect", impactPoint);
					Rumble.Play(Rumble.PerfectParry);
					// Game-feel: a stronger punch of camera shake for the perfect yellow parry.
					CameraShake.Add(0.4f);
					break;
				case GuardResult.PartialParry:
					// A partial parry gets a slightly-more-than-block impact rather than the perfect's feel.
					SpawnParryImpact(sourcePosition, false);
					Sfx.Play("core:parry_partial", impactPoint);
					Rumble.Play(Rumble.Parry);
					// Game-feel: heavier camera shake for a well-timed parry.
					CameraShake.Add(0.18f);
					break;
				case GuardResult.Blocked:
					SpawnBlockImpact(sourcePosition);
					Sfx.Play("core:shield_block", impactPoint);
					Rumble.Play(Rumble.Block);
					// Game-feel: small camera shake when a block lands.
					CameraShake.Add(0.18f * 0.6f);
					// Clear pushback for the blocked hit — "you hit my shield" — always succeed, even when
					// the guard broke on this very hit. Uses the attacker's own knockback when it has one.
					Push(sourcePosition, (knockbackForce > 0f ? knockbackForce : defaultKnockback) * blockPushback);
					break;
				default:
					// Every result not listed above is taken as a full hit with a 0.4 shake.
					ApplyHit(amount, sourcePosition, knockbackForce > 0f ? knockbackForce : defaultKnockback, impactPoint, 0.4f, postureDamage);
					return GuardResult.Hit;
			}
			return blocked;
		}

		private void RefundStamina(float fraction)
		{
			_stats.RestoreStamina(_stats.MaxStamina * fraction);
		}

		private void OnPerfectDodge()
		{
			QaAudit.Record("perfect_dodge", null);
			RefundStamina(PerfectDodgeStaminaRefund);
			PerfectDodgeFeedback.Play(gameObject);
		}

		/// <summary>
		/// Applies damage and an optional knockback push away from <paramref name="sourcePosition"/>.
		/// </summary>
		public void ReceiveHazard(float amount, Vector3 sourcePosition, float knockbackForce, bool ignoreInvulnerability = false)
		{
			ReceiveHazardEffects(amount, sourcePosition, knockbackForce, ignoreInvulnerability, 0f, 0f);
		}

		/// <summary>
		/// Damage plus a lingering burn/bleed over time.
		/// </summary>
		public void ReceiveHazardEffects(float amount, Vector3 sourcePosition, float knockbackForce, bool ignoreInvulnerability, float burnSeconds, float bleedSeconds)
		{
			// Zero or negative hazard damage does nothing at all: no push, and no burn or bleed
			// even when seconds are given.
			if (_stats == null || amount <= 0f) return;
			// The combat controller's invulnerability always stops hazards. ignoreInvulnerability
			// only bypasses the movement controller's.
			if (_combatController != null && _combatController.IsInvulnerable) return;
			if (_death == null) _death = GetComponent<PlayerDeath>();
			if (_stats.IsDead || (_death != null && _death.IsDowned)) return;
			if (!ignoreInvulnerability)
			{
				if (_controller != null && _controller.IsInvulnerable) return;
				if (_combatController != null && _combatController.IsInvulnerable) return;
			}

			// Hazards use a lighter shake than attacks. No posture value is passed, so posture
			// damage equals the amount.
			ApplyHit(amount, sourcePosition, knockbackForce, transform.position + Vector3.up * 1.4f, 0.18f);
			if (burnSeconds > 0f || bleedSeconds > 0f)
			{
				var effects = GetComponent<PlayerHazardEffects>();
				if (effects == null) effects = gameObject.AddComponent<PlayerHazardEffects>();
				effects.Apply(burnSeconds, bleedSeconds);
			}
		}

		private void ApplyHit(float amount, Vector3 sourcePosition, float knockback, Vector3 textPosition, float shake, float postureDamage = -1f)
		{
			// Frost scales the amount before the number is shown, health is taken and posture is
			// derived, so all three agree.
			if (_stats.Frost != null)
				amount *= _stats.Frost.DamageTakenFactor;

			// Combat legibility: damage numbers for player-received hits.
			FloatingText.ShowDamage(Mathf.RoundToInt(amount), textPosition, false);

			// A hurt overrides the Dizzy sting so the two never stack, and breaks off any seat,
			// petting, bed rest or interaction gesture.
			_controller?.CancelDizzy();
			_controller?.CancelSeat();
			GetComponent<PlayerPetting>()?.Cancel();
			GetComponent<PlayerBedRest>()?.Cancel(true);
			GetComponent<PlayerLeverGesture>()?.Cancel();
			GetComponent<PlayerDoorGesture>()?.Cancel();
			GetComponent<PlayerPickupGesture>()?.Cancel();
			GetComponent<PlayerContainerGesture>()?.Cancel();
			_stats.TakeDamage(amount);

			CameraShake.Add(shake);
			Sfx.Play("core:player_hurt", textPosition);
			Rumble.Play(Rumble.Hurt);
			SpawnHitImpact(sourcePosition);

			// Whether this is a weighty attack — it changes how much the hit pushes the hero back.
			bool attacking = _combatController != null && _combatController.IsAttacking;
			bool heavyHit = attacking && _combatController.HasHyperArmor;

			// Poise scales the posture damage and decides whether the hit is shrugged off.
			float poise = _stats.Poise;
			// A negative postureDamage means "use the damage". For example, 30 damage on a
			// hyper-armored heavy gives 30 × poise multiplier × 0.5.
			float posture = postureDamage >= 0f ? postureDamage : amount;
			posture *= PoiseRules.PostureTakenMultiplier(poise);
			if (heavyHit) posture *= hyperArmorPosture;
			bool shrugs = PoiseRules.ShrugsOff(posture, poise);

			// No posture damage once the hit has killed; wasStaggered is then false.
			bool wasStaggered = !_stats.IsDead && _posture != null && _posture.TakePostureDamage(posture, sourcePosition);
			bool postureLocks = _posture != null && _posture.LocksInput;

			// The flinch is skipped while a stagger holds input, mid-attack, or when poise shrugs
			// the hit off.
			if (!_stats.IsDead && !postureLocks && !attacking && !shrugs)
			{
				PlayHurtAnimation();
			}

			// A raised guard halves the push; a hit landing mid-attack or shrugged off by poise pushes
			// less, unless it staggered the hero.
			float pushback = knockback;
			// With knockback 6: blocking gives 3; mid-attack and not staggered gives 1.5 more ×
			// 0.5, or × 0.2 under hyper armor; a stagger keeps the full amount.
			if (_combatController != null && _combatController.IsBlocking)
				pushback *= 0.5f;
			if (!wasStaggered && attacking)
				pushback *= heavyHit ? hyperArmorPushback : attackingPushback;
			else if (!wasStaggered && shrugs)
				pushback *= attackingPushback;

			Push(sourcePosition, pushback);

			Flash();
		}

		/// <summary>
		/// Takes a critical hit from a well-timed enemy parry. This intentionally bypasses player guard
		/// resolution: the enemy gets its punish and the player eats the hit.
		/// </summary>
		public void TakeCriticalHit(float amount, Vector3 sourcePosition, float knockbackForce)
		{
			if (_stats == null) return;
			// The dodge controller's invulnerability is not checked, so a roll does not avoid the
			// riposte.
			if (_combatController != null && _combatController.IsInvulnerable) return;
			if (_death == null) _death = GetComponent<PlayerDeath>();
			if (_stats.IsDead || (_death != null && _death.IsDowned)) return;

			_combatController?.RegisterCombatActivity();

			var impactPoint = transform.position + Vector3.up * 1.4f;
			// The amount lands exactly as given: no Frost scaling, posture damage, hurt flinch or
			// gesture cancels.
			FloatingText.ShowDamage(Mathf.RoundToInt(amount), impactPoint, critical: true);
			FloatingText.ShowText("Critical!", impactPoint + Vector3.up * 0.35f, FloatingTextStyle.GuardBreak);
			// The critical hit overrides any dizzy sting.
			_controller?.CancelDizzy();
			_stats.TakeDamage(amount);

			CameraShake.Add(0.7f);
			Sfx.Play("core:riposte_hit", impactPoint);
			Sfx.Play("core:player_hurt", impactPoint);
			Rumble.Play(Rumble.Riposte);
			SpawnHitImpact(sourcePosition);

			// Hit-stop on the victim hero is what makes the punish *feel* like a punch.
			_combatController?.StartHitStop(0.08f);

			Push(sourcePosition, knockbackForce > 0f ? knockbackForce : defaultKnockback);
			Flash();
		}

		private void Flash()
		{
			// Only one flash runs at a time; a hit during a flash does not restart it. Coroutines
			// cannot start on an inactive object.
			if (!_isFlashing && _renderers != null && _renderers.Length > 0 && isActiveAndEnabled)
			{
				StartCoroutine(FlashRoutine());
			}
		}

		private void Push(Vector3 sourcePosition, float force)
		{
			if (_controller == null || force <= 0f) return;

			var direction = transform.position - sourcePosition;
			// Knockback is horizontal only.
			direction.y = 0f;
			// A source at the hero's own spot leaves a near-zero direction unnormalised, so the
			// push is practically nothing.
			if (direction.sqrMagnitude > 0.001f) direction.Normalize();
			_controller.ApplyKnockback(direction * force);
		}

		private void SpawnHitImpact(Vector3 sourcePosition)
		{
			if (hitImpactPrefab == null) return;

			Vector3 impactPos = GetImpactPoint(sourcePosition, hitImpactOffset);
			Quaternion impactRot = GetImpactRotation(impactPos, sourcePosition, orientImpactToSource);
			// The clamp keeps a zero or negative inspector scale from producing an invisible or
			// inverted effect.
			ImpactFxPool.Spawn(hitImpactPrefab, impactPos, impactRot, hitImpactLifetime, Mathf.Clamp(hitImpactScale, 0.01f, 10f));
		}

		private void SpawnParryImpact(Vector3 sourcePosition, bool perfect)
		{
			// Delegated to the combo effects whenever its glow material is wired; otherwise keep the
			// plain block burst.
			var effects = GetComponent<CombatComboEffects>();
			// Without a glow material, parries fall back to the plain block burst.
			if (effects != null && effects.GlowMaterial != null)
			{
				effects.Parry(sourcePosition, perfect);
				return;
			}
			SpawnBlockImpact(sourcePosition);
		}

		private void SpawnBlockImpact(Vector3 sourcePosition)
		{
			if (blockImpactPrefab == null) return;

			Vector3 impactPos = GetImpactPoint(sourcePosition, blockImpactOffset);
			Quaternion impactRot = GetImpactRotation(impactPos, sourcePosition, true);
			ImpactFxPool.Spawn(blockImpactPrefab, impactPos, impactRot, blockImpactLifetime, Mathf.Clamp(blockImpactScale, 0.01f, 10f));
		}

		private Vector3 GetImpactPoint(Vector3 sourcePosition, Vector3 extraOffset)
		{
			if (_characterController != null)
			{
				var localCenter = _characterController.center;
				var worldCenter = transform.TransformPoint(localCenter);

				// Escolher ponto no segmento vertical (cápsula) mais próximo da origem
				float halfSegment = Mathf.Max(0f, _characterController.height * 0.5f - _characterController.radius);
				float yMin = -halfSegment;
				float yMax = halfSegment;
				float targetOffset = Mathf.Clamp(sourcePosition.y - worldCenter.y, yMin, yMax);
				Vector3 capsuleCenter = worldCenter + Vector3.up * targetOffset;

				// Projetar na borda da cápsula em direção ao source para ficar na superfície
				Vector3 dirToSource = (capsuleCenter - sourcePosition);
				// A coincident source falls back to the hero's forward so Normalize never gets a
				// zero vector.
				if (dirToSource.sqrMagnitude < 0.0001f)
					dirToSource = transform.forward;
				dirToSource.Normalize();

				return capsuleCenter - dirToSource * _characterController.radius + extraOffset;
			}

			// Without a CharacterController, the hero is taken as a 0.5 radius around a point 1
			// unit up.
			Vector3 fallbackCenter = transform.position + Vector3.up * 1f;
			Vector3 fallbackDir = (fallbackCenter - sourcePosition);
			if (fallbackDir.sqrMagnitude < 0.0001f)
				fallbackDir = transform.forward;
			fallbackDir.Normalize();
			return fallbackCenter - fallbackDir * 0.5f + extraOffset;
		}

		private Quaternion GetImpactRotation(Vector3 impactPos, Vector3 sourcePosition, bool orientToSource)
		{
			if (!orientToSource)
				return Quaternion.identity;

			Vector3 dirToSource = (impactPos - sourcePosition);
			if (dirToSource.sqrMagnitude < 0.0001f)
				dirToSource = transform.forward;
			dirToSource.Normalize();
			// The effect's forward runs along the blow, from the source through the impact point.
			return Quaternion.LookRotation(dirToSource, Vector3.up);
		}

		private void ApplyImpactScale(GameObject fxInstance, GameObject prefab, float scale)
		{
			float multiplier = Mathf.Clamp(scale, 0.01f, 10f);
			Vector3 prefabScale = prefab != null ? prefab.transform.localScale : Vector3.one;
			fxInstance.transform.localScale = prefabScale * multiplier;

			foreach (var ps in fxInstance.GetComponentsInChildren<ParticleSystem>(true))
			{
				var main = ps.main;
				main.scalingMode = ParticleSystemScalingMode.Hierarchy;
			}
		}

		private System.Collections.IEnumerator FlashRoutine()
		{
			_isFlashing = true;

			if (_renderers == null || _renderers.Length == 0)
			{
				_isFlashing = false;
				yield break;
			}

			var originals = new List<(Material mat, Color baseColor, Color emission)>();
			foreach (var r in _renderers)
			{
				if (r == null) continue;

				// Renderer.materials gives each renderer its own material instances, so the tint
				// does not touch shared assets.
				foreach (var mat in r.materials)
				{
					if (mat == null) continue;

					var baseColor = mat.HasProperty("_BaseColor")
						? mat.GetColor("_BaseColor")
						: (mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white);

					var emission = mat.HasProperty("_EmissionColor")
						? mat.GetColor("_EmissionColor")
						: Color.black;

					originals.Add((mat, baseColor, emission));

					// With opacity 0.6, the colour moves 60% of the way to white.
					var flashColor = Color.Lerp(baseColor, Color.white, flashOpacity);
					var flashEmission = Color.Lerp(emission, Color.white * this.flashEmission, flashOpacity);

					if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", flashColor);
					if (mat.HasProperty("_Color")) mat.SetColor("_Color", flashColor);
					// The emission colour only shows with the _EMISSION keyword enabled.
					if (mat.HasProperty("_EmissionColor")) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", flashEmission); }
				}
			}

			yield return new WaitForSeconds(flashDuration);

			foreach (var o in originals)
			{
				var m = o.mat;
				// Materials destroyed during the wait are skipped.
				if (m == null) continue;

				if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", o.baseColor);
				if (m.HasProperty("_Color")) m.SetColor("_Color", o.baseColor);
				if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", o.emission);
			}

			_isFlashing = false;
		}

		private void PlayHurtAnimation()
		{
			if (_animator == null || string.IsNullOrEmpty(hurtStateName)) return;
			if (_combatController != null && _combatController.IsBlocking) return;

			// Damage owns the moment: cancel any roll or dizzy sting before the flinch plays.
			_controller?.CancelRoll();
			_controller?.CancelDizzy();
			// A hit interrupts whatever the hero is doing.
			_controller?.CancelDrink();

			if (_animator.runtimeAnimatorController != null)
			{
				// Crossfades on layer 1 over 0.05 s from the state's start, so repeated hits
				// restart the flinch.
				_animator.CrossFadeInFixedTime(hurtStateName, 0.05f, 1, 0f);
			}
		}
	}
}
