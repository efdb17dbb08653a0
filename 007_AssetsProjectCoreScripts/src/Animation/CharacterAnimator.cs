/*
 * Gives player and enemy driving code one shared vocabulary for an Animator: layer indices, state
 * names for IsName checks, timing constants for a few scripted moves, and parameter hashes
 * computed once when the class is first used. SetLocalVelocity writes the locomotion parameters
 * each frame from a world velocity. IsIn answers whether a layer is in, or heading into, a named
 * state. IsAttacking builds on IsIn by scanning the enemy attack names on the action layer.
 * Nothing here keeps per-animator state, so every call must pass the Animator it acts on.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.Animation
{
    /// <summary>
    /// 角色动画参数与状态的常量和工具。给玩家与敌人驱动代码一套
    /// 共用的参数名、状态名和层级号，别处不再写魔法字符串。
    /// </summary>
    public static class CharacterAnimator
    {
        /// <summary>
        /// Layer indices as IsIn uses them; they must match the layer order in the controller. IsIn
        /// returns false, rather than failing, when a controller has fewer layers than the index
        /// asked for.
        /// </summary>
        public const int BaseLayer = 0;
        public const int ActionLayer = 1;
        public const int GuardLayer = 2;

        /// <summary>
        /// Layer names kept beside the indices of the same layers; nothing in this class reads
        /// them.
        /// </summary>
        public const string ActionLayerName = "Action";
        public const string GuardLayerName = "Guard";

        /// <summary>
        /// State names are matched with AnimatorStateInfo.IsName, which accepts either the bare
        /// state name or the layer-qualified path, so each must equal the controller's state name
        /// exactly, case included.
        /// </summary>
        public const string LocomotionState = "Locomotion";
        public const string CrouchState = "Crouch";
        public const string WadeState = "Wade";
        public const string SwimState = "Swim";
        public const string EmptyState = "Empty";
        public const string HurtState = "Hurt";
        public const string DeathState = "Death";
        public const string GetUpState = "GetUp";
        public const string DizzySpinState = "DizzySpin";
        public const string DizzyFallState = "DizzyFall";
        public const string DizzySitState = "DizzySit";
        public const string DizzyGetUpState = "DizzyGetUp";
        public const string RollState = "Roll";
        public const string SpawnState = "Spawn";
        public const string BlockState = "Block";
        public const string BlockHitState = "BlockHit";
        public const string ParryState = "Parry";
        public const string RiposteState = "Riposte";
        public const string StaggerState = "Stagger";
        public const string StunnedState = "Stunned";
        public const string PostureBreakState = "PostureBreak";
        public const string PostureStunnedState = "PostureStunned";
        public const string CriticalHurtState = "CriticalHurt";
        public const string IdleLookState = "IdleLook";
        public const string IdleFidgetState = "IdleFidget";
        public const string IdlePutDownState = "IdlePutDown";
        public const string IdlePickUpState = "IdlePickUp";
        public const string IdleSitDownState = "IdleSitDown";
        public const string IdleSitState = "IdleSit";
        public const string IdleStandUpState = "IdleStandUp";
        public const string BenchSitDownState = "BenchSitDown";
        public const string BenchSitState = "BenchSit";
        public const string BenchStandUpState = "BenchStandUp";
        /// <summary>
        /// Bench timings, like the dismount and board ones below, are plain floats and no unit is
        /// checked here. The shown values keep each hop before its land and both before the
        /// matching length: 0.24 &lt; 0.52 &lt; 0.9 for sitting down, and 0.14 &lt; 0.4 &lt; 0.7
        /// for standing up.
        /// </summary>
        public const float BenchSitDownLength = 0.9f;
        public const float BenchHopAt = 0.24f;
        public const float BenchLandAt = 0.52f;
        public const float BenchSitPeriod = 3.2f;
        public const float BenchStandUpLength = 0.7f;
        public const float BenchStandHopAt = 0.14f;
        public const float BenchStandLandAt = 0.4f;
        public const string IdleBreadState = "IdleBread";
        public const string IdleBreadShareState = "IdleBreadShare";
        public const string IdleWarmState = "IdleWarm";
        public const string DrinkState = "Drink";
        public const string WeaponSwapState = "WeaponSwap";
        public const string PushState = "Push";
        public const string CutsceneListenState = "CutsceneListen";
        public const string CutsceneThrowBackState = "CutsceneThrowBack";
        public const string CutsceneDismountState = "CutsceneDismount";
        /// <summary>
        /// Same ordering for the dismount: 0.48 &lt; 0.8 &lt; 1.25.
        /// </summary>
        public const float DismountLength = 1.25f;
        public const float DismountHopAt = 0.48f;
        public const float DismountLandAt = 0.8f;
        public const string CutsceneBoardState = "CutsceneBoard";
        public const string StartleState = "Startle";
        public const float StartleLength = 1.1f;
        /// <summary>
        /// Board adds a turned mark after landing: 0.5 &lt; 0.82 &lt; 1.3 &lt; 1.5.
        /// </summary>
        public const float BoardLength = 1.5f;
        public const float BoardHopAt = 0.5f;
        public const float BoardLandAt = 0.82f;
        public const float BoardTurnedAt = 1.3f;
        public const string RoarState = "Roar";
        public const string JumpAttackState = "JumpAttack";
        public const string JumpHeavyAttackState = "JumpHeavyAttack";

        /// <summary>
        /// The same three strings also open EnemyAttackStates, so IsAttacking reports true when any
        /// of them plays on the action layer.
        /// </summary>
        public static readonly string[] AttackStates = {"Attack_01", "Attack_02", "Attack_03"};

        public static readonly string[] EnemyAttackStates =
        {
            "Attack_01", "Attack_02", "Attack_03",
            "Attack_04", "Attack_05", "Attack_06"
        };

        /// <summary>
        /// Heavy names are in neither attack list, so IsAttacking returns false while one of them
        /// plays.
        /// </summary>
        public static readonly string[] HeavyAttackStates = {"Heavy_01", "Heavy_02"};

        /// <summary>
        /// Each hash is computed once in the static initializer, so passing the int to SetFloat
        /// skips hashing the string on every frame. Each must name a parameter that exists in the
        /// controller.
        /// </summary>
        public static readonly int Speed = Animator.StringToHash("Speed");
        public static readonly int MoveX = Animator.StringToHash("MoveX");
        public static readonly int MoveZ = Animator.StringToHash("MoveZ");
        public static readonly int Guard = Animator.StringToHash("Guard");
        public static readonly int LowHealth = Animator.StringToHash("LowHealth");
        public static readonly int Crouch = Animator.StringToHash("Crouch");
        public static readonly int Wade = Animator.StringToHash("Wade");
        public static readonly int Swim = Animator.StringToHash("Swim");
        public static readonly int Grounded = Animator.StringToHash("Grounded");
        public static readonly int Jump = Animator.StringToHash("Jump");
        public static readonly int FreeFall = Animator.StringToHash("FreeFall");
        public static readonly int MotionSpeed = Animator.StringToHash("MotionSpeed");
        public static readonly int IsBlocking = Animator.StringToHash("IsBlocking");
        public static readonly int Attack = Animator.StringToHash("Attack");
        public static readonly int AttackSpeed = Animator.StringToHash("AttackSpeed");

        /// <summary>
        /// 把世界平面速度换成角色本地方向喂给混合树（MoveX/MoveZ 带阻尼），
        /// Speed 取平面速度大小。
        /// </summary>
        public static void SetLocalVelocity(Animator animator, Transform body, Vector3 worldVelocity, float damp,
            float deltaTime)
        {
            // A missing animator or body makes the call a no-op, so callers can run it before
            // their references are bound.
            if (animator == null || body == null)
            {
                return;
            }
            // Dropping y before both the local conversion and the magnitude keeps jumps and falls
            // out of the blend and out of Speed. Example: velocity (3, 5, 4) becomes (3, 0, 4),
            // and Speed is 5.
            worldVelocity.y = 0f;
            // Converts world axes into the body's axes. A body yawed 90° to face world +X and
            // moving at (3, 0, 0) yields local (0, 0, 3), so MoveZ heads toward 3 and MoveX toward
            // 0.
            Vector3 local = body.InverseTransformDirection(worldVelocity);
            animator.SetFloat(MoveX, local.x, damp, deltaTime);
            animator.SetFloat(MoveZ, local.z, damp, deltaTime);
            // Speed is set without damping, so it jumps to the new magnitude at once, while MoveX
            // and MoveZ ease toward theirs over damp using deltaTime.
            animator.SetFloat(Speed, worldVelocity.magnitude);
        }

        /// <summary>
        /// state 是不是 layer 层当前停着（含正驶向它的过渡）。过渡中以目标态
        /// 为准，别在战斗代码里散写 CurrentAnimatorStateInfo.IsName。
        /// </summary>
        public static bool IsIn(Animator animator, int layer, string stateName)
        {
            // A null animator, or a layer index at or past layerCount, yields false instead of an
            // out-of-range call.
            if (animator == null || layer >= animator.layerCount)
            {
                return false;
            }
            // Checked first, so during a transition the state being left still counts as a match.
            if (animator.GetCurrentAnimatorStateInfo(layer).IsName(stateName))
            {
                return true;
            }
            // During a transition the next state is also accepted, so for that span IsIn is true
            // for both the source state and the destination state.
            return animator.IsInTransition(layer) && animator.GetNextAnimatorStateInfo(layer).IsName(stateName);
        }

        /// <summary>
        /// Scans all six enemy attack names on the action layer and stops at the first match. With
        /// a null animator every IsIn is false, so the result is false.
        /// </summary>
        public static bool IsAttacking(Animator animator)
        {
            foreach (string state in EnemyAttackStates)
            {
                if (IsIn(animator, ActionLayer, state))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
