/*
 * An interactable passage that sends the player to a named spawn point in another scene. Whether
 * it opens is decided on each interaction from three things: a manual lock flag, a set of storage
 * keys that must all be set, and an optional key that blocks it for good. A locked or blocked
 * passage only shows a message through InteractionInspection, and it can also stay
 * non-interactable until its unlock keys are set. When travel goes ahead, a step sound plays
 * across scenes and SceneTravel.Go loads the target with an optional loading caption.
 */
using Assets.Project.Core.Scripts.Audio;
using static Assets.Project.Core.Scripts.GameState.Storage;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Scenes;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>Interactable door leading to another scene (travelled to via SceneTravel).
    /// <see cref="TargetScene"/> must also be listed in the Build Profile so its build index
    /// exists. Place a SpawnPoint with <see cref="TargetSpawnId"/> there to decide where the
    /// player arrives.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider))]
    public class ScenePassage : MonoBehaviour, IInteractable
    {
        [Header("Destino")]
        [Tooltip("Cena de jogo de destino (precisa estar no Build Profile). Ex.: Catacomb_1")]
        [SerializeField] private string targetScene = "World";
        [Tooltip("Id do SpawnPoint de chegada na cena de destino.")]
        [SerializeField] private string targetSpawnId = "start";

        [Header("Texto")]
        [Tooltip("Prompt de interação.")]
        [SerializeField] private string prompt = "Enter";
        [Tooltip("Legenda da tela de carregamento (vazio = sem legenda).")]
        [SerializeField] private string loadingCaption = "";

        [Header("Interação")]
        [SerializeField] private float interactionRadius = 2.2f;
        [Tooltip("Trancada: interagir só mostra o aviso.")]
        [SerializeField] private bool locked;
        [SerializeField] private string lockedMessage = "Locked";

        [Tooltip("Chave da storage do mundo que destranca a passagem quando vale 1. Vazio = só o 'Locked' vale.")]
        [SerializeField] private string unlockStorageKey = "";
        [Tooltip("Outras chaves que também precisam valer 1.")]
        [SerializeField] private string[] extraUnlockKeys = new string[0];
        [Tooltip("Enquanto as chaves de destrancar não valem 1, nem aparece (o buraco ainda escondido sob as caixas).")]
        [SerializeField] private bool hiddenUntilUnlocked;
        [Tooltip("Chave da storage do mundo que fecha a passagem para sempre quando vale 1 (ex. o túnel do armazém desabou). Vazio = nunca.")]
        [SerializeField] private string blockedStorageKey = "";
        [SerializeField] private string blockedMessage = "It caved in. There's no getting through anymore.";
        [Tooltip("Som ao atravessar (id do SoundBank). Vazio = pelo texto: \"Descer…\" toca a escada descendo, \"Subir…\" a escada subindo.")]
        [SerializeField] private string travelSound = "";
        [Tooltip("Aviso quando a cena de destino não está no build (andar ainda não feito).")]
        [SerializeField] private string missingSceneMessage = "The way ahead is blocked.";
        /// <summary>
        /// Cache of the main unlock key followed by the extras, built on first use. Only
        /// SetUnlockKeys clears it, so key changes must go through that method to take effect.
        /// </summary>
        private string[] _unlockKeys;

        public Transform Transform => transform;
        public float InteractionRadius => interactionRadius;
        public string TargetScene => targetScene;
        public string TargetSpawnId => targetSpawnId;
        public string UnlockStorageKey => unlockStorageKey;
        /// <summary>
        /// Any one of three conditions is enough to lock: the flag, unlock keys that
        /// StorageKeys.AllSet does not accept, or the blocked key.
        /// </summary>
        public bool Locked => locked || !StorageKeys.AllSet(UnlockKeys) || Blocked;
        /// <summary>
        /// An empty key never blocks; otherwise the world storage value, read with 0 as the
        /// default, must be exactly 1.
        /// </summary>
        public bool Blocked => !string.IsNullOrEmpty(blockedStorageKey) && World.Get(blockedStorageKey, 0) == 1;
        private string[] UnlockKeys
        {
            get
            {
                if (_unlockKeys == null)
                {
                    // Slot 0 holds unlockStorageKey and the extras are copied in after it, so main
                    // "a" with extras {"b"} gives {"a", "b"} before normalizing.
                    var keys = new string[extraUnlockKeys.Length + 1];
                    keys[0] = unlockStorageKey;
                    System.Array.Copy(extraUnlockKeys, 0, keys, 1, extraUnlockKeys.Length);
                    _unlockKeys = StorageKeys.Normalize(keys);
                }
                return _unlockKeys;
            }
        }

        /// <summary>
        /// Locked passages still count as interactable so the player sees the lock message. Only a
        /// load in progress, or a hidden passage whose keys are not all set, refuses.
        /// </summary>
        public bool CanInteract() { return !SceneLoader.IsLoading && (!hiddenUntilUnlocked || StorageKeys.AllSet(UnlockKeys)); }

        public string GetPromptText() { return prompt; }

        public bool Interact()
        {
            // The lock test comes first. A blocked passage shows blockedMessage in preference to
            // lockedMessage, even when other lock conditions also hold.
            if (Locked)
            {
                InteractionInspection.Show(prompt, transform, interactionRadius, Blocked ? blockedMessage : lockedMessage);
                return false;
            }
            // A target that cannot be loaded from the build shows missingSceneMessage instead of
            // attempting travel.
            if (!Application.CanStreamedLevelBeLoaded(targetScene))
            {
                InteractionInspection.Show(prompt, transform, interactionRadius, missingSceneMessage);
                return false;
            }
            // The sound starts before the travel call, through the across-scenes player. Every
            // path through Interact returns false, travel included.
            Sfx.PlayAcrossScenes(TravelSound);
            SceneTravel.Go(targetScene, targetSpawnId,
                string.IsNullOrEmpty(loadingCaption) ? null : loadingCaption);
            return false;
        }

        /// <summary>The configured step sound, or the prompt's words: "Go down…"/"Descend…" is
        /// the way down, "Go up…"/"Climb…" the way up, anything else is silent.</summary>
        public string TravelSound
        {
            get
            {
                // The prefix checks ignore case and leading spaces: "  go down the well" gives
                // core:stairs_down, and "Enter" gives null.
                if (!string.IsNullOrEmpty(travelSound)) return travelSound;
                string p = (prompt ?? "").TrimStart();
                if (p.StartsWith("Go down", System.StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith("Descend", System.StringComparison.OrdinalIgnoreCase))
                    return "core:stairs_down";
                if (p.StartsWith("Go up", System.StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith("Climb", System.StringComparison.OrdinalIgnoreCase))
                    return "core:stairs_up";
                return null;
            }
        }

        /// <summary>Static/procedural configuration (used by scene builders).</summary>
        public void Configure(string scene, string spawnId, string promptText, string caption, float radius = 2.2f)
        {
            // Clears only the manual lock; the unlock and blocked keys are left as they were, so
            // Locked can still be true afterwards.
            targetScene = scene;
            targetSpawnId = spawnId;
            prompt = promptText;
            loadingCaption = caption;
            interactionRadius = radius;
            locked = false;
        }

        public void SetTravelSound(string soundId) { travelSound = soundId ?? ""; }

        public void SetLocked(bool value, string message = null)
        {
            locked = value;
            // A null or empty message keeps the current text, and the other message setters follow
            // the same rule.
            if (!string.IsNullOrEmpty(message)) lockedMessage = message;
        }

        public void SetUnlockKey(string storageKey, string message = null)
        {
            SetUnlockKeys(new[] { storageKey }, message);
        }

        public void SetUnlockKeys(string[] storageKeys, string message = null)
        {
            // The first key becomes unlockStorageKey and the rest become the extras, with nulls
            // turned into empty strings: {"a", null, "c"} gives "a" and {"", "c"}. A null or empty
            // array leaves no keys.
            if (storageKeys == null) storageKeys = new string[0];
            unlockStorageKey = storageKeys.Length > 0 ? storageKeys[0] ?? "" : "";
            extraUnlockKeys = new string[Mathf.Max(0, storageKeys.Length - 1)];
            for (int i = 1; i < storageKeys.Length; i++) extraUnlockKeys[i - 1] = storageKeys[i] ?? "";
            // Drops the cached list so UnlockKeys rebuilds it from the new values.
            _unlockKeys = null;
            if (!string.IsNullOrEmpty(message)) lockedMessage = message;
        }

        public void SetHiddenUntilUnlocked(bool hidden) { hiddenUntilUnlocked = hidden; }

        public void SetBlockedKey(string storageKey, string message = null)
        {
            // Null becomes empty, which turns blocking off.
            blockedStorageKey = storageKey ?? "";
            if (!string.IsNullOrEmpty(message)) blockedMessage = message;
        }

        public void SetMissingSceneMessage(string message) { if (!string.IsNullOrEmpty(message)) missingSceneMessage = message; }

        private void OnDrawGizmos()
        {
            // Red when the manual flag or the main unlock key is set, yellow otherwise. Extra keys
            // and the blocked key do not change the colour.
            Gizmos.color = locked || !string.IsNullOrEmpty(unlockStorageKey) ? new Color(1f, 0.4f, 0.3f, 0.8f) : new Color(1f, 0.85f, 0.3f, 0.8f);
            Gizmos.DrawWireSphere(transform.position, interactionRadius);
        }
    }
}
