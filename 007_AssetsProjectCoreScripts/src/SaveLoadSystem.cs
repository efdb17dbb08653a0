using System.Collections;
using UnityEngine;

namespace Assets.Project.Core.Scripts
{
    /// <summary>O que o jogo salva, carrega e em que momento. Uma cena sem um destes não salva e não carrega nada. Rodando a cena direto pelo editor, a sessão é criada aqui (<c>GameSession.StartDev</c>). Os dados moram em <see cref="Session"/> — <see cref="Saving.SaveService"/> os grava/lê.</summary>
    [DefaultExecutionOrder(1000)]
    public class SaveLoadSystem : MonoBehaviour
    {
        public static SaveLoadSystem Instance { get; private set; }

        [Header("Auto save")]
        [SerializeField] private bool autoSave = true;
        [SerializeField] private float autoSaveInterval = 120f;

        private float autoSaveTimer;

        /// <summary>A partida desta cena — atalho para <c>GameSession.Current</c>.</summary>
        public Saving.GameSession Session => Saving.GameSession.Current;

        private void Awake()
        {
            // A duplicate disables itself, and the first instance stays in Instance.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[SaveLoadSystem] Mais de um na cena; este foi desligado.", this);
                enabled = false;
                return;
            }
            Instance = this;

            // Rodando a cena direto no editor: não veio do menu, então a sessão é criada aqui.
            if (Saving.GameSession.Current == null) Saving.GameSession.StartDev();
        }

        private void Start()
        {
            // Duas SaveLoadSystem processariam tudo em dobro: só a instância ativa segue.
            if (Instance != this) return;

            Saving.GameSession session = Saving.GameSession.Current;
            bool arriving = Scenes.SceneTravel.HasPendingArrival;

            if (session.IsNewGame)
            {
                Saving.SaveService.NewGame();
                Save(); // o arquivo do slot nasce no estado de novo jogo — não no do slot trocado da partida anterior
            }
            else if (!Saving.SaveService.Load(session.Slot))
            {
                Debug.LogError($"[SaveLoadSystem] Não foi possível carregar '{session.Slot}'. Todas as gravações foram bloqueadas.");
                autoSave = false;
                StartCoroutine(ShowLoadFailure());
                return;
            }

            // Saving right after arriving stores the new scene as the resume point, but only while
            // autoSave is on.
            if (arriving)
            {
                Scenes.SceneTravel.TakePendingArrival(); // consome a chegada pendente da viagem entre cenas
                if (autoSave) Save();
            }
        }

        private void Update()
        {
            // Não roda com o jogo pausado: com `unscaledTime`, um menu aberto parado por minutos
            // viraria minutos de jogo.
            if (Time.timeScale > 0f) Saving.GameSession.Current?.Tick(Time.unscaledDeltaTime);

            // The timer only advances while saving is allowed. It counts unscaled time, so it
            // keeps running while the game is paused.
            if (!autoSave || !Saving.SaveService.CanSave) return;
            autoSaveTimer += Time.unscaledDeltaTime;
            // Resetting to zero drops any overshoot. With a 120 s interval, saves are at least 120
            // s apart.
            if (autoSaveTimer >= autoSaveInterval) { autoSaveTimer = 0f; Save(); }
        }

        /// <summary>
        /// Returns false with no session or in a sandbox scene. Only a successful save marks the
        /// session as started.
        /// </summary>
        public bool Save()
        {
            Saving.GameSession session = Saving.GameSession.Current;
            if (session == null) return false;
            if (Scenes.GameplayScene.Current != null && Scenes.GameplayScene.Current.IsSandbox) return false; // o sandbox não salva

            bool saved = Saving.SaveService.Save(session.Slot);

            // Falha com motivo: avisa o jogador, perto dele.
            if (!saved && !string.IsNullOrEmpty(Saving.SaveService.LastFailure))
            {
                GameObject player = GameObject.FindGameObjectWithTag("Player");
                // The notice appears 1.6 units above the player, or at the world origin if there
                // is no tagged player.
                Events.EventBus.Publish(new Events.NoticeEvent(Saving.SaveService.LastFailure, player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero));
            }

            if (saved) session.MarkStarted();
            return saved;
        }

        /// <summary>Grava, encerra a sessão e sai para o menu.</summary>
        public void SaveAndReturnToMainMenu()
        {
            if (Scenes.SceneLoader.IsLoading) return; // já está encerrando — não regrava com o estado de roteiro/diálogo já desligado
            Save();
            Saving.GameSession.End();
            Scenes.SceneLoader.Load("MainMenu", "Returning to menu");
        }

        private void OnApplicationQuit()
        {
            if (autoSave) Save();
        }

        private IEnumerator ShowLoadFailure()
        {
            while (Scenes.SceneLoader.IsLoading) yield return null;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null)
            {
                Cinematics.Cutscene.End(); // um roteiro em andamento pararia de vez — que o diálogo seja a ação: voltar ao menu
                Interaction.Conversation notice = new Interaction.Conversation(
                    "Unable to load game", player.transform, float.MaxValue,
                    new[] { Saving.SaveService.LastFailure },
                    new[] { new Interaction.Conversation.Choice("Return to the title screen.", () =>
                    {
                        Saving.GameSession.End();
                        Scenes.SceneLoader.Load("MainMenu", "Returning to menu");
                    }) },
                    null, null, true, "Load error", Interaction.ConversationKind.Inspect, null, false, null, false, true);
                // When no handler is set or it does not open the dialogue, the plain notice below
                // is shown instead.
                if (Interaction.Conversation.Open?.Invoke(notice) == true) yield break;
            }
            Events.EventBus.Publish(new Events.NoticeEvent(
                Saving.SaveService.LastFailure,
                player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero));
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
