using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Events;
using static Assets.Project.Core.Scripts.GameState.Storage;
using Assets.Project.Core.Scripts.Haptics;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Bloco empurrável. Anda uma célula inteira e trava no fim. Empurre encostando nele;
    /// a direção é a do movimento do herói. A posição vai pro storage (chave <see cref="storageKey"/>)
    /// como uma célula packed, restrita à área do quebra-cabeça.
    /// </summary>
    [DisallowMultipleComponent]
    public class PushBlock : MonoBehaviour
    {
        /// <summary>Chave da storage do mundo com a célula do bloco (ex. core:catacomb4/block/weight_a).</summary>
        [Tooltip("Chave da storage do mundo com a célula do bloco (ex. core:catacomb4/block/weight_a).")]
        [SerializeField] private string storageKey = "";

        /// <summary>Células por onde o bloco pode andar (o quebra-cabeça dele).</summary>
        [Tooltip("Células por onde o bloco pode andar (o quebra-cabeça dele).")]
        [SerializeField] private RectInt area = new RectInt(-1000, -1000, 2000, 2000);

        [SerializeField] private Vector2Int startCell;

        /// <summary>Chave que trava o bloco onde estiver (vazio = nunca trava).</summary>
        [Tooltip("Chave que trava o bloco onde estiver (vazio = nunca trava).")]
        [SerializeField] private string lockKey = "";

        [SerializeField, Min(0.1f)] private float slideTime = 0.42f;

        /// <summary>Quanto tempo empurrando até o bloco ceder (s).</summary>
        [Tooltip("Quanto tempo empurrando até o bloco ceder (s).")]
        [SerializeField, Min(0f)] private float pushHold = 0.28f;

        /// <summary>No gelo: segundos por célula deslizada.</summary>
        [Tooltip("No gelo: segundos por célula deslizada.")]
        [SerializeField, Min(0.02f)] private float iceCellTime = 0.12f;

        private float _baseY;
        private Vector3 _from, _to;
        /// <summary>
        /// Negative infinity means no slide or rise is running; Update returns at once then.
        /// </summary>
        private float _moveStart = float.NegativeInfinity, _moveTime;
        private bool _sinking, _iceSlide;
        private Vector2 _pushDir;
        private float _lastNote = float.NegativeInfinity, _pushStart;
        private IDisposable _loaded;
        private bool _registered;
        /// <summary>
        /// Cell to block map; a block is entered here for its destination as soon as it starts
        /// moving.
        /// </summary>
        private static readonly Dictionary<Vector2Int, PushBlock> Occupied = new Dictionary<Vector2Int, PushBlock>();
        private static readonly List<PushBlock> Live = new List<PushBlock>();
        private static int _blockMask = -1;

        /// <summary>Todos os blocos empurráveis ativos.</summary>
        public static IReadOnlyList<PushBlock> All => Live;

        /// <summary>
        /// Um bloco acabou de assentar numa célula — disparado no fim do movimento e ao
        /// restaurar a posição, nunca por frame.
        /// </summary>
        public static event Action<PushBlock> Settled;

        /// <summary>Célula atual (o que o storage guarda).</summary>
        public Vector2Int Cell { get; private set; }

        /// <summary>Célula da cena — onde o bloco volta quando a chave é apagada.</summary>
        public Vector2Int StartCell => startCell;

        /// <summary>As células do quebra-cabeça do bloco.</summary>
        public RectInt Area => area;
        public string StorageKey => storageKey;

        /// <summary>Deslizando no trilho.</summary>
        public bool IsMoving => !float.IsNegativeInfinity(_moveStart) || _sinking;

        /// <summary>
        /// Travado pela chave de trava: não se move e fica onde está. Leitura viva da storage —
        /// vale agora mesmo, sem esperar mais um carregamento da área.
        /// </summary>
        public bool Locked => !string.IsNullOrEmpty(lockKey) && World.Get(lockKey, 0) == 1;

        /// <summary>
        /// As tabelas de blocos são estáticas e vivem com o domínio — limpa ao entrar no play
        /// pra nenhum bloco antigo continuar ocupando a célula dele.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Occupied.Clear();
            Live.Clear();
            Settled = null;
            _blockMask = -1;
        }

        /// <summary>Bloco ocupando a célula, ou null.</summary>
        public static PushBlock At(Vector2Int cell)
        {
            // Also drops entries whose block object was destroyed but not yet removed.
            return Occupied.TryGetValue(cell, out PushBlock block) && block != null ? block : null;
        }

        /// <summary>
        /// Máscara do que bloqueia o movimento (trigger não conta). Calculada 1x: GetMask
        /// compara strings e seria chamada a cada checagem de célula.
        /// </summary>
        private static int BlockMask
        {
            get
            {
                if (_blockMask != -1) return _blockMask;
                return _blockMask = LayerMask.GetMask("Default", "Ground", "Obstacle", "Enemy", "Barrier");
            }
        }

        /// <summary>Centro da célula numa altura.</summary>
        public static Vector3 CellCenter(Vector2Int cell, float y) => new Vector3(cell.x + 0.5f, y, cell.y + 0.5f);

        /// <summary>Célula onde a posição mora.</summary>
        public static Vector2Int CellOf(Vector3 position) =>
            new Vector2Int(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.z));

        /// <summary>Célula como inteiro (um por dimensão, enviesado pra negativos/-1).</summary>
        public static int Pack(Vector2Int cell) => ((cell.x + 2048) * 4096) + (cell.y + 2048);

        public static Vector2Int Unpack(int value) => new Vector2Int((value / 4096) - 2048, (value % 4096) - 2048);

        /// <summary>Chamado pelo gerador do recinto na criação.</summary>
        public void Configure(string key, Vector2Int start, RectInt puzzleArea, string lockedBy)
        {
            storageKey = key ?? "";
            startCell = start;
            area = puzzleArea;
            lockKey = lockedBy ?? "";
        }

        private void Awake()
        {
            _baseY = transform.position.y;
            Cell = CellOf(transform.position);
        }

        private void OnEnable()
        {
            if (!Live.Contains(this)) Live.Add(this);
            Register(Cell);
            _loaded = EventBus.Subscribe<GameLoadedEvent>(_ =>
            {
                // Objeto já destruído: ignora.
                if (this != null) Restore();
            });
        }

        private void OnDisable()
        {
            Live.Remove(this);
            Unregister();
            _loaded?.Dispose();
            _loaded = null;
        }

        private void Start() => Restore();

        private void Register(Vector2Int cell)
        {
            Unregister();
            Cell = cell;
            // The first block to register a cell keeps it; a second block on the same cell is not
            // entered.
            if (!Occupied.ContainsKey(cell) || Occupied[cell] == null) Occupied[cell] = this;
            _registered = true;
        }

        private void Unregister()
        {
            // Only removes the entry if it still points at this block, so another block's claim
            // survives.
            if (_registered && Occupied.TryGetValue(Cell, out PushBlock block) && block == this)
                Occupied.Remove(Cell);
            _registered = false;
        }

        /// <summary>
        /// Volta pra célula salva (ou pro start) e assenta nela. Se outro bloco já ocupa a
        /// célula salva, fica no start.
        /// </summary>
        private void Restore()
        {
            // Also called from the load event, which can fire after this object was destroyed.
            if (this == null) return;

            Vector2Int cell = startCell;
            if (!string.IsNullOrEmpty(storageKey) && World.Has(storageKey))
            {
                // The -1 default is never used here, since Has was checked first.
                Vector2Int saved = Unpack(World.Get(storageKey, -1));
                if (area.Contains(saved)) cell = saved;   // fora da área: fica no start
            }

            if (cell != startCell)
            {
                PushBlock taken = At(cell);
                if (taken != null && taken != this) cell = startCell;  // outro bloco do puzzle já ocupa a casa salva
            }

            // Cancels any slide, sink or rise in progress; the block snaps straight to the cell.
            _moveStart = float.NegativeInfinity;
            _sinking = false;
            Register(cell);
            transform.position = CellCenter(cell, _baseY);
            Settled?.Invoke(this);
        }

        /// <summary>
        /// O herói encostou no bloco indo em <paramref name="moveDirection"/>. Se o movimento
        /// alinha com a face onde ele está, conta o toque; passado o tempo de empurrar, anda.
        /// Retorna true quando o toque conta como empurrão.
        /// </summary>
        /// <param name="face">Direção do empurrão (zero se o toque não conta).</param>
        public bool NotePush(Vector3 heroPosition, Vector3 moveDirection, out Vector3 face)
        {
            face = Vector3.zero;

            // Center taken at the hero's height so only the horizontal offset counts.
            Vector3 toBlock = CellCenter(Cell, heroPosition.y) - heroPosition;
            toBlock.y = 0f;

            // Face onde o herói está: o eixo dominante do herói até o bloco.
            Vector2 axis = Mathf.Abs(toBlock.x) >= Mathf.Abs(toBlock.z)
                ? new Vector2(Mathf.Sign(toBlock.x), 0f)
                : new Vector2(0f, Mathf.Sign(toBlock.z));

            moveDirection.y = 0f;
            if (moveDirection.sqrMagnitude < 0.0001f) return false;
            moveDirection.Normalize();
            // Movement must be within about 45 degrees of the face axis (cosine 0.7).
            if (moveDirection.x * axis.x + moveDirection.z * axis.y < 0.7f)
                return false;
            // Só o desvio perpendicular ao empurrão conta.
            float lat = axis.x != 0f ? Mathf.Abs(toBlock.z) : Mathf.Abs(toBlock.x);
            // Hero more than 0.42 off the face's center line does not push.
            if (lat > 0.42f) return false;

            face = new Vector3(axis.x, 0f, axis.y);

            // Still counts as a push so the caller can react, but no hold time accrues.
            if (IsMoving || Locked) return true;

            /* Toques recentes do mesmo eixo (até 150ms entre eles) acumulam. */
            if (axis != _pushDir || Time.time - _lastNote > 0.15f) { _pushDir = axis; _pushStart = Time.time; }
            _lastNote = Time.time;
            if (Time.time - _pushStart < pushHold) return true;

            /* Nova contagem a partir do arranque: empurrão contínuo não vira
             * múltiplos passos de uma vez — o bloco anda uma vez por tentativa de empurrão. */
            _pushStart = Time.time + slideTime;
            TryPush(new Vector2Int((int)axis.x, (int)axis.y));
            return true;
        }

        /// <param name="direction">Um dos eixos unitários.</param>
        /// <summary>Empurra um passo; no gelo, patina até bater.</summary>
        public bool TryPush(Vector2Int direction)
        {
            if (IsMoving || Locked) return false;

            Vector2Int next = Cell + direction;
            if (!CanEnter(next)) return false;

            int steps = 1;
            // Gelo: desliza célula a célula até bater em parede/outro bloco.
            while (IceFloor.IsIce(next) && CanEnter(next + direction) && steps < 64)
            {
                next += direction;
                steps++;
            }

            _from = transform.position;
            _to = CellCenter(next, _baseY);
            _moveStart = Time.time;
            // Ice example: 3 cells with defaults take 0.42*0.6 + 0.12*2 = 0.492 s.
            _moveTime = steps == 1 ? slideTime : slideTime * 0.6f + iceCellTime * (steps - 1);
            _iceSlide = steps > 1;

            // Destination is claimed and saved at the start of the move, so a save mid-slide holds
            // the final cell.
            Register(next);
            if (!string.IsNullOrEmpty(storageKey)) World.Set(storageKey, Pack(next));

            // Arrastar pedra / deslizar no gelo.
            Sfx.Play(_iceSlide ? "core:ice_slide" : "core:block_push",
                     transform.position + Vector3.up * 0.5f);
            // Adding a component is skipped outside play mode.
            if (Application.isPlaying)
            {
                var fx = GetComponent<PushBlockFx>();
                if (fx == null) fx = gameObject.AddComponent<PushBlockFx>();
                fx.Begin((_to - _from).normalized, _iceSlide);
            }

            Rumble.Play(Rumble.Block);
            return true;
        }

        /// <summary>Célula livre o bastante: dentro da área e sem outro bloco nem parede.</summary>
        public bool CanEnter(Vector2Int cell)
        {
            if (!area.Contains(cell)) return false;
            var other = At(cell);
            if (other != null && other != this) return false;
            // Box spans 0.15 to 0.95 above the block's base height, so a surface at base height
            // does not block.
            return !Physics.CheckBox(CellCenter(cell, _baseY + 0.55f), new Vector3(0.4f, 0.4f, 0.4f),
                Quaternion.identity, BlockMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// O bloco afunda, apaga a posição salva e volta a subir no start assim que a célula
        /// estiver livre.
        /// </summary>
        public void SinkToStart()
        {
            if (Locked) return;   // travado: fica onde está
            // Frees the current cell at once and clears the saved cell, so a load puts it back at
            // start.
            Unregister();
            if (!string.IsNullOrEmpty(storageKey)) World.Remove(storageKey);

            _sinking = true;
            _from = transform.position;
            _to = _from + Vector3.down * 1.1f;
            _moveStart = Time.time;
            _moveTime = 0.45f;
        }

        private void Update()
        {
            if (float.IsNegativeInfinity(_moveStart)) return;

            float t = Mathf.Clamp01((Time.time - _moveStart) / _moveTime);
            /* Afundar acelera; no gelo o deslize é quase linear; o passo normal desacelera no fim. */
            float eased = _sinking ? t * t
                        : _iceSlide ? t * (2f - t) * 0.5f + t * 0.5f
                        : 1f - (1f - t) * (1f - t);
            transform.position = Vector3.Lerp(_from, _to, eased);
            if (t < 1f) return;

            if (_sinking)
            {
                // Se alguém estiver no start, espera sair e tenta de novo no próximo frame.
                Vector3 home = CellCenter(startCell, _baseY);
                // Start cell must be clear of the hero and enemies; otherwise the block waits
                // underground, retrying each frame.
                bool occupied = Physics.CheckBox(home + Vector3.up * 0.55f, new Vector3(0.45f, 0.4f, 0.45f),
                    Quaternion.identity, LayerMask.GetMask("Player", "Enemy"), QueryTriggerInteraction.Ignore);
                var taken = At(startCell);
                if (occupied || (taken != null && taken != this)) return;

                // Claims the start cell before rising, so nothing else enters it during the 0.6 s
                // rise.
                Register(startCell);
                _sinking = false;
                _from = home + Vector3.down * 1.1f;
                _to = home;
                _moveStart = Time.time;
                _moveTime = 0.6f;
            }
            else
            {
                // Settled fires only here and in Restore; the rise after a sink ends in this
                // branch too.
                _moveStart = float.NegativeInfinity;
                transform.position = _to;
                Sfx.Play("core:block_thud", transform.position);
                GetComponent<PushBlockFx>()?.End();
                CameraShake.Add(0.063f);
                Settled?.Invoke(this);
            }
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.85f, 0.3f, 0.5f);
            Gizmos.DrawWireCube(new Vector3(area.center.x, 0.05f, area.center.y), new Vector3(area.width, 0.1f, area.height));
        }
    }
}
