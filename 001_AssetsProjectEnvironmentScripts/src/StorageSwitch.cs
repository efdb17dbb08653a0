using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Switches a whole set of objects on or off when all of its world storage keys are 1, and
    /// makes the same decision at start and after a game load, so a live level matches the same
    /// thing loaded from a save. Only a live change plays the sound and shows the notice.
    /// </summary>
    [DisallowMultipleComponent]
    public class StorageSwitch : MonoBehaviour
    {
        [SerializeField] private string[]     keys = new string[0];
        [SerializeField] private GameObject[] targets = new GameObject[0];
        /// <summary>
        /// False inverts the switch: targets are active while the keys are not all set.
        /// </summary>
        [SerializeField] private bool         activeWhenSet = true;
        [SerializeField] private string       sound = "";
        [SerializeField] private string       message = "";

        private string[] _keys;
        private bool _set;
        private bool _known;
        private IDisposable _changed;
        private IDisposable _loaded;

        /// <summary>Whether every key is currently 1.</summary>
        public bool IsSet => _set;

        /// <summary>Sets the keys, the targets and the feedback from code.</summary>
        public void Configure(string[] storageKeys, GameObject[] objects, bool whenSet,
            string switchSound, string notice = "")
        {
            keys = storageKeys ?? new string[0];
            targets = objects ?? new GameObject[0];
            activeWhenSet = whenSet;
            sound = switchSound ?? "";
            message = notice ?? "";
        }

        private void Awake()
        {
            // Keys are normalized once. Configure after Awake does not change what is watched.
            _keys = StorageKeys.Normalize(keys);
        }

        private void OnEnable()
        {
            // With no keys there are no subscriptions. Start still calls Refresh once, which sees
            // "not set".
            if (_keys == null || _keys.Length == 0) return;

            _changed = EventBus.Subscribe<StorageChangedEvent>(e =>
            {
                if (this == null || e.Scope != StorageScope.World) return;
                if (!StorageKeys.Contains(_keys, e.Key)) return;
                Refresh(true);
            });

            _loaded = EventBus.Subscribe<GameLoadedEvent>(_ =>
            {
                if (this == null) return;
                Refresh(false);
            });
        }

        private void OnDisable()
        {
            _changed?.Dispose();
            _loaded?.Dispose();
            _changed = _loaded = null;
        }

        private void Start() => Refresh(false);

        private void Refresh(bool live)
        {
            bool set = _keys != null && _keys.Length > 0 && StorageKeys.AllSet(_keys);
            // _known forces the first Refresh to apply even when set is false, which equals _set's
            // default. After that, an unchanged outcome is skipped.
            if (_known && set == _set) return;

            _known = true;
            _set = set;
            foreach (GameObject target in targets)
                if (target != null) target.SetActive(set == activeWhenSet);

            // Feedback plays only live and only on becoming set. Turning unset is silent.
            if (!live || !set) return;
            if (!string.IsNullOrEmpty(sound))
                Sfx.Play(sound, transform.position + Vector3.up);
            if (!string.IsNullOrEmpty(message))
                EventBus.Publish(new NoticeEvent(message, transform.position + Vector3.up * 1.6f));
        }
    }
}
