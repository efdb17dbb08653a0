using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Items.Scripts.Inventory;

namespace Assets.Project.Items.Scripts.Loot
{
    /// <summary>
    /// Pilha de saque que fica no chão até alguém pegar ou ela some.
    /// Aparece sozinha: um componente no chão e um contêiner só para ela — chamar
    /// <see cref="Drop(IReadOnlyList{LootDrop},Vector3,string)"/> já basta.
    ///
    /// <para>Ao nascer ela cai e pousa; parada, balança de vez em quando; ao sumir,
    /// sobe e encolhe. Tudo isso mexe no FILHO (o modelo), não no objeto raiz, que
    /// fica parado no chão.</para>
    ///
    /// <para>Quando ninguém pega, some depois de <see cref="lifetime"/>. O contêiner
    /// é registrado como não persistente; o save guarda a bolsa via
    /// <see cref="TryCapture"/> e a traz de volta com <see cref="Restore"/>.</para>
    ///
    /// <para>Na raiz: <see cref="SphereCollider"/> (gatilho) para a interação. Os
    /// itens vêm de tabelas <see cref="LootDrop"/>, roladas por
    /// <see cref="LootTable"/>.</para>
    /// </summary>
    [RequireComponent(typeof(SphereCollider))]
    public class LootBag : MonoBehaviour, IInteractable
    {
        /// <summary>Caminho do prefab em <c>Resources</c> (sem extensão).</summary>
        public const string PrefabResource = "Loot/LootBag";

        /// <summary>Colunas fixas da janela de um saque.</summary>
        private const int SlotsPerRow = 5;

        /// <summary>Intervalo de <see cref="Update"/> para checar o afastamento.</summary>
        private const float AutoCloseCheckInterval = 0.2f;

        [Header("Interação")]
        [SerializeField] private float interactionRadius = 2.2f;
        [Tooltip("Longe disto, a janela do saque fecha sozinha.")]
        [SerializeField] private float autoCloseDistance = 3.6f;
        [Tooltip("Primeiro E abre o saque (dá para escolher); o segundo pega tudo. Desligado: o primeiro E já pega tudo.")]
        [SerializeField] private bool showContentsFirst = true;

        [Header("Visual")]
        [Tooltip("Filho com o modelo — é ele que pula, balança e some. O objeto raiz fica parado no chão.")]
        [SerializeField] private Transform model;
        [Tooltip("Onde ele pode pousar. Vazio = Default, Ground e Obstacle.")]
        [SerializeField] private LayerMask groundMask;

        [Header("Queda")]
        [SerializeField] private float dropHeight = 0.55f;
        [SerializeField] private float dropDuration = 0.45f;
        [Tooltip("Quanto o saquinho pode cair longe do ponto da morte (m).")]
        [SerializeField] private float dropScatter = 0.35f;

        [Header("Ocioso")]
        [Tooltip("De quanto em quanto tempo ele dá uma balançada (s).")]
        [SerializeField] private float wiggleEvery = 3.5f;
        [SerializeField] private float wiggleAngle = 9f;

        [Header("Duração")]
        [Tooltip("Segundos até sumir sozinho, se ninguém abrir. 0 = nunca.")]
        [SerializeField] private float lifetime = 300f;
        [SerializeField] private float vanishDuration = 0.35f;

        private static System.Random _random;
        private static int _counter;
        private static GameObject _prefab;

        private Inventory.Inventory _inventory;
        private string _title;
        private bool _open;
        private bool _vanishing;
        private bool _dirty;
        private float _age;
        private float _autoCloseTimer;
        private Transform _player;

        // animação
        private Vector3 _baseLocalPosition;
        private Quaternion _baseLocalRotation;
        private Vector3 _baseLocalScale = Vector3.one;
        private Vector3 _dropOffset;
        private float _wiggleTimer;
        private float _vanishT;
        // Progresso (0 → 1) de cada animação. Todos começam em 1, o que quer dizer
        // "já aconteceu"; quem dispara uma animação a zera.
        private float _dropT = 1f;      // queda + encolhimento
        private float _landT = 1f;      // pancada de chegada
        private float _wiggleT = 1f;    // balançada ociosa
        private float _popT = 1f;       // inflada ao abrir

        // ── Single-frame state reset on Domain Reload OFF ────────────────────
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // With domain reload off, statics survive between play sessions. Clearing here forgets
            // last session's bags and restarts ids at loot_1.
            ByContainer.Clear();

            _random = null;
            _counter = 0;
            _prefab = null;
        }

        private static System.Random Random => _random ??= new System.Random();

        // ------------------------------------------------------------------
        //  Criação
        // ------------------------------------------------------------------

        /// <summary>
        /// Saque a partir de uma tabela: rola, aplica os limites e, se algo caiu,
        /// faz a pilha. Item de tabela que não existe no catálogo é ignorado com
        /// aviso. Devolve <c>null</c> quando não sai nada (e nenhum objeto nasce).
        /// </summary>
        public static LootBag Drop(IReadOnlyList<LootDrop> table, Vector3 position, string title)
        {
            if (table == null || table.Count == 0) return null;

            List<string> unknown = new List<string>();
            List<Item> items = LootTable.CreateItems(
                LootTable.Roll(table, Random), ItemCatalog.Find, unknown);

            foreach (string id in unknown)
                Debug.LogWarning($"[Loot] O item '{id}' do saque de {title} não existe; ficou de fora.");

            return items.Count > 0 ? Spawn(items, position, title) : null;
        }

        /// <summary>Pilha com exatamente estes itens.</summary>
        public static LootBag Spawn(IList<Item> items, Vector3 position, string title) =>
            Spawn(items, position, title, silent: false);

        /// <summary>
        /// <paramref name="silent"/>: traz a bolsa de volta de um save — sem o som
        /// da queda.
        /// </summary>
        private static LootBag Spawn(IList<Item> items, Vector3 position, string title, bool silent)
        {
            if (items == null || items.Count == 0) return null;

            // Checked before anything is instantiated, so a discarded drop leaves no object
            // behind.
            if (InventoryManager.Instance == null)
            {
                Debug.LogWarning("[Loot] Sem InventoryManager na cena: saque descartado.");
                return null;
            }

            // The prefab is cached in a static. A failed load leaves the cache null, so the next
            // Spawn tries Resources again.
            GameObject loaded = _prefab != null ? _prefab : (_prefab = Resources.Load<GameObject>(PrefabResource));
            GameObject obj = loaded != null
                ? Instantiate(loaded)
                : CreateFallback();
            if (loaded == null)
                Debug.LogWarning($"[Loot] Prefab Resources/{PrefabResource} não encontrado; usando um cubo. Rode 'Bread And Blades > Itens > Gerar modelos de loot'.");

            LootBag bag = obj.GetComponent<LootBag>();
            // The fallback has no LootBag; AddComponent runs Awake at once, which takes the cube
            // as the model and makes the sphere a trigger.
            if (bag == null) bag = obj.AddComponent<LootBag>();
            bag.Setup(items, position, title, silent);
            return bag;
        }

        /// <summary>
        /// Bolsa restaurada de um save: entra no chão direto, no lugar e na rotação em
        /// que estava, sem cair, com o tempo de vida que lhe restava.
        /// </summary>
        public static LootBag Restore(IList<Item> items, Vector3 position, float yaw,
                                      string title, float lifeLeft)
        {
            LootBag bag = Spawn(items, position, title, silent: true);
            if (bag == null) return null;

            // Spawn already placed the bag with scatter and a random yaw and started the drop;
            // this overrides it with the saved pose and cancels the drop.
            bag.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            bag._dropT = 1f;
            bag._dropOffset = Vector3.zero;
            // The remaining life becomes the whole lifetime and the age restarts, so 0 still means
            // "never".
            bag.lifetime = Mathf.Max(0f, lifeLeft);
            bag._age = 0f;
            // Zero time applies only the rest pose; no timer advances.
            bag.AnimateModel(0f);   // no tamanho e na altura de descanso, já no 1º quadro
            return bag;
        }

        /// <summary>
        /// Foto da bolsa para o save: posição, guinada, título, o tempo de vida que resta
        /// e os itens com seus slots. <c>false</c> se ela está sumindo ou vazia.
        /// </summary>
        public bool TryCapture(out Saving.DropSaveData data)
        {
            data = null;
            if (_vanishing || _inventory == null || _inventory.ItemCount == 0) return false;

            // A bag with a lifetime always saves at least 1 s left, because 0 in lifeLeft means
            // "never vanish" on Restore. With lifetime 300 and age 299.6 it saves 1, not 0.4, and
            // a bag with lifetime 0 saves 0 and stays.
            data = new Saving.DropSaveData
            {
                kind = "bag",
                x = transform.position.x,
                y = transform.position.y,
                z = transform.position.z,
                yaw = transform.eulerAngles.y,
                title = _title,
                lifeLeft = lifetime > 0f ? Mathf.Max(1f, lifetime - _age) : 0f,
            };
            // Walks every slot so each item keeps its slot index; empty slots and items without
            // data are skipped.
            for (int i = 0; i < _inventory.Capacity; i++)
            {
                Item item = _inventory.GetItemAt(i);
                if (item?.data != null) data.items.Add(Saving.WorldDropsSaveSection.ToData(item, i));
            }
            // False when nothing usable was captured, even if ItemCount was positive.
            return data.items.Count > 0;
        }

        // ------------------------------------------------------------------
        //  Registry estático — bolsa por id do contêiner
        // ------------------------------------------------------------------

        /// <summary>Bolsa pelo id do contêiner dela.</summary>
        private static readonly Dictionary<string, LootBag> ByContainer = new Dictionary<string, LootBag>();

        /// <summary>
        /// Pega tudo o que a bolsa do <paramref name="containerId"/> carrega, como
        /// <see cref="TakeAll()"/>. <c>false</c> se a bolsa sumiu, não tem aquele
        /// contêiner ou não coube tudo (a bolsa some quando o último item sai).
        /// </summary>
        public static bool TakeAll(string containerId) =>
            containerId != null
            && ByContainer.TryGetValue(containerId, out LootBag bag)
            && bag != null
            && bag.TakeAll();

        /// <summary>
        /// Existe uma bolsa de saque viva para <paramref name="containerId"/>?
        /// </summary>
        public static bool IsLootContainer(string containerId) =>
            containerId != null && ByContainer.ContainsKey(containerId);

        /// <summary>Boneco de emergência se o prefab do Resources sumir:
        /// um cubinho com o mesmo gatilho.</summary>
        private static GameObject CreateFallback()
        {
            GameObject obj = new GameObject("LootBag");
            obj.AddComponent<SphereCollider>();

            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Removing the cube's collider leaves the root's trigger sphere as the only collider.
            Destroy(box.GetComponent<Collider>());
            box.transform.SetParent(obj.transform, false);
            box.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            box.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            return obj;
        }

        private void Setup(IList<Item> items, Vector3 position, string title, bool silent)
        {
            _title = string.IsNullOrWhiteSpace(title) ? "Loot" : title;
            name = "LootBag_" + _title;

            // Capacidade: linhas inteiras de SlotsPerRow, o bastante para todos os itens.
            int capacity = Mathf.Max(SlotsPerRow, Mathf.CeilToInt(items.Count / (float)SlotsPerRow) * SlotsPerRow);
            // Ids loot_1, loot_2 and so on stay unique until ResetStatics. Capacity is whole rows
            // of five: 3 items give 5 slots, 7 give 10, and the 40-stack cap allows at most 40.
            _inventory = new Inventory.Inventory($"loot_{++_counter}", _title, ContainerType.Loot, capacity);

            foreach (Item item in items)
                if (!_inventory.AddItem(item))
                    Debug.LogWarning($"[Loot] {item} não coube no saque de {_title}.");

            // Subscribing after the items go in means the initial fill never sets _dirty; only
            // later changes trigger the empty check.
            _inventory.OnContainerChanged += MarkDirty;
            // Not persistent: this bag is saved through TryCapture and brought back with Restore.
            InventoryManager.Instance.RegisterContainer(_inventory, persistent: false);
            // Lets the static TakeAll and IsLootContainer find this bag by container id; OnDestroy
            // removes the entry.
            ByContainer[_inventory.ContainerId] = this;

            // Pousa no chão onde a morte caiu; pula de um ponto um pouco mais alto.
            Vector2 scatter = UnityEngine.Random.insideUnitCircle * dropScatter;
            Vector3 ground = FindGround(position + new Vector3(scatter.x, 0f, scatter.y));
            transform.SetPositionAndRotation(ground, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // Stored relative to the landing point so the model starts at the death point, 0.4 m
            // above it, and slides down to the ground.
            _dropOffset = position + Vector3.up * 0.4f - ground;
            _dropT = 0f; // animação de pop/queda começa
            // The first wiggle comes after 0.6–1.2 × wiggleEvery (2.1–4.2 s by default), so bags
            // dropped together don't move in step.
            _wiggleTimer = wiggleEvery * UnityEngine.Random.Range(0.6f, 1.2f);
            // Applies the small starting scale before the first Update.
            AnimateModel(0f);

            if (!silent) Sfx.Play("core:loot_drop", ground);
        }

        private Vector3 FindGround(Vector3 point)
        {
            // An empty mask falls back to these layers.
            int mask = groundMask.value != 0
                ? groundMask.value
                : LayerMask.GetMask("Default", "Ground", "Obstacle");

            // The ray starts 1.5 m above the point and reaches 6 m, so ground from 1.5 m above to
            // 4.5 m below is found. Triggers, including other bags' spheres, are ignored, and on a
            // miss the bag stays at the raw point.
            if (Physics.Raycast(point + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit,
                                6f, mask, QueryTriggerInteraction.Ignore))
                return hit.point;

            return point;
        }

        // ------------------------------------------------------------------
        //  Monobehaviour
        // ------------------------------------------------------------------

        private void Awake()
        {
            // Without an assigned model, child 0 is taken as the model.
            if (model == null && transform.childCount > 0) model = transform.GetChild(0);
            if (model != null)
            {
                _baseLocalPosition = model.localPosition;
                _baseLocalRotation = model.localRotation;
                _baseLocalScale = model.localScale;
            }
            GetComponent<SphereCollider>().isTrigger = true;
        }

        private void OnEnable()
        {
            if (InventoryManager.Instance != null)
                InventoryManager.Instance.OnContainerClosed += OnAnyContainerClosed;
        }

        private void OnDisable()
        {
            if (InventoryManager.Instance != null)
                InventoryManager.Instance.OnContainerClosed -= OnAnyContainerClosed;
        }

        private void Start()
        {
            GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
            if (playerObj != null) _player = playerObj.transform;
        }

        private void Update()
        {
            AnimateModel(Time.deltaTime);
            // AnimateModel above still runs while vanishing; otherwise the shrink would never
            // finish and the bag would never be destroyed.
            if (_vanishing || _inventory == null) return;

            if (_open)
            {
                // Afastou-se com a janela aberta: fecha sozinha.
                _autoCloseTimer += Time.deltaTime;
                // The distance check runs every 0.2 s, not every frame.
                if (_autoCloseTimer < AutoCloseCheckInterval) return;
                _autoCloseTimer = 0f;
                // Compares squared distances: 3.6 m becomes 12.96. If Start found no player, the
                // window never closes by distance.
                if (_player != null
                    && (_player.position - transform.position).sqrMagnitude
                        > autoCloseDistance * autoCloseDistance)
                    Close();
                // Returning here pauses the lifetime while the window is open.
                return;
            }

            if (lifetime > 0f)
            {
                _age += Time.deltaTime;
                if (_age >= lifetime) Vanish();
            }
        }

        private void LateUpdate()
        {
            // Esvaziou aos poucos (stack a stack): some assim que o último item
            // sai. A bolsa só nasce com itens, então nunca some "zerada" de cara.
            if (!_dirty) return;
            // Deferred to LateUpdate so several changes in one frame lead to one check, and Vanish
            // never runs inside the inventory's change event.
            _dirty = false;
            if (!_vanishing && _inventory != null && _inventory.ItemCount == 0)
                Vanish();
        }

        private void OnDestroy()
        {
            if (_inventory == null) return;

            // Removed first so the static lookups stop finding this bag.
            ByContainer.Remove(_inventory.ContainerId);
            _inventory.OnContainerChanged -= MarkDirty;
            InventoryManager im = InventoryManager.Instance;
            if (im != null)
            {
                // The window is closed while the container is still registered, then it is
                // unregistered.
                if (_open) im.CloseContainer(_inventory);
                im.UnregisterContainer(_inventory.ContainerId);
            }
        }

        private void MarkDirty() => _dirty = true;

        private void OnAnyContainerClosed(IContainer closed)
        {
            // Keeps _open in step when the window is closed from elsewhere, so the next E opens it
            // again instead of taking everything.
            if (_open && closed != null && _inventory != null
                && closed.ContainerId == _inventory.ContainerId)
                _open = false;
        }

        // ------------------------------------------------------------------
        //  IInteractable
        // ------------------------------------------------------------------

        public Transform Transform => transform;
        public float InteractionRadius => interactionRadius;
        public bool CanInteract() => !_vanishing && _inventory != null;

        public bool IsOpen => _open;
        public IContainer Contents => _vanishing ? null : _inventory;

        public string GetPromptText() => _open ? "Take all" : "Loot " + _title;

        /// <summary>
        /// Aberta: <see cref="TakeAll()"/>. Fechada com
        /// <see cref="showContentsFirst"/>: abre a janela (dá para pegar item a item).
        /// Caso contrário: pega tudo de uma vez.
        /// </summary>
        public bool Interact()
        {
            if (!CanInteract()) return false;

            if (!_open && showContentsFirst)
            {
                Open();
                // False because nothing has been taken yet.
                return false; // prompt fica interativo — o segundo E pega tudo
            }

            bool done = TakeAll();
            // When something didn't fit, the window opens on what is left so the player can take
            // items by hand.
            if (!done && !_open) Open();
            return done;
        }

        // ------------------------------------------------------------------
        //  API
        // ------------------------------------------------------------------

        /// <summary>Abre a janela deste saque.</summary>
        public void Open()
        {
            if (_open || _vanishing || InventoryManager.Instance == null) return;
            _open = true;
            _autoCloseTimer = 0f;
            _popT = 0f; // um "abrindo" animado
            InventoryManager.Instance.OpenContainer(_inventory);
            Sfx.Play("core:loot_open", transform.position);
        }

        /// <summary>Fecha a janela (sem sumir se houver itens).</summary>
        public void Close()
        {
            if (!_open) return;
            _open = false;
            if (InventoryManager.Instance != null)
                InventoryManager.Instance.CloseContainer(_inventory);
        }

        /// <summary>
        /// Tenta pôr todos os itens da pilha no inventário (stacks juntam sozinhos).
        /// Sucesso total: some. Só parcial: avisa no chão ("No space") e fica com o
        /// que não coube — a bolsa só some depois de não sobrar nada.
        /// </summary>
        public bool TakeAll()
        {
            if (_vanishing || _inventory == null || InventoryManager.Instance == null) return false;

            // Um evento de coleta para cada item movido para o inventário.
            List<(string itemId, int amount)> pickedUp = new List<(string itemId, int amount)>();
            // pickedUp lists the moves, and one event goes out per entry whether or not everything
            // fit.
            bool allMoved = InventoryManager.Instance.TakeAll(_inventory, pickedUp);
            foreach ((string itemId, int amount) in pickedUp)
                EventBus.Publish(new ItemPickedUpEvent(itemId, amount, transform.position));

            // On a partial take the bag stays; it vanishes later through the empty check once the
            // last stack leaves.
            if (allMoved) Vanish();
            else EventBus.Publish(new NoticeEvent("No space", transform.position + Vector3.up * 0.6f, false));

            return allMoved;
        }

        /// <summary>Some agora (sobe + encolhe). Idempotente.</summary>
        public void Vanish()
        {
            if (_vanishing) return;
            _vanishing = true;
            _vanishT = 0f;
            // _vanishing is already set, so CanInteract and Contents treat the bag as gone while
            // the window closes.
            Close();
        }

        /// <summary>
        /// Queda, pousada, balançada, inflada ao abrir e sumir — tudo no
        /// filho do modelo.
        /// </summary>
        private void AnimateModel(float dt)
        {
            if (model == null) return;

            Vector3 offset = Vector3.zero;   // local ao objeto
            Vector3 scale = Vector3.one;     // multiplicador da escala de descanso
            float spin = 0f;

            // Queda: arco até o chão enquanto cresce para aparecer do nada.
            if (_dropT < 1f)
            {
                _dropT = Mathf.Min(1f, _dropT + dt / Mathf.Max(0.01f, dropDuration));
                float u = _dropT;
                // At u = 0 the model sits at the death point 0.4 m up and the offset slides
                // linearly to zero. The parabola 4·h·u·(1−u) peaks at dropHeight when u = 0.5
                // (0.55 m by default) and is back to 0 on landing.
                offset = _dropOffset * (1f - u) + Vector3.up * (4f * dropHeight * u * (1f - u));
                // Growth follows the square root so most of it happens early: at u = 0.25 the
                // scale is already 0.675 of rest.
                scale *= Mathf.Lerp(0.35f, 1f, Mathf.Sqrt(u));
                // The squash starts only when the drop ends, so the two never overlap.
                if (_dropT >= 1f) _landT = 0f;
            }
            // Chegada: achatamento de mola.
            else if (_landT < 1f)
            {
                _landT = Mathf.Min(1f, _landT + dt / 0.35f);
                // One sine cycle fading out over 0.35 s. At t = 0.25 amt is 0.75, giving about
                // 1.135 wide and 0.82 tall; past t = 0.5 the sign flips and it stretches up before
                // settling.
                float amt = Mathf.Sin(_landT * Mathf.PI * 2f) * (1f - _landT);
                scale = Vector3.Scale(scale, new Vector3(1f + 0.18f * amt, 1f - 0.24f * amt, 1f + 0.18f * amt));
            }
            // Ocioso: balanço de vez em quando.
            else if (!_vanishing)
            {
                _wiggleTimer -= dt;
                if (_wiggleTimer <= 0f)
                {
                    _wiggleTimer = wiggleEvery * UnityEngine.Random.Range(0.7f, 1.3f);
                    _wiggleT = 0f;
                }
            }
            // Kept outside the else-if chain so a wiggle already under way finishes even after
            // vanishing starts; new wiggles only start from the idle branch.
            if (_wiggleT < 1f)
            {
                _wiggleT = Mathf.Min(1f, _wiggleT + dt / 0.6f);
                // Two full swings in 0.6 s, shrinking linearly to zero.
                spin = Mathf.Sin(_wiggleT * Mathf.PI * 4f) * (1f - _wiggleT) * wiggleAngle;
            }

            // Inflada ao abrir (só visual).
            if (_popT < 1f)
            {
                _popT = Mathf.Min(1f, _popT + dt / 0.25f);
                // Swells to 1.15 at the midpoint (0.125 s) and back to 1.
                scale *= 1f + 0.15f * Mathf.Sin(_popT * Mathf.PI);
            }

            // Some: encolhe subindo.
            if (_vanishing)
            {
                _vanishT = Mathf.Min(1f, _vanishT + dt / Mathf.Max(0.01f, vanishDuration));
                // Quadratic shrink: halfway through, the bag is still 0.75 of its size, then it
                // collapses fast while rising 0.15 m.
                scale *= 1f - _vanishT * _vanishT;
                offset += Vector3.up * (0.15f * _vanishT);
                // Destroying here lets OnDestroy close the window and unregister the container
                // only after the shrink completes.
                if (_vanishT >= 1f) Destroy(gameObject);
            }

            // Offsets are built along world axes (the drop offset is a world-space difference, the
            // rises use Vector3.up), so InverseTransformVector maps them into the root's frame.
            // Without it the random yaw and any root scale would bend the arc away from the death
            // point.
            model.localPosition = _baseLocalPosition + transform.InverseTransformVector(offset);
            model.localRotation = _baseLocalRotation * Quaternion.Euler(0f, 0f, spin);
            model.localScale = Vector3.Scale(_baseLocalScale, scale);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.95f, 0.75f, 0.20f);
            Gizmos.DrawWireSphere(transform.position, interactionRadius);
        }
    }
}
