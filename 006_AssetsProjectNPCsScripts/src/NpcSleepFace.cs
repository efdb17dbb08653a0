using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>Swaps a sleeping NPC's facial mesh for the relaxed pose captured from this exact body, and closes the
    /// two eye bones almost completely.</summary>
    [DefaultExecutionOrder(1000)]
    [DisallowMultipleComponent]
    public sealed class NpcSleepFace : MonoBehaviour
    {
        public bool EyesClosed => closed;

        /// <summary>How many distinct mesh or bone assignments this instance currently supports. Zero means the
        /// catalog did not match this body and no eye bones were found.</summary>
        public int SupportedParts => faces.Count + eyes.Count;

        private NpcRoutine routine;
        private readonly List<Face> faces = new();
        private readonly List<Eye> eyes = new();
        private bool closed;

        /// <summary>Stores both expressions. Only the awake mesh is displayed during ordinary life: eye scale is a
        /// display state, not a persistent local transform.</summary>
        public void Bind()
        {
            // The current mesh is restored to awake first, so a re-bind never records the asleep
            // mesh as the awake one.
            Apply(false);
            faces.Clear();
            eyes.Clear();
            routine = GetComponent<NpcRoutine>();
            // With no catalog there are no face pairs, and only the eyes close.
            NpcSleepFaceCatalog catalog = Resources.Load<NpcSleepFaceCatalog>("NpcSleepFaces/Catalog");
            foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh asleep = catalog != null ? catalog.Find(filter.sharedMesh) : null;
                if (asleep != null)
                    faces.Add(new Face { Filter = filter, Awake = filter.sharedMesh, Asleep = asleep });
            }
            HashSet<string> seen = new();
            foreach (Transform transform in GetComponentsInChildren<Transform>(true))
                if ((transform.name == "eye_l" || transform.name == "eye_r") && seen.Add(transform.name))
                    eyes.Add(new Eye { Bone = transform, Scale = transform.localScale });
        }

        /// <summary>Shows the closed or ordinary face immediately.</summary>
        public void Apply(bool asleep)
        {
            foreach (Face face in faces)
                if (face.Filter != null)
                    face.Filter.sharedMesh = asleep ? face.Asleep : face.Awake;
            foreach (Eye eye in eyes)
                if (eye.Bone != null && (asleep || closed))
                    eye.Bone.localScale = asleep
                        ? new Vector3(eye.Scale.x, eye.Scale.y * 0.055f, eye.Scale.z)
                        : eye.Scale;
            // Set last, because the eye check above reads the previous state.
            closed = asleep;
        }

        /// <summary>Late in the frame so it survives the Animator's eye-bone keys.</summary>
        private void LateUpdate() => Apply(routine != null && routine.IsAsleep);
        /// <summary>
        /// The awake face always comes back when the component is disabled.
        /// </summary>
        private void OnDisable() => Apply(false);

        private struct Face { public MeshFilter Filter; public Mesh Awake, Asleep; }
        private struct Eye { public Transform Bone; public Vector3 Scale; }
    }

    /// <summary>Pairs each awake mesh with its captured relaxed mesh.</summary>
    public sealed class NpcSleepFaceCatalog : ScriptableObject
    {
        [System.Serializable]
        public struct Face
        {
            public Mesh Awake;
            public Mesh Asleep;
        }

        public Face[] Faces = System.Array.Empty<Face>();

        public Mesh Find(Mesh awake)
        {
            // The first pair whose awake mesh matches wins; with no match the result is null.
            foreach (Face pair in Faces)
                if (pair.Awake == awake)
                    return pair.Asleep;
            return null;
        }
    }
}
