using Assets.Project.Core.Scripts.Weather;
using UnityEngine;
using WorldTimeDayPhase = Assets.Project.Core.Scripts.WorldTime.DayPhase;

namespace Assets.Project.Core.Scripts.Events
{
    // Fatos do jogo transportados pelo EventBus. Structs readonly: nunca
    // alocam e o Publish nao gera lixo.

    /// <summary>Um inimigo de um encontro roteirizado morreu; <see cref="Remaining"/>
    /// diz quantos ainda faltam no encontro.</summary>
    public readonly struct ScriptedEncounterKillEvent
    {
        /// <summary>
        /// These are value types with readonly fields. Each listener receives its own copy and
        /// cannot change what later listeners see.
        /// </summary>
        public readonly string EncounterId;
        public readonly int Remaining;
        public readonly Vector3 Position;
        public ScriptedEncounterKillEvent(string encounterId, int remaining, Vector3 position)
        {
            EncounterId = encounterId; Remaining = remaining; Position = position;
        }
    }
}

namespace Assets.Project.Core.Scripts.Events
{
    /// <summary>Um inimigo foi abatido. <paramref name="experience"/> 0 = usar o
    /// valor padrao; <paramref name="practice"/> e o grupo de pratica que recebe o ganho.</summary>
    public readonly struct EnemyKilledEvent
    {
        public readonly string EnemyId;
        public readonly GameObject Enemy;
        public readonly Vector3 Position;
        /// <summary>
        /// Default argument values are compiled into each call site. Changing 0 or 8 here only
        /// affects callers once they are recompiled.
        /// </summary>
        public readonly float Experience;
        public readonly int Practice;
        public EnemyKilledEvent(string enemyId, GameObject enemy, Vector3 position, float experience = 0f,
            int practice = 8)
        { EnemyId = enemyId; Enemy = enemy; Position = position; Experience = experience; Practice = practice; }
    }

    /// <summary>A fase do dia mudou.</summary>
    public readonly struct DayPhaseChangedEvent
    {
        public readonly WorldTimeDayPhase Previous;
        public readonly WorldTimeDayPhase Phase;
        /// <summary>
        /// Day and Hour are the time at which the change happened.
        /// </summary>
        public readonly int Day;
        public readonly float Hour;
        public DayPhaseChangedEvent(WorldTimeDayPhase previous, WorldTimeDayPhase phase, int day, float hour)
        { Previous = previous; Phase = phase; Day = day; Hour = hour; }
    }

    /// <summary>O clima mudou. <see cref="Announce"/> = false pede uma troca silenciosa.</summary>
    public readonly struct WeatherChangedEvent
    {
        public readonly WeatherKind Previous;
        public readonly WeatherKind Kind;
        /// <summary>
        /// Both kinds are present even when Announce is false, so silent changes can still be
        /// tracked.
        /// </summary>
        public readonly bool Announce;
        public WeatherChangedEvent(WeatherKind previous, WeatherKind kind, bool announce)
        { Previous = previous; Kind = kind; Announce = announce; }
    }

    /// <summary>Um item foi apanhado e entrou no inventario.</summary>
    public readonly struct ItemPickedUpEvent
    {
        public readonly string ItemId;
        public readonly int Quantity;
        public readonly Vector3 Position;
        public ItemPickedUpEvent(string itemId, int quantity, Vector3 position)
        { ItemId = itemId; Quantity = quantity; Position = position; }
    }

    /// <summary>Aviso ao jogador com texto ja formatado.
    /// <paramref name="lore"/> marca o aviso como trecho de historia.</summary>
    public readonly struct NoticeEvent
    {
        public readonly string Text;
        public readonly Vector3 Position;
        /// <summary>
        /// Defaults to false, so callers that omit it publish an ordinary notice.
        /// </summary>
        public readonly bool Lore;
        public NoticeEvent(string text, Vector3 position, bool lore = false)
        { Text = text; Position = position; Lore = lore; }
    }

    /// <summary>Um consumivel foi usado.</summary>
    public readonly struct ItemUsedEvent
    {
        public readonly string ItemId;
        public ItemUsedEvent(string itemId) { ItemId = itemId; }
    }

    /// <summary>A tecla de interacao foi pressionada. <see cref="Target"/> e o alvo
    /// (se houver), <see cref="Prompt"/> o texto mostrado e <see cref="Consumed"/>
    /// indica se um interagivel ja tratou a tecla.</summary>
    public readonly struct InteractedEvent
    {
        public readonly GameObject Target;
        public readonly string Prompt;
        /// <summary>
        /// Consumed is fixed when the event is built. Listeners cannot set it for each other,
        /// because each one receives a copy.
        /// </summary>
        public readonly bool Consumed;
        public InteractedEvent(GameObject target, string prompt, bool consumed)
        { Target = target; Prompt = prompt; Consumed = consumed; }
    }

    // --- Presence ---

    /// <summary>O jogador subiu de nivel.</summary>
    public readonly struct PlayerLevelUpEvent
    {
        public readonly int PreviousLevel;
        public readonly int NewLevel;
        public PlayerLevelUpEvent(int previousLevel, int newLevel) { PreviousLevel = previousLevel; NewLevel = newLevel; }
    }

    /// <summary>O jogador morreu; <see cref="Location"/> e o nome do lugar.</summary>
    public readonly struct PlayerDiedEvent
    {
        public readonly Vector3 Position;
        public readonly string Location;
        public PlayerDiedEvent(Vector3 position, string location) { Position = position; Location = location; }
    }

    /// <summary>O jogador renasceu na posicao indicada.</summary>
    public readonly struct PlayerRespawnedEvent
    {
        public readonly Vector3 Position;
        public PlayerRespawnedEvent(Vector3 position) { Position = position; }
    }

    /// <summary>O conteudo foi recarregado; <see cref="Generation"/> identifica a recarga.</summary>
    public readonly struct ContentReloadedEvent
    {
        /// <summary>
        /// Listeners can compare Generation with the last value they saw to tell one reload from
        /// the next.
        /// </summary>
        public readonly int Generation;
        public ContentReloadedEvent(int generation) { Generation = generation; }
    }

    /// <summary>O jogo foi salvo no slot indicado.</summary>
    public readonly struct GameSavedEvent
    {
        public readonly string Slot;
        public GameSavedEvent(string slot) { Slot = slot; }
    }

    /// <summary>O jogo foi carregado do slot indicado.</summary>
    public readonly struct GameLoadedEvent
    {
        public readonly string Slot;
        public GameLoadedEvent(string slot) { Slot = slot; }
    }

    // --- Areas ---

    /// <summary>O jogador entrou numa nova area.</summary>
    public readonly struct AreaChangedEvent
    {
        public readonly string AreaId;
        public readonly string DisplayName;
        public readonly string Subtitle;
        public readonly string PreviousAreaId;
        /// <summary>
        /// Defaults to true. Like every default here, the value is baked into callers at compile
        /// time.
        /// </summary>
        public readonly bool Announce;
        public AreaChangedEvent(string areaId, string displayName, string subtitle, string previousAreaId, bool announce = true)
        { AreaId = areaId; DisplayName = displayName; Subtitle = subtitle; PreviousAreaId = previousAreaId; Announce = announce; }
    }

    // --- Training ---

    /// <summary>Um boneco de treino foi atingido.</summary>
    public readonly struct TrainingHitEvent
    {
        public readonly string DummyId;
        public readonly float Damage;
        public readonly Vector3 Position;
        public readonly bool Bullseye;
        public TrainingHitEvent(string dummyId, float damage, Vector3 position, bool bullseye)
        { DummyId = dummyId; Damage = damage; Position = position; Bullseye = bullseye; }
    }
}
