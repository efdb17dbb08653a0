using System;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Elias's lost crate. Until the thief is defeated, interacting runs the scene's encounter;
    /// afterwards the lid is opened by hand and the crate is then carried. If it was dropped too far
    /// away or outside this scene, or the hero dies, it goes back where it was.
    /// </summary>
    public sealed class LostCargoBox : MonoBehaviour, IInteractable, IDeferredInteraction
    {
        /// <summary>
        /// The encounter wired by the scene, run while the thief is not yet defeated. Returns whether
        /// it was handled.
        /// </summary>
        public Func<bool> Examine;

        public Transform Transform => transform;
        public float InteractionRadius => 1.8f;

        public bool IsInteractionPending { get; private set; }

        /// <summary>Defeated and opened: any interaction carries it.</summary>
        public bool Opened => Storage.Player.Get("core:request/lost_cargo/opened") == 1;

        /// <summary>The thief is dead; no second fight can follow any carrying.</summary>
        public bool Defeated => Storage.Player.Get("core:request/lost_cargo/thief") == 1;

        /// <summary>
        /// A dynamically placed crate: instead of going back to its home position it is destroyed.
        /// </summary>
        public bool TemporaryDrop { get; set; }

        /// <summary>True while a cinematic owns the lid pivot.</summary>
        public bool CinematicLid { get; set; }

        public Vector3 HomePosition { get; private set; }
        public Transform Lid { get; private set; }
        Renderer[] _renderers;
        Collider[] _colliders;
        Transform _clasp;
        Transform _hero;
        Quaternion _homeRotation;
        float _lidAngle;
        IDisposable _died;

        void Awake()
        {
            // The home pose is captured before anything can move the crate, and every reset and
            // failed drop goes back to it.
            HomePosition = transform.position;
            _homeRotation = transform.rotation;
            _renderers = GetComponentsInChildren<Renderer>(true);
            _colliders = GetComponentsInChildren<Collider>(true);
            Lid = ContainerGesture.FindLid(transform);
            _clasp = transform.Find("CargoLock");
        }

        void OnEnable()
        {
            // Deaths are heard only while the crate is enabled. OnDisable disposes the handle.
            _died = EventBus.Subscribe<PlayerDiedEvent>(_ => CargoCarry.ReturnToSafety());
        }

        void OnDisable()
        {
            _died?.Dispose();
            _died = null;
            // Clearing this keeps a gesture cut short by disabling from blocking CanInteract after
            // the crate is enabled again.
            IsInteractionPending = false;
        }

        public string GetPromptText()
        {
            if (Defeated)
            {
                return Opened ? "Carry Elias's cargo" : "Open Elias's crate";
            }

            return "Examine Elias's crate";
        }

        /// <summary>Available once the request is taken and nothing else holds the crate.</summary>
        public bool CanInteract()
        {
            // A gesture already in flight, or a crate already in hand, blocks every other
            // interaction.
            if (IsInteractionPending || CargoCarry.IsHeld)
            {
                return false;
            }

            // Before any encounter, only after the offer; once the fight is active, it owns the crate.
            if (!Defeated && Storage.Player.Get("core:request/lost_cargo/fight_active") == 1)
            {
                return false;
            }

            return SideQuests.IsTaken(SideQuests.Find("core:request/lost_cargo"));
        }

        public bool Interact()
        {
            // An open UI window swallows the interaction even when CanInteract allows it.
            if (!CanInteract() || GameUi.IsWindowOpen)
            {
                return false;
            }

            if (!Defeated)
            {
                // With no encounter wired, the interaction is simply reported as unhandled.
                return Examine?.Invoke() ?? false;
            }

            // The contact side depends on where the player stands, so with no player there is
            // nothing to do.
            var carrier = GameObject.FindGameObjectWithTag("Player");
            if (carrier == null)
            {
                return false;
            }

            if (!Opened)
            {
                // Opening poses the lid, so a crate without one cannot be opened by hand.
                if (Lid == null)
                {
                    return false;
                }

                // This is set before the request so Update stops easing the lid while the gesture
                // owns it. Finished clears it.
                IsInteractionPending = true;
                // The opening crouch uses the carry contact raised by a further 0.11.
                var crouchPoint = PickupContact(transform, carrier.transform.position, out var opening)
                    + Vector3.up * 0.11f;
                // Valid is checked again by the gesture, so a destroyed crate or an already opened
                // lid drops the request.
                if (!PickupGesture.Handler?.Invoke(new PickupGesture.Request {
                    Target = transform,
                    Contact = () => crouchPoint,
                    Facing = opening,
                    Radius = InteractionRadius,
                    Valid = () => this != null && Defeated && !Opened,
                    Commit = () =>
                    {
                        // Persisting the flag makes Opened true, and Update then swings the lid to
                        // 75 degrees by itself.
                        Storage.Player.Set("core:request/lost_cargo/opened", 1);
                        Sfx.Play("core:chest_open", transform.position);
                        return true;
                    },
                    Finished = () => IsInteractionPending = false
                }) ?? false)
                {
                    // A missing or refusing handler would otherwise leave the crate blocked for
                    // good.
                    IsInteractionPending = false;
                }
                // Opening never counts as handled. Carrying is a second, separate interaction.
                return false;
            }

            // The contact and facing are fixed when the interaction starts and are not recomputed
            // as the player moves.
            var contact = PickupContact(transform, carrier.transform.position, out var facing);
            return PickupGesture.Handler?.Invoke(new PickupGesture.Request {
                Target = transform,
                Contact = () => contact,
                Facing = facing,
                Valid = () => this != null && CanInteract(),
                Radius = InteractionRadius,
                Commit = () => CargoCarry.Handler?.Invoke(transform) ?? false
            }) ?? false;
        }

        /// <summary>Poses the lid at the given opening angle around its local X axis.</summary>
        public void SampleLid(float angle)
        {
            _lidAngle = angle;
            if (Lid != null)
            {
                // The angle is negated about local X. 0 is the closed pose that Update eases back
                // to.
                Lid.localRotation = Quaternion.Euler(-angle, 0f, 0f);
            }
        }

        /// <summary>
        /// The cargo is a crouch at whichever side the hero is already at: a contact on that side
        /// whose facing looks back at the box.
        /// </summary>
        public static Vector3 PickupContact(Transform box, Vector3 hero, out Quaternion facing)
        {
            var local = box.InverseTransformPoint(hero);
            // The side wins only when |x| exceeds 4/3 of |z|. For example, local (1, 0, 0.7) picks
            // the side and (1, 0, 0.8) picks front or back.
            var sideward = Mathf.Abs(local.x) > 1.3333333f * Mathf.Abs(local.z);
            var outward = sideward ? Vector3.right * Mathf.Sign(local.x)
                : Vector3.forward * (local.z > 0f ? 1f : -1f);
            facing = Quaternion.LookRotation(-box.TransformDirection(outward));
            // The side contact sits 0.26 out and 0.16 along the facing's right, and front or back
            // sits 0.2 out and 0.24 right. Both are 0.3 up.
            return box.position + box.TransformDirection(outward) * (sideward ? 0.26f : 0.2f)
                + facing * Vector3.right * (sideward ? 0.16f : 0.24f) + Vector3.up * 0.3f;
        }

        void Update()
        {
            if (_hero == null)
            {
                // The player may appear after this crate, so the lookup is retried every frame
                // until it is found.
                _hero = GameObject.FindGameObjectWithTag("Player")?.transform;
            }

            if (Storage.Player.Get("core:request/lost_cargo/dropped") == 1)
            {
                var scene = gameObject.scene.name;
                var position = default(Vector3);
                // With no player found yet, the 35-unit distance check is skipped and any drop in
                // this scene is kept.
                if (CargoCarry.TryDrop(scene, out position) && (_hero == null || Vector3.Distance(_hero.position, position) < 35f))
                {
                    // The drop point keeps the home rotation whatever the drop orientation was.
                    transform.SetPositionAndRotation(position, _homeRotation);
                }
                else
                {
                    CargoCarry.ReturnToSafety();
                    if (TemporaryDrop)
                    {
                        // The return skips the rest of this frame's work on an object being
                        // destroyed.
                        Destroy(gameObject);
                        return;
                    }
                    transform.SetPositionAndRotation(HomePosition, _homeRotation);
                }
            }
            else
            {
                if (TemporaryDrop)
                {
                    Destroy(gameObject);
                    return;
                }
                // When not dropped, the crate is pinned to its home pose every frame, whatever
                // moved it.
                transform.SetPositionAndRotation(HomePosition, _homeRotation);
            }

            // On screen only while it is on offer and not carried.
            var show = !CargoCarry.IsHeld
                && !SideQuests.IsCompleted(SideQuests.Find("core:request/lost_cargo"));
            // The null checks cover children destroyed since Awake cached them.
            foreach (var renderer in _renderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = show;
                }
            }

            foreach (var collider in _colliders)
            {
                if (collider != null)
                {
                    collider.enabled = show;
                }
            }

            // The padlock lives on the crate, off the lid: once open it is simply not there.
            if (_clasp != null)
            {
                _clasp.gameObject.SetActive(!Opened);
            }

            // Only the number drives the lid unless a cinematic owns the pivot.
            if (!IsInteractionPending && !CinematicLid)
            {
                // The lid eases at 150 degrees per second, so a full 0-to-75 swing takes half a
                // second.
                SampleLid(Mathf.MoveTowards(_lidAngle, Opened ? 75f : 0f, Time.deltaTime * 150f));
            }
        }
    }
}
