using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// Faz um morador "viver" num posto de trabalho: varrer, bater lenha, cozinhar, dormir, fofocar ou dar
    /// milho. Ele fica no posto, vira o corpo para o foco, faz o gesto (parâmetro <c>Working</c> no Animator)
    /// e de vez em quando descansa um instante (<c>Break</c>). Quem varre ou dá milho anda entre os pontos
    /// do posto; os outros ficam plantados. O som e o efeito do golpe tocam uma vez por ciclo do gesto.
    /// Se o herói passar perto, a cabeça o acompanha e ele acena (<c>Greet</c>); numa conversa fica parado
    /// de frente para o herói.
    /// SOM: <c>core:wood_chop</c>, <c>core:broom_sweep</c>, <c>core:feed_scatter</c>, <c>core:villager_snore</c>.
    /// O posto e o gesto chegam pelo <see cref="Configure"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NpcChore : MonoBehaviour
    {
        public static readonly int SpeedParam = Animator.StringToHash("Speed");
        public static readonly int WorkingParam = Animator.StringToHash("Working");
        public static readonly int BreakParam = Animator.StringToHash("Break");
        public static readonly int GreetParam = Animator.StringToHash("Greet");

        [SerializeField] private Chore chore;
        [SerializeField] private Animator animator;
        [Tooltip("Osso da cabeça: acompanha o herói que passa (opcional).")]
        [SerializeField] private Transform head;

        [Tooltip("Pontos do posto (mundo). O primeiro é onde ele trabalha; quem varre/dá milho anda entre eles.")]
        [SerializeField] private Vector3[] station = new Vector3[0];
        [SerializeField, Min(0.1f)] private float walkSpeed = 0.45f;

        // ---- O trabalho ----
        [Tooltip("Para onde ele olha trabalhando (mundo): o toco, o caldeirão, o vizinho...")]
        [SerializeField] private Vector3 focus;
        [Tooltip("Duração de um ciclo do clipe de trabalho (s): o som e o efeito acontecem uma vez por ciclo.")]
        [SerializeField, Min(0.1f)] private float workPeriod = 1.6f;
        [Tooltip("Instante do ciclo em que acontece o golpe/o som (0..1).")]
        [SerializeField, Range(0f, 1f)] private float beatAt = 0.6f;
        [Tooltip("Segundos de trabalho entre uma pausa e outra (mín., máx.).")]
        [SerializeField] private Vector2 breakEvery = new Vector2(8f, 14f);
        [SerializeField, Min(0.1f)] private float breakSeconds = 1.8f;

        // ---- Dar bom dia ao herói ----
        [Header("Herói")]
        [SerializeField, Min(0.5f)] private float noticeRadius = 4f;
        [SerializeField, Min(0f)] private float greetCooldown = 45f;
        [SerializeField, Range(0f, 90f)] private float headYawLimit = 35f;

        [Tooltip("Companheiro de conversa (fofoca): os dois se revezam falando.")]
        [SerializeField] private NpcChore partner;

        private const float GreetSeconds = 1.6f;

        // Os moradores que dormem no posto, ativos agora.
        internal static readonly System.Collections.Generic.List<NpcChore> Nappers = new System.Collections.Generic.List<NpcChore>();

        public enum Chore { Sweep, ChopWood, Cook, Sleep, Chat, Feed }

        /// <summary>O ofício deste morador — o chamador decide a tinta, a fala e a colisão.</summary>
        public Chore Kind => chore;

        /// <summary>Está no gesto de trabalho agora.</summary>
        public bool IsWorking => _mode == Mode.Working;

        /// <summary>Na fofoca, é a vez dele de falar.</summary>
        public bool IsTalking => _talking;

        /// <summary>Para onde ele olha trabalhando (mundo).</summary>
        public Vector3 Focus => focus;

        /// <summary>
        /// O contrato único escrito pelo montador: ofício, corpo, osso de olhar, posto, foco de olhar,
        /// período e golpe.
        /// </summary>
        public void Configure(Chore kind, Animator body, Transform headBone, Vector3[] points, Vector3 lookAt,
            float period, float beat)
        {
            chore = kind;
            animator = body;
            head = headBone;
            station = points ?? new Vector3[0];
            focus = lookAt;
            workPeriod = Mathf.Max(0.1f, period);
            beatAt = Mathf.Clamp01(beat);
        }

        /// <summary>Companheiro da fofoca (o de nome menor fala antes).</summary>
        public void SetPartner(NpcChore other) { partner = other; }

        /// <summary>Quem dorme entra em <see cref="Nappers"/> a cada ativação; ao voltar de uma desativação
        /// o gesto recomeça do zero.</summary>
        private void OnEnable()
        {
            if (chore == Chore.Sleep)
            {
                // OnEnable runs on every activation, so the Contains check keeps a sleeper from
                // being listed twice.
                if (!Nappers.Contains(this)) Nappers.Add(this);
                NpcRoutine.WatchSeats();
            }

            // Acordou da volta: recomeça o gesto numa frame limpa.
            if (!_started) return;
            _speed = 0f;
            _noticed = false;
            BeginWork();
        }

        /// <summary>Sai da lista dos que dormem e descarta o golpe pendente.</summary>
        private void OnDisable()
        {
            // Remove does nothing for villagers who don't sleep, so every chore can call it.
            Nappers.Remove(this);
            _beatPending = false;
            // -1 means "no previous sample", so the first clip time read after re-enabling cannot
            // fire a beat.
            _lastChopTime = -1f;
        }

        // A lista estática começa vazia a cada execução.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetNappers() { Nappers.Clear(); }

        // ------------------------------------------------------------------
        // Estado
        // ------------------------------------------------------------------

        private enum Mode { Working, Walking, Break, Greeting }

        private Mode _mode;
        private float _modeUntil;
        private float _nextBreak;
        private float _nextGreet;
        private float _cycle;        // [0..1) posição no ciclo de trabalho
        private float _speed;        // Speed suavizada até o Animator
        private float _headYaw;      // yaw atual da cabeça (mola)
        private int _stop;           // próximo ponto de parada (índice)
        private bool _talking;
        private bool _noticed;       // ele "viu" o herói no raio
        private Transform _hero;

        // Cada parâmetro só é usado se o controller o tiver.
        private bool _hasSpeed, _hasWorking, _hasBreak, _hasGreet;

        // Golpe marcado no Update, tocado no LateUpdate do mesmo frame.
        private bool _beatPending;

        // Machado e vassoura: o golpe segue o tempo normalizado do clipe Work.
        private Transform _tool;
        private float _lastChopTime = -1f;
        private NpcWorkFx _workFx;
        private bool _started;

        // Tela de conversa aberta com o herói (publicado pela NpcInteractable): ele fica parado olhando-o.
        private bool engaged;

        // Próxima fala da fofoca.
        private float nextChatVoice;

        // ------------------------------------------------------------------
        // Montador
        // ------------------------------------------------------------------

        private void Start()
        {
            NpcWalkRig.Ensure(gameObject);
            if (animator != null)
            {
                // The parameters are read once, here. If the animator is null every flag stays
                // false, and the Speed and Working writes in Update are skipped.
                foreach (var p in animator.parameters)
                    if (p.nameHash == SpeedParam) _hasSpeed = true;
                    else if (p.nameHash == WorkingParam) _hasWorking = true;
                    else if (p.nameHash == BreakParam) _hasBreak = true;
                    else if (p.nameHash == GreetParam) _hasGreet = true;
            }

            // Fase "aleatória" estável no espaço (nenhum grupo tá sincronizado.)
            _cycle = Mathf.Abs(transform.position.x * 0.37f + transform.position.z * 0.53f) % 1f;
            // The lower ordinal name talks first, and a chatter with no partner always talks. Two
            // partners with equal names both start silent.
            _talking = chore == Chore.Chat && (partner == null || string.CompareOrdinal(name, partner.name) < 0);
            _started = true;
            BeginWork();
        }

        /// <summary>Conversa do jogador liga/desliga (a <see cref="NpcInteractable"/> avisa). Fim da conversa =
        /// volta ao ofício (o gesto recomeça do zero).</summary>
        public void Engage(bool value)
        {
            engaged = value;
            // This needs a state named "Locomotion" on layer 0. Without a Working parameter the
            // animator is left as it is.
            if (value && _started && _hasWorking && animator != null && animator.isActiveAndEnabled)
            {
                animator.SetBool(WorkingParam, false);
                if (_hasBreak) animator.ResetTrigger(BreakParam);
                if (_hasGreet) animator.ResetTrigger(GreetParam);
                animator.CrossFadeInFixedTime("Locomotion", 0.16f, 0);
                _beatPending = false; // o golpe não cai sozinho numa tela aberta
            }

            // Ending a conversation goes through BeginWork, so the break timer and the chop sample
            // start over.
            if (!value && _started) BeginWork();
        }

        // ------------------------------------------------------------------
        // Laço
        // ------------------------------------------------------------------

        private void Update()
        {
            float dt = Time.deltaTime;
            // While time is paused, nothing runs, not even the hero search.
            if (dt <= 0f) return;

            if (_hero == null)
            {
                // The tag search repeats every frame until a Player exists.
                var hero = GameObject.FindGameObjectWithTag("Player");
                if (hero != null) _hero = hero.transform;
            }

            // Na conversa fica parado, de frente pro herói (mola da cabeça segue em LateUpdate).
            if (engaged)
            {
                if (_hero != null) Face(_hero.position, dt);
                _speed = 0f;
                // The walk changes animator.speed, so it is set back to 1 while standing.
                if (_hasSpeed) { animator.SetFloat(SpeedParam, 0f); animator.speed = 1f; }
                if (_hasWorking) animator.SetBool(WorkingParam, false);
                return;
            }

            // O herói entrou no raio: acena; quem dorme só se mexe na pausa se ele chegar bem perto.
            float gap = _hero != null ? Flat(_hero.position - transform.position).magnitude : float.MaxValue;
            // Hysteresis: with noticeRadius 4 he notices under 4 m and loses interest only past 5
            // m, so the greeting doesn't flicker at the edge.
            bool near = gap < (_noticed ? noticeRadius + 1f : noticeRadius);
            // The cooldown is spent even when nothing plays, such as a sleeper farther than 2 m or
            // a rig with no Greet parameter.
            if (near && !_noticed && Time.time >= _nextGreet && _mode != Mode.Greeting)
            {
                _nextGreet = Time.time + greetCooldown;
                if (chore == Chore.Sleep)
                {
                    if (gap < 2f) BeginBreak();
                }
                else if (_hasGreet) BeginGreet();
            }

            _noticed = near;

            float targetSpeed = 0f;
            switch (_mode)
            {
                case Mode.Working:
                    WorkTick(dt);
                    // The break timer only counts down in Working, so walking and greeting push
                    // the next break back.
                    if (Time.time >= _nextBreak) BeginBreak();
                    break;
                case Mode.Walking:
                    targetSpeed = WalkTick(dt);
                    break;
                case Mode.Break:
                    if (chore != Chore.Sleep) FaceFocus(dt);
                    if (Time.time >= _modeUntil) AfterBreak();
                    break;
                case Mode.Greeting:
                    if (_hero != null) Face(_hero.position, dt);
                    if (Time.time >= _modeUntil) BeginWork();
                    break;
            }

            // This ramps at four times walkSpeed per second, so it reaches full walk speed in 0.25
            // s (0 to 0.45 with the default).
            _speed = Mathf.MoveTowards(_speed, targetSpeed, walkSpeed * 4f * dt);
            if (_hasSpeed)
            {
                animator.SetFloat(SpeedParam, _speed);
                animator.speed = NpcWalkCycle.PlaybackRate(_speed);
            }
            // A chatter whose turn it isn't stays in Working mode but with the gesture off.
            if (_hasWorking) animator.SetBool(WorkingParam, _mode == Mode.Working && (chore != Chore.Chat || _talking));
        }

        // A cabeça roda NO FIM do frame (o Animator já escreveu o pescoço): alvo no herói menos o yaw do corpo.
        private void LateUpdate()
        {
            // O gesto acerta os ossos antes do LateUpdate; aqui o evento entra no mesmo fotograma.
            if (_beatPending)
            {
                _beatPending = false;
                // A beat marked in Update is dropped if the mode changed or a conversation opened
                // before LateUpdate.
                if (_mode == Mode.Working && !engaged) PlayBeat();
            }

            // Sleepers never turn the head.
            if (head == null || chore == Chore.Sleep) return;

            float target = 0f;
            // A cook on a break doesn't look at the hero.
            if (_hero != null && _noticed && (chore != Chore.Cook || _mode != Mode.Break))
            {
                Vector3 local = transform.InverseTransformDirection(_hero.position - transform.position);
                target = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -headYawLimit, headYawLimit);
            }

            // The head eases at 120°/s, so reaching the 35° default limit takes about 0.3 s.
            _headYaw = Mathf.MoveTowards(_headYaw, target, 120f * Time.deltaTime);
            // The yaw is layered on top of the pose the Animator wrote this frame.
            head.localRotation *= Quaternion.Euler(0f, _headYaw, 0f);
        }

        // ------------------------------------------------------------------
        // Máquina do ciclo
        // ------------------------------------------------------------------

        private void BeginWork()
        {
            _mode = Mode.Working;
            _lastChopTime = -1f;
            // Max turns a reversed range (y < x) into a fixed x seconds.
            _nextBreak = Time.time + Random.Range(breakEvery.x, Mathf.Max(breakEvery.x, breakEvery.y));
            // Quem anda trabalha um pouco antes de ir ao próximo ponto.
            if (Walks) _modeUntil = Time.time + Random.Range(4f, 7f);
        }

        // Só quem varre ou dá milho anda, e só se o posto tem mais de um ponto.
        private bool Walks => (chore == Chore.Sweep || chore == Chore.Feed) && station != null && station.Length > 1;

        private void WorkTick(float dt)
        {
            FaceFocus(dt);

            // O machado e a vassoura seguem o tempo do clipe Work. Os outros ofícios seguem a fase própria.
            if ((chore == Chore.ChopWood || chore == Chore.Sweep) && animator != null)
            {
                var state = animator.GetCurrentAnimatorStateInfo(0);
                // The sample resets outside "Work" or during a transition, so entering the state
                // never fires a stale beat.
                if (state.IsName("Work") && !animator.IsInTransition(0))
                {
                    float time = state.normalizedTime;
                    // A beat fires when floor(time - beatAt) goes up. With beatAt 0.6, going from
                    // 1.55 to 1.62 moves floor from 0 to 1, so it fires. The time >= last check
                    // ignores the clock jumping back.
                    if (_lastChopTime >= 0f
                        && time >= _lastChopTime
                        && Mathf.FloorToInt(time - beatAt) > Mathf.FloorToInt(_lastChopTime - beatAt))
                        Beat();
                    _lastChopTime = time;
                }
                else _lastChopTime = -1f;
            }
            else
            {
                // Own phase. If before < beatAt, it fires on reaching beatAt or on wrapping. If
                // before ≥ beatAt, it fires only when the wrap also passes beatAt, e.g. 0.5 to 0.7
                // with beatAt 0.6 fires, and 0.7 to 0.1 doesn't.
                float before = _cycle;
                _cycle = (_cycle + dt / workPeriod) % 1f;

                // Golpe? Cruzou o ponto do ciclo (inclusive o da virada).
                if (before < beatAt ? (_cycle >= beatAt || _cycle < before) : (_cycle >= beatAt && _cycle < before))
                    Beat();
            }

            // The voice only advances in Working mode. A break or a greeting silences the chat.
            if (chore == Chore.Chat) ChatTick();

            if (Walks && Time.time >= _modeUntil)
            {
                // _stop starts at 0, so the first walk goes to station[1], then cycles back to 0.
                _stop = (_stop + 1) % station.Length;
                _mode = Mode.Walking;
            }
        }

        private void Beat()
        {
            // Only marks the beat. The sound plays in LateUpdate, after the Animator has posed the
            // tool bone.
            _beatPending = true;
        }

        // O som e o efeito do golpe de cada ofício.
        private void PlayBeat()
        {
            // The default spot is just in front of the chest, used by Feed and Cook.
            Vector3 mouth = transform.position + transform.forward * 0.35f + Vector3.up * 0.1f;
            switch (chore)
            {
                case Chore.ChopWood:
                    // Ponta do machado: a poeira nasce onde o ferro cai.
                    mouth = ToolContact();
                    Core.Scripts.Audio.Sfx.Play("core:wood_chop", mouth, 1f, 1f);
                    WorkFx.Emit(true, mouth, transform.right);
                    break;

                case Chore.Sweep:
                    // A cerda encosta no chão: o cisco sai para o lado.
                    mouth = ToolContact();
                    Core.Scripts.Audio.Sfx.Play("core:broom_sweep", mouth, 1f, 1f);
                    WorkFx.Emit(false, mouth, -transform.right);
                    break;

                case Chore.Feed:
                    // Joga o milho na frente dele: som + uns grãos e as galinhas que vão atrás.
                    Core.Scripts.Audio.Sfx.Play("core:feed_scatter", mouth, 1f, 1f);
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 vel = transform.forward * Random.Range(0.8f, 1.4f)
                            + transform.right * Random.Range(-0.6f, 0.6f) + Vector3.up * Random.Range(0.6f, 1f);
                        Core.Scripts.Fx.PetFx.Spawn(Core.Scripts.Fx.PetFxKind.Apple, transform.position + transform.forward * 0.25f + Vector3.up * 0.45f, vel, 0.9f);
                    }
                    Chicken.Feed(transform.position + transform.forward * 1.1f, 1.1f);
                    break;

                case Chore.Cook:
                    // Baforada no topo da panela, de vez em quando.
                    if (Random.value < 0.35f) Core.Scripts.Fx.PetFx.Spawn(Core.Scripts.Fx.PetFxKind.SparkleGreen, focus + Vector3.up * 0.55f, Vector3.up * 0.4f, 0.6f);
                    break;

                case Chore.Sleep:
                    // Ronco e um Z subindo da cabeça.
                    Core.Scripts.Audio.Sfx.Play("core:villager_snore", transform.position + Vector3.up * 0.5f, 1f, 1f);
                    Core.Scripts.Fx.PetFx.Spawn(Core.Scripts.Fx.PetFxKind.Zzz, (head != null ? head.position : transform.position + Vector3.up * 0.6f) + Vector3.up * 0.15f, 1.2f);
                    break;

                // A fofoca não tem golpe: a voz vem do ChatTick.
                case Chore.Chat: break;
            }
        }


        /// <summary>
        /// The Unity null test also recreates the effect if it was destroyed.
        /// </summary>
        private NpcWorkFx WorkFx =>
            _workFx ? _workFx : (_workFx = NpcWorkFx.Create(transform));

        // A ponta da ferramenta no instante do golpe: o osso <c>tool_r</c> é o pulso. Sem ele, vale o foco.
        private Vector3 ToolContact()
        {
            // Until a "tool_r" bone is found, every beat searches the hierarchy again.
            if (_tool == null && animator != null)
                foreach (var t in animator.GetComponentsInChildren<Transform>(true))
                    if (t.name == "tool_r") { _tool = t; break; }

            if (_tool == null) return focus;
            // A lâmina do machado fica abaixo e à frente do pulso.
            if (chore == Chore.ChopWood) return _tool.TransformPoint(new Vector3(0f, -0.27f, 0.092f));

            // A cabeça da vassoura, rente ao chão.
            Vector3 sweep = _tool.TransformPoint(new Vector3(0f, -0.43f, 0f));
            // The broom point is pinned 2.5 cm above the villager's feet, whatever the bone
            // height.
            sweep.y = transform.position.y + 0.025f;
            return sweep;
        }

        private void ChatTick()
        {
            if (!_talking)
            {
                return;
            }

            // Uma fala a cada 1,55–1,85 s enquanto for a vez dele.
            if (Time.time >= nextChatVoice)
            {
                Core.Scripts.Audio.Sfx.Play(Core.Scripts.Audio.NpcSpeech.SoundFor(gameObject.name), transform.position + Vector3.up * 0.6f, 1f, 1f);
                // Example: 1.45 + 0.1..0.4 gives one line every 1.55 to 1.85 s.
                nextChatVoice = Time.time + 1.45f + Random.Range(0.1f, 0.4f);
            }

            // Vez de falar de cada um (≈3,5 s).
            if (Random.value < Time.deltaTime / 3.5f && partner != null)
            {
                // A chance of dt/3.5 each frame gives an average turn of about 3.5 s. Only the
                // talker hands the turn over, so exactly one of a pair talks.
                _talking = false;
                partner._talking = true;
            }
        }

        // Anda em linha A→B; ao chegar, mais trabalho. Devolve a Speed.
        private float WalkTick(float dt)
        {
            // Walking is only entered when Walks is true, so station has at least two points.
            Vector3 target = station[_stop];
            Vector3 to = Flat(target - transform.position);
            float step = walkSpeed * dt;
            if (to.magnitude <= step)
            {
                // On arrival he snaps to the point exactly, including its height.
                transform.position = new Vector3(target.x, target.y, target.z);
                BeginWork();
                return 0f;
            }

            // He turns in place until within 20° of the heading.
            if (!Face(transform.position + to, dt)) return 0f; // vira no lugar antes de andar

            Vector3 next = transform.position + to.normalized * step;
            // Height closes the same fraction as the flat distance. A 0.05 step over 0.5 m covers
            // 10% of the height gap.
            next.y = Mathf.Lerp(transform.position.y, target.y, Mathf.Clamp01(step / Mathf.Max(0.01f, to.magnitude)));
            transform.position = next;
            return walkSpeed;
        }

        // ------------------------------------------------------------------
        // Pausas
        // ------------------------------------------------------------------

        private void BeginBreak()
        {
            // Without a Break parameter the "break" only restarts work and draws a new break time.
            if (!_hasBreak)
            {
                BeginWork();
                return;
            }
            _mode = Mode.Break;
            _modeUntil = Time.time + breakSeconds;
            animator.SetTrigger(BreakParam);
            if (chore == Chore.Sleep && head != null) Core.Scripts.Fx.PetFx.Spawn(Core.Scripts.Fx.PetFxKind.SleepSoft, head.position + Vector3.up * 0.2f, 1f);
            if (chore == Chore.Cook) Core.Scripts.Fx.PetFx.Spawn(Core.Scripts.Fx.PetFxKind.Sweat, transform.position + Vector3.up * 0.95f, 0.9f);
            // The partner's version doesn't pass the break back, so two chatters can't bounce it
            // between them.
            if (chore == Chore.Chat && partner != null && partner._mode == Mode.Working) partner.BeginBreakFromPartner();
        }

        private void BeginBreakFromPartner()
        {
            if (!_hasBreak) return;
            _mode = Mode.Break;
            _modeUntil = Time.time + breakSeconds;
            animator.SetTrigger(BreakParam);
        }

        private void AfterBreak() => BeginWork();

        private void BeginGreet()
        {
            _mode = Mode.Greeting;
            // The greeting holds for 1.6 s, then goes back to work through BeginWork.
            _modeUntil = Time.time + GreetSeconds;
            animator.SetTrigger(GreetParam);
        }

        // ------------------------------------------------------------------
        // Olhar + movimento
        // ------------------------------------------------------------------

        // Olha o foco (na fofoca olha o vizinho). Dormindo não gira o corpo.
        private void FaceFocus(float dt)
        {
            if (chore == Chore.Sleep) return;
            Vector3 where = chore == Chore.Chat && partner != null ? partner.transform.position : focus;
            Face(where, dt);
        }

        /// <summary>Mira o corpo neste ponto e anda o giro máximo por segundo. Devolve se já está
        /// (quase) de frente — quem anda espera isso antes de sair do lugar.</summary>
        private bool Face(Vector3 point, float dt)
        {
            Vector3 dir = Flat(point - transform.position);
            // A point on top of him counts as faced. This also keeps LookRotation away from a zero
            // vector.
            if (dir.sqrMagnitude < 0.0001f) return true;
            Quaternion want = Quaternion.LookRotation(dir);
            // At 260°/s a half turn takes about 0.7 s.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, 260f * dt);
            // Within 20° counts as facing, so walking starts before the turn finishes.
            return Quaternion.Angle(transform.rotation, want) <= 20f;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
