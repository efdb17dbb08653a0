using System.Collections.Generic;
using Assets.Project.Items.Scripts;
using Assets.Project.Player.Scripts.Equipment;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Interaction
{
    /// <summary>
    /// Moves the hero's equipment models onto an armor stand (the mannequin's bones for
    /// armour, the racks for hand items) and back. Groups move one after the other, each
    /// on its own slice of time. Within its slice a piece travels along a sine arc from
    /// its seat on the hero to its seat on the stand.
    /// </summary>
    public sealed class ArmorStandStow
    {
        /// <summary>
        /// Each group's slice lasts Segment seconds. Turn is a lead-in before the first slice
        /// begins.
        /// </summary>
        public const float Segment = 0.9f;
        public const float Turn = 0.3f;
        /// <summary>
        /// There is one clip slice per Group value, from Hands (0) through Back (4).
        /// </summary>
        public const int ClipSegments = 5;
        public const float RackTilt = 7f;

        public enum Group
        {
            Hands = 0,
            Head = 1,
            Body = 2,
            Legs = 3,
            Back = 4
        }

        /// <summary>
        /// The clip is cut by enum value, not by run order. Back runs second in Order but plays
        /// clip slice 4.
        /// </summary>
        public static int ClipSegment(Group group)
        {
            return (int)group;
        }

        /// <summary>
        /// With all five groups present, a run lasts 0.3 + 5 × 0.9 = 4.8.
        /// </summary>
        public float Length => Turn + Groups.Count * Segment;

        public bool Any => Groups.Count > 0;

        /// <summary>
        /// Legs and feet share the Legs group, and their covered renderers are merged. Hands and
        /// Back get no covered renderers.
        /// </summary>
        public static ArmorStandStow ForHero(PlayerEquipment equipment, HomeArmorStand stand, Transform heroRig, AnimationClip standing)
        {
            var hidden = new Dictionary<Group, IReadOnlyList<Renderer>>();
            hidden[Group.Head] = equipment.CoveredRenderers(EquipmentSlot.Head);
            // Join also drops nulls and duplicates from the single body list. The head list is
            // kept as given, and Reveal skips its nulls.
            hidden[Group.Body] = Join(equipment.CoveredRenderers(EquipmentSlot.Body));
            hidden[Group.Legs] = Join(equipment.CoveredRenderers(EquipmentSlot.Legs), equipment.CoveredRenderers(EquipmentSlot.Feet));
            return new ArmorStandStow(stand, heroRig, standing,
                equipment.PrimaryModel != null ? equipment.PrimaryModel.transform : null,
                equipment.ShieldModel != null ? equipment.ShieldModel.transform : null,
                Parts(equipment, EquipmentSlot.Head),
                Parts(equipment, EquipmentSlot.Body),
                Parts(equipment, EquipmentSlot.Legs, EquipmentSlot.Feet),
                equipment.TakeHandModel,
                equipment.RestoreHandModels,
                equipment.BackModel != null ? equipment.BackModel.transform : null,
                hidden);
        }

        /// <summary>
        /// This is lazy, so the slots are read only when the constructor enumerates them, after the
        /// mannequin exists. Null parts are skipped.
        /// </summary>
        private static IEnumerable<Transform> Parts(PlayerEquipment equipment, params EquipmentSlot[] slots)
        {
            foreach (var slot in slots)
            {
                foreach (var part in equipment.ArmorParts(slot))
                {
                    if (part != null)
                    {
                        yield return part.transform;
                    }
                }
            }
        }

        private static IReadOnlyList<Renderer> Join(params IReadOnlyList<Renderer>[] lists)
        {
            var result = new List<Renderer>();
            foreach (var list in lists)
            {
                foreach (var renderer in list)
                {
                    // A renderer covered by both legs and feet is listed once.
                    if (renderer != null && !result.Contains(renderer))
                    {
                        result.Add(renderer);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// One moved model. Hero-side pose (local to HeroParent) and stand-side pose
        /// (local to StandParent) are stored separately.
        /// </summary>
        sealed class Piece
        {
            /// <summary>null once a hand model could not be taken.</summary>
            public Transform Model;
            /// <summary>The model's original parent on the hero.</summary>
            public Transform HeroParent;
            /// <summary>The mannequin's matching bone; unused for hand items.</summary>
            public Transform StandParent;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public Vector3 StandPosition;
            public Quaternion StandRotation;
            public bool Hand;
            public bool Left;
            public bool Taken;
            public float Grab;
            public float Release;
            public float Arc;
        }

        /// <summary>Unequip runs in this order; donning runs it in reverse.</summary>
        public static readonly Group[] Order =
        {
            Group.Hands, Group.Back, Group.Head, Group.Body, Group.Legs
        };

        /// <summary>
        /// This holds only pieces that found a seat, so every non-hand piece here has a
        /// StandParent.
        /// </summary>
        private readonly Dictionary<Group, List<Piece>> pieces = new Dictionary<Group, List<Piece>>();
        private readonly Dictionary<Group, IReadOnlyList<Renderer>> covered = new Dictionary<Group, IReadOnlyList<Renderer>>();
        private readonly HomeArmorStand stand;
        private readonly System.Func<bool, Transform> takeHand;
        private readonly System.Action restoreHands;
        /// <summary>
        /// These are the groups that got at least one piece, in Order's sequence. Their index picks
        /// the time slice.
        /// </summary>
        public readonly List<Group> Groups = new List<Group>();

        /// <summary>hidden lists, per piece group, the renderers that group's models
        /// cover on the hero: they are shown while those models are away from the hero
        /// and hidden again on Restore.</summary>
        public ArmorStandStow(HomeArmorStand stand, Transform heroRig, AnimationClip standing,
            Transform right, Transform left, IEnumerable<Transform> head,
            IEnumerable<Transform> body, IEnumerable<Transform> legs,
            System.Func<bool, Transform> takeHand, System.Action restoreHands,
            Transform back = null, IDictionary<Group, IReadOnlyList<Renderer>> hidden = null)
        {
            if (hidden != null)
            {
                foreach (var pair in hidden)
                {
                    // Null or empty lists are dropped, so Reveal does nothing for those groups.
                    if (pair.Value != null && pair.Value.Count > 0)
                    {
                        covered[pair.Key] = pair.Value;
                    }
                }
            }

            this.stand = stand;
            this.takeHand = takeHand;
            this.restoreHands = restoreHands;
            // Without a stand or rig no pieces are added, so Groups stays empty, Any is false and
            // At never reports a group. Covered renderers are still kept so that Restore hides
            // them.
            if (stand == null || heroRig == null)
            {
                return;
            }

            // The mannequin must exist before Add looks up bones by name.
            stand.Skeleton(heroRig, standing);

            if (right != null)
            {
                // Grab and release are fractions of the group's slice. The right hand moves over
                // 0.16–0.38 and the left over 0.56–0.78, so the hands go one after the other.
                Add(Group.Hands, right, hand: true, left: false, grab: 0.16f, release: 0.38f, arc: 0.06f);
            }
            if (left != null)
            {
                Add(Group.Hands, left, hand: true, left: true, grab: 0.56f, release: 0.78f, arc: 0.06f);
            }
            foreach (var model in head)
            {
                Add(Group.Head, model, false, false, Turn, 0.68f, 0.07f);
            }
            foreach (var model in body)
            {
                Add(Group.Body, model, false, false, Turn, 0.72f, 0.10f);
            }
            foreach (var model in legs)
            {
                // Leg pieces start at 0.36 of their slice, a little later than head and body at
                // 0.3.
                Add(Group.Legs, model, false, false, 0.36f, 0.72f, 0.03f);
            }
            if (back != null)
            {
                AddBack(back, heroRig);
            }

            foreach (var group in Order)
            {
                if (pieces.ContainsKey(group))
                {
                    Groups.Add(group);
                }
            }
        }

        /// <summary>A backpack sits on a mount below a bone; its stand parent is the
        /// mannequin's twin of that bone, and its stand seat is its pose relative to
        /// that bone.</summary>
        private void AddBack(Transform model, Transform heroRig)
        {
            var parent = model.parent;
            // The seat is taken from the bone above the mount, not from the mount itself.
            var pose = parent != null ? parent.parent : null;
            if (parent == null || pose == null)
            {
                return;
            }
            var piece = new Piece { Model = model, HeroParent = parent, Position = model.localPosition, Rotation = model.localRotation, Scale = model.localScale };
            var seat = stand.Bone(pose.name);
            if (seat == null)
            {
                return;
            }
            piece.StandParent = seat;
            // This is stored in the bone's local space, scale included, so TransformPoint on the
            // twin bone gives back the same offset.
            piece.StandPosition = pose.InverseTransformPoint(model.position);
            piece.StandRotation = Quaternion.Inverse(pose.rotation) * model.rotation;
            piece.Grab = Turn;
            piece.Release = 0.72f;
            piece.Arc = 0.1f;
            List<Piece> list;
            if (!pieces.TryGetValue(Group.Back, out list))
            {
                pieces[Group.Back] = list = new List<Piece>();
            }
            list.Add(piece);
        }

        /// <summary>Name-based so the skeleton locates its twin; hands go to the racks
        /// instead.</summary>
        private void Add(Group group, Transform model, bool hand, bool left, float grab, float release, float arc)
        {
            // The stand seat starts as the hero-side local pose, because the twin bone has the
            // same name and local frame.
            var piece = new Piece
            {
                Model = model,
                HeroParent = model.parent,
                Position = model.localPosition,
                Rotation = model.localRotation,
                Scale = model.localScale,
                Hand = hand,
                Left = left,
                Grab = grab,
                Release = release,
                Arc = arc,
                StandPosition = model.localPosition,
                StandRotation = model.localRotation
            };
            // A model at the scene root has no bone name to match and is not moved.
            if (model.parent == null)
            {
                return;
            }
            if (!hand)
            {
                // This returns the first bone of that name, searched depth first.
                var bone = stand.Bone(model.parent.name);
                // A part the mannequin has no twin for is left where it is.
                if (bone == null)
                {
                    return;
                }
                piece.StandParent = bone;
            }
            List<Piece> list;
            if (!pieces.TryGetValue(group, out list))
            {
                pieces[group] = list = new List<Piece>();
            }
            list.Add(piece);
        }

        /// <summary>After Turn, each group gets one Segment in turn; when wearing, the
        /// groups run in reverse order and their progress runs from 1 to 0.</summary>
        public bool At(float time, bool wearing, out Group group, out float progress, out float clipTime)
        {
            group = Group.Hands;
            progress = 0f;
            clipTime = 0f;
            // Example with three groups at time 1.5: phase is 1.2, slot is 1 and local is 0.33.
            // When wearing, this picks Groups[1] with progress 0.67.
            var phase = time - Turn;
            if (phase < 0f || Groups.Count == 0)
            {
                return false;
            }
            // Past the last slice the slot stays on the last group and local clamps to 1, so the
            // run holds its end pose.
            var slot = Mathf.Min(Groups.Count - 1, (int)(phase / Segment));
            var local = Mathf.Clamp01((phase - slot * Segment) / Segment);
            group = wearing ? Groups[Groups.Count - 1 - slot] : Groups[slot];
            progress = wearing ? 1f - local : local;
            // Body at progress 0.5 gives a clip time of 2 × 0.9 + 0.45 = 2.25.
            clipTime = ClipSegment(group) * Segment + progress * Segment;
            return true;
        }

        /// <summary>`wearing` runs the stow in reverse, from the stand back onto the hero.</summary>
        public void Apply(float time, bool wearing)
        {
            Group current;
            float local;
            float clipTime;
            if (!At(time, wearing, out current, out local, out clipTime))
            {
                return;
            }
            var index = Groups.IndexOf(current);
            for (var i = 0; i < Groups.Count; i++)
            {
                // Before its own slice a piece is still where it started, after it has
                // arrived; only the current group moves.
                float s;
                if (i == index)
                {
                    s = local;
                }
                else
                {
                    s = wearing ? (i > index ? 0f : 1f) : (i < index ? 1f : 0f);
                }
                var visible = false;
                foreach (var piece in pieces[Groups[i]])
                {
                    // InverseLerp clamps, so t is 0 before Grab and 1 after Release. At s = 0.27
                    // the right hand is at t = 0.5.
                    var t = Mathf.InverseLerp(piece.Grab, piece.Release, s);
                    Place(piece, t);
                    // A group's covered renderers come on as soon as any of its pieces has left
                    // the hero.
                    visible |= t > 0f;
                }
                Reveal(Groups[i], visible);
            }
        }

        /// <summary>s = 0 puts the model on its hero seat, s = 1 on its stand seat, and
        /// anything between carries it along an arc in world space.</summary>
        private void Place(Piece piece, float s)
        {
            if (piece.Model == null)
            {
                return;
            }
            if (piece.Hand && !piece.Taken)
            {
                // Nothing to hold at the very start of the run, so nothing to take.
                if (s <= 0f)
                {
                    return;
                }
                // This is called at most once per hand piece because Taken is then set. A null
                // result drops the piece for the rest of the run.
                var taken = takeHand != null ? takeHand(piece.Left) : null;
                if (taken == null)
                {
                    piece.Model = null;
                    return;
                }
                piece.Taken = true;
            }
            if (s <= 0f)
            {
                // This reattaches the piece with its stored local pose. Attach does nothing if the
                // piece is already there.
                Attach(piece, piece.HeroParent);
                return;
            }
            StandPose(piece, out var standPosition, out var standRotation);
            if (s >= 1f)
            {
                if (piece.Hand)
                {
                    // Hand items keep their world pose on the stand rather than a local seat.
                    piece.Model.SetParent(stand.transform, true);
                    piece.Model.SetPositionAndRotation(standPosition, standRotation);
                    return;
                }
                AttachToStand(piece);
                return;
            }
            // The start is recomputed from the hero bone every frame, so the arc follows a hero
            // that moves.
            var start = piece.HeroParent != null ? piece.HeroParent.TransformPoint(piece.Position) : piece.Model.position;
            var src = piece.HeroParent != null ? piece.HeroParent.rotation * piece.Rotation : piece.Model.rotation;
            var p = Mathf.SmoothStep(0f, 1f, s);
            // The piece is detached to the scene root so the arc runs in world space, and
            // worldPositionStays keeps its size. SmoothStep eases both ends. The lift peaks at p =
            // 0.5, for example 0.1 above the straight line for body pieces.
            piece.Model.SetParent(null, true);
            piece.Model.SetPositionAndRotation(
                Vector3.Lerp(start, standPosition, p) + Vector3.up * (piece.Arc * Mathf.Sin(Mathf.PI * p)),
                Quaternion.Slerp(src, standRotation, p)
            );
        }

        /// <summary>Body parts go to their mannequin seat; right and left hands go to
        /// their own rack, or to the stand itself when that rack is missing.</summary>
        private void StandPose(Piece piece, out Vector3 position, out Quaternion rotation)
        {
            if (!piece.Hand)
            {
                // StandParent is never null here, because Add and AddBack keep only non-hand
                // pieces that found a bone.
                position = piece.StandParent.TransformPoint(piece.StandPosition);
                rotation = piece.StandParent.rotation * piece.StandRotation;
                return;
            }
            // A missing rack falls back to the stand's own transform.
            var rack = piece.Left ? stand.RackOff : stand.RackMain;
            if (rack == null)
            {
                rack = stand.transform;
            }
            PlayerEquipment.LeanPose(piece.Model, rack, 7f, out position, out rotation);
        }

        /// <summary>Puts an armour piece on its mannequin seat.</summary>
        private static void AttachToStand(Piece piece)
        {
            // This is skipped when the piece is already seated, so repeated frames at s = 1 do not
            // rewrite the pose.
            if (piece.StandParent == null || piece.Model.parent == piece.StandParent)
            {
                return;
            }
            piece.Model.SetParent(piece.StandParent, false);
            piece.Model.localPosition = piece.StandPosition;
            piece.Model.localRotation = piece.StandRotation;
            // The hero-side local scale fits because the mannequin bones carry the hero's scale.
            piece.Model.localScale = piece.Scale;
        }

        private static void Attach(Piece piece, Transform parent)
        {
            if (parent == null || piece.Model.parent == parent)
            {
                return;
            }
            piece.Model.SetParent(parent, false);
            piece.Model.localPosition = piece.Position;
            piece.Model.localRotation = piece.Rotation;
            piece.Model.localScale = piece.Scale;
        }

        /// <summary>Leave everything exactly as it was found.</summary>
        public void Restore()
        {
            // Hand pieces are left to restoreHands. Other pieces return to their hero bone with
            // their stored pose.
            foreach (var list in pieces.Values)
            {
                foreach (var piece in list)
                {
                    if (piece.Model != null && !piece.Hand)
                    {
                        Attach(piece, piece.HeroParent);
                    }
                }
            }
            foreach (var group in covered.Keys)
            {
                // Passing false disables the covered renderers again.
                Reveal(group, false);
            }
            restoreHands?.Invoke();
        }

        /// <summary>
        /// Passing off = true enables the renderers, so they show while the covering armour is
        /// away.
        /// </summary>
        private void Reveal(Group group, bool off)
        {
            IReadOnlyList<Renderer> renderers;
            if (!covered.TryGetValue(group, out renderers))
            {
                return;
            }
            foreach (var renderer in renderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = off;
                }
            }
        }
    }
}
