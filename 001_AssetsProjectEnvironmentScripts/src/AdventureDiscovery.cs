using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Items.Scripts;
using UnityEngine;
namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Expositor de arma do arsenal. Fica lacrado até as chaves do mundo e do jogador
    /// valerem 1 (ou a arma já ter sido descoberta); então o toque revela a arma e
    /// oferece pegá-la. Sem a prova feita, mostra a dica e, se configurado, deixa
    /// começar a prova. Avisa uma única vez quando fica pronto durante o jogo.
    /// </summary>
    public sealed class AdventureDiscovery : MonoBehaviour, IInteractable
    {
        [SerializeField] private string weapon;
        [SerializeField] private string title;
        [SerializeField] private string clue;
        [SerializeField, InteractionVisual] private GameObject display;
        [SerializeField] private string[] worldKeys = Array.Empty<string>();
        [SerializeField] private string[] playerKeys = Array.Empty<string>();
        [Tooltip("Chave do herói que começa a prova pelo expositor (o encontro escuta). Vazio = a prova é em outro lugar.")]
        [SerializeField] private string startKey = "";
        [SerializeField] private string startPrompt = "";
        [SerializeField, TextArea(1, 3)] private string[] startLines = Array.Empty<string>();
        [Tooltip("Chaves do mundo que precisam valer 1 para a prova poder começar (a Nevasca caída).")]
        [SerializeField] private string[] startWorldKeys = Array.Empty<string>();
        [Tooltip("Aviso quando o expositor fica pronto durante o jogo (a balança com os dois pesos, o bloco na placa). Vazio = nenhum.")]
        [SerializeField] private string readyNotice = "";
        private bool _wasReady;
        private IDisposable loaded;
        private IDisposable changed;
        public string Weapon => weapon;
        /// <summary>A chave do herói que começa a prova pelo expositor.
        /// Vazio se a prova é em outro lugar.</summary>
        public string StartKey => startKey;
        public Transform Transform => transform;
        public float InteractionRadius => 1.9f;
        /// <summary>
        /// One player key per weapon id. For example, id "bow" gives "core:arsenal/unsealed/bow".
        /// </summary>
        public static string UnsealedKey(string id) => "core:arsenal/unsealed/" + id;
        public bool Unsealed => Storage.Player.Get(UnsealedKey(weapon), -1) == 1;
        /// <summary>Some quando a arma já é do personagem.</summary>
        public bool CanInteract() => !AdventureArsenal.Received(weapon);
        /// <summary>
        /// Once the weapon is unsealed or discovered, Ready stays true even if the keys later stop
        /// reading 1.
        /// </summary>
        public bool Ready => Unsealed || AdventureArsenal.Discovered(weapon) || KeysMet(worldKeys, playerKeys);
        /// <summary>
        /// Starting is offered only while sealed, with a start key set, not yet marked, and every
        /// start world key at 1. Passing null skips the player keys.
        /// </summary>
        public bool CanStart => !Ready && !string.IsNullOrEmpty(startKey)
                                && Storage.Player.Get(startKey, -1) != 1
                                && KeysMet(startWorldKeys, null);
        /// <summary>
        /// A null or empty array counts as met.
        /// </summary>
        private static bool KeysMet(string[] world, string[] player)
        {
            if (world != null)
                foreach (var k in world)
                    if (Storage.World.Get(k, -1) != 1) return false;
            if (player != null)
                foreach (var k in player)
                    if (Storage.Player.Get(k, -1) != 1) return false;
            return true;
        }
        public string GetPromptText() => Ready ? "Examine " + title : "Examine the sealed display";

        public void Configure(string id, string name, string hint, string[] world, string[] player, GameObject visual)
        {
            weapon = id;
            title = name;
            clue = hint;
            worldKeys = world ?? Array.Empty<string>();
            playerKeys = player ?? Array.Empty<string>();
            display = visual;
        }

        /// <summary>O começo da prova: a chave do herói que ela marca, o texto e as
        /// falas mostradas, e as chaves do mundo que precisam valer 1 antes.</summary>
        public void ConfigureStart(string key, string prompt, string[] lines, string[] afterWorld)
        {
            startKey = key ?? "";
            startPrompt = prompt ?? "";
            startLines = lines ?? Array.Empty<string>();
            startWorldKeys = afterWorld ?? Array.Empty<string>();
        }

        public void ConfigureReadyNotice(string notice)
        {
            readyNotice = notice ?? "";
        }

        public string ReadyNotice => readyNotice;

        private void OnEnable()
        {
            // No load, sem aviso: o estado já é conhecido.
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => { _wasReady = Ready; Refresh(); });
            // Each storage change compares readiness against the previous value, so the notice
            // fires only on a change from not ready to ready.
            changed = EventBus.Subscribe<StorageChangedEvent>(_ => { Announce(); Refresh(); });
            // Seeded with the current state, so enabling a display that is already ready never
            // announces.
            _wasReady = Ready;
            Refresh();
        }

        /// <summary>Avisa uma única vez quando o expositor fica PRONTO durante o jogo
        /// e a arma ainda não foi recebida.</summary>
        private void Announce()
        {
            bool ready = Ready;
            // An empty notice, edit mode, or a weapon already received all keep the notice silent.
            // _wasReady is still updated below.
            if (ready && !_wasReady && !string.IsNullOrEmpty(readyNotice)
                && Application.isPlaying && !AdventureArsenal.Received(weapon))
            {
                Sfx.Play("core:puzzle_solved", transform.position + Vector3.up * 1.2f, 1f, 1f);
                EventBus.Publish(new NoticeEvent(readyNotice,
                    transform.position + Vector3.up * 1.6f));
            }
            _wasReady = ready;
        }

        private void OnDisable()
        {
            loaded?.Dispose();
            changed?.Dispose();
        }

        private void Refresh()
        {
            if (display != null) display.SetActive(!AdventureArsenal.Received(weapon));
        }

        public bool Interact()
        {
            if (GameUi.IsWindowOpen || !CanInteract()) return false;
            if (Ready)
            {
                // Marking unsealed first keeps Ready true for Claim even if the keys revert while
                // the window is open.
                Storage.Player.Set(UnsealedKey(weapon), 1);
                AdventureArsenal.Discover(weapon, clue);
                Conversation.Open?.Invoke(Conversation.Inspection(title, transform, InteractionRadius,
                    new[] { clue },
                    new[]
                    {
                        new Conversation.Choice("Take the weapon.", Claim),
                        new Conversation.Choice("Leave it here for now.")
                    }, null, true));
                return false;
            }
            // A sealed display is recorded as sighted on every examination, whether or not
            // starting is possible.
            AdventureArsenal.Sight(weapon, clue);
            if (CanStart)
            {
                // With no start lines configured, the clue is shown instead.
                Conversation.Open?.Invoke(Conversation.Inspection(title, transform, InteractionRadius,
                    startLines.Length > 0 ? startLines : new[] { clue },
                    new[]
                    {
                        new Conversation.Choice(startPrompt, Begin),
                        new Conversation.Choice("Not yet.")
                    }, null, true));
                return false;
            }
            Conversation.Open?.Invoke(Conversation.Inspection(title, transform, InteractionRadius,
                new[] { clue },
                new[] { new Conversation.Choice("I'll follow the clue.") }, null, true));
            return false;
        }

        /// <summary>Começa a prova: marca a chave do herói.</summary>
        private void Begin()
        {
            // Rechecked because the state may have changed while the conversation was open; the
            // hero key is set only once.
            if (!CanStart) return;
            Storage.Player.Set(startKey, 1);
        }

        private void Claim()
        {
            if (!Ready) return;
            // The notice from TryClaim is published whatever the outcome, and Refresh hides the
            // display once the weapon is received.
            AdventureArsenal.TryClaim(weapon, AdventureArsenal.PlayerInventories(InventoryManager.Instance), out string notice);
            EventBus.Publish(new NoticeEvent(notice, transform.position + Vector3.up));
            Refresh();
        }
    }
}
