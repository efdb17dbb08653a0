using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    /// <summary>
    /// Coordena a matilha inteira perante UM alvo: quem bate agora, quem
    /// pressiona no anel de perto e quem espera no anel de fora, além do
    /// espaçamento dos ângulos em volta do alvo.
    ///
    /// Cada inimigo mantém a sua própria percepção e estado; o diretor recebe
    /// um relatório (posição, anéis, se tem ataque pronto) e devolve o papel
    /// e a ficha do golpe. Não olha camadas nem consulta o jogador — o alvo
    /// entra como posição.
    ///
    /// A ordem de atacar é um rodízio com intervalo garantido entre um golpe
    /// e o próximo — de qualquer inimigo — para a matilha nunca partir toda
    /// de uma vez em cima do alvo.
    /// </summary>
    public sealed class EnemyCombatDirector
    {
        // ---------------------------------------------------------- registro

        private static readonly Dictionary<Transform, EnemyCombatDirector> ByTarget = new Dictionary<Transform, EnemyCombatDirector>();
        private static readonly List<Transform> DeadTargets = new List<Transform>();

        /// <summary>Valores aplicados ao diretor de um alvo sempre que
        /// <see cref="For"/> é chamado.</summary>
        public static Settings Global = Settings.Default;

        [Serializable]
        public struct Settings
        {
            [Tooltip("Inimigos perto do alvo ao mesmo tempo (atacante incluído).")]
            public int maxEngaged;

            [Tooltip("Inimigos com a ficha de ataque ao mesmo tempo.")]
            public int maxAttackers;

            [Tooltip("Segundos entre o início de um golpe e o próximo (de inimigos diferentes).")]
            public float attackSpacing;

            [Tooltip("Variação aleatória somada ao intervalo (s): o ritmo não fica mecânico.")]
            public float attackSpacingJitter;

            [Tooltip("Espera extra para quem está fora da tela atacar (golpe pelas costas avisa antes).")]
            public float offscreenExtraDelay;

            [Tooltip("Quem recebe a ficha e não começa o golpe neste tempo devolve a ficha.")]
            public float ticketTimeout;

            [Tooltip("Chance de recuar para o anel de espera depois de atacar, se houver alguém esperando.")]
            public float rotateOutChance;

            public float restMin;
            public float restMax;

            [Tooltip("Espaço que cada inimigo quer à sua volta no anel (m).")]
            public float personalSpace;

            public static Settings Default
            {
                get
                {
                    return new Settings
                    {
                        maxEngaged = 2,
                        maxAttackers = 1,
                        attackSpacing = 1.4f,
                        attackSpacingJitter = 0.6f,
                        offscreenExtraDelay = 0.8f,
                        ticketTimeout = 2.5f,
                        rotateOutChance = 0.55f,
                        restMin = 2f,
                        restMax = 3.5f,
                        personalSpace = 0.85f
                    };
                }
            }
        }

        /// <summary>O relatório de um inimigo para o diretor: o diretor não
        /// sabe o que os inimigos "veem" — a percepção é do inimigo.</summary>
        public struct Report
        {
            public Vector3 position;
            public float pressureDistance;
            public float waitDistance;

            /// <summary>O inimigo tem ataque pronto agora: pode ganhar a ficha.</summary>
            public bool attackReady;

            /// <summary>O inimigo está visível na tela.</summary>
            public bool onScreen;

            /// <summary>Golpes sem ficha: este inimigo fica sempre como
            /// atacante e não entra no rodízio.</summary>
            public bool independentAttacks;
        }

        public enum Role
        {
            /// <summary>Anel de espera, espalhado ao redor do alvo.</summary>
            Waiting,

            /// <summary>Anel de pressão: perto, rondando, esperando a ficha.</summary>
            Pressure,

            /// <summary>Com a ficha: avançando e batendo.</summary>
            Attacker
        }

        private sealed class Entry
        {
            public object Owner;
            public Report Data;
            public Role Role;
            public float LastReport;
            public float JoinedAt;
            public float EngagedAt;
            public float TicketAt;
            public float LastAttackEnd = float.NegativeInfinity;
            public bool Swinging;
            public float Angle;          // posição na roda, graus
            public float DesiredAngle;   // alvo de ângulo
            public float RestUntil = float.NegativeInfinity;
        }

        /// <summary>Afastamento angular entre inimigos de anéis diferentes (graus).</summary>
        private const float CrossRingGap = 20f;

        // como recebemos Vector3 (sem Transform), guardamos o “alvo do grupo”
        private Vector3 _target;

        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<object, Entry> _byOwner = new Dictionary<object, Entry>();
        private readonly Func<float> _random;

        private Settings _settings;
        private float _updatedAt = float.NegativeInfinity;
        /// <summary>
        /// Negative infinity lets the first ticket be granted immediately.
        /// </summary>
        private float _nextTicketAt = float.NegativeInfinity;

        /// <summary>Sem `random`, usa UnityEngine.Random.value.</summary>
        public EnemyCombatDirector(Settings settings, Func<float> random = null)
        {
            _settings = settings;
            // The function serves both as a chance roll and as a fraction for jitter and rest
            // length, like UnityEngine.Random.value.
            _random = random ?? (() => UnityEngine.Random.value);
        }

        /// <summary>Quantos inimigos estão registrados neste alvo.</summary>
        public int Count => _entries.Count;

        /// <summary>Inimigos de uma determinada role dentro do mesmo alvo.</summary>
        public int CountRole(Role role)
        {
            int count = 0;
            foreach (var entry in _entries)
                if (entry.Role == role) count++;
            return count;
        }

        /// <summary>Confere se um owner está registrado.</summary>
        public bool Contains(object owner)
            => owner != null && _byOwner.ContainsKey(owner);

        /// <summary>Monta/retorna o diretor daquele alvo.</summary>
        public static EnemyCombatDirector For(Transform target)
        {
            if (target == null)
                return null;

            if (!ByTarget.TryGetValue(target, out var director))
            {
                // Dead targets are pruned only when a new director is created.
                PruneDestroyedTargets();
                director = new EnemyCombatDirector(Global);
                ByTarget[target] = director;
            }

            // Global is reapplied on every For, so edits reach directors already created. A
            // director built through the constructor keeps its own settings.
            director._settings = Global;
            return director;
        }

        /// <summary>Como <see cref="For"/>, mas sem criar.</summary>
        public static EnemyCombatDirector Find(Transform target)
            => target != null && ByTarget.TryGetValue(target, out var director) ? director : null;

        /// <summary>Algum inimigo ainda dá relatório sobre este alvo?</summary>
        public static bool IsEngaged(Transform target, float now)
        {
            var director = Find(target);
            return director != null && director.ActiveCount(now) > 0;
        }

        /// <summary>
        /// SubsystemRegistration runs on entering play mode, so registry state does not carry over
        /// when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ByTarget.Clear();
            Global = Settings.Default;
        }

        private static void PruneDestroyedTargets()
        {
            DeadTargets.Clear();

            foreach (var target in ByTarget.Keys)
            {
                // Destroyed Unity objects compare equal to null through Unity's overloaded
                // operator while still held as dictionary keys.
                if (target == null)
                    DeadTargets.Add(target);
            }

            // Removal happens after enumeration, because changing the dictionary while enumerating
            // its keys throws.
            foreach (var target in DeadTargets)
                ByTarget.Remove(target);
        }

        /// <summary>Quantos inimigos sabidamente ainda dão relatório
        /// recorrente neste alvo (exclui os que faltaram com o relatório no
        /// tempo limite <see cref="ReportTimeout"/> ou já foram destruídos).</summary>
        public int ActiveCount(float now)
        {
            int c = 0;
            foreach (var e in _entries)
                if (now - e.LastReport <= ReportTimeout && !IsDestroyed(e.Owner)) c++;
            return c;
        }

        /// <summary>Papel atual do inimigo (Waiting se não está registrado).</summary>
        public EnemyCombatDirector.Role RoleOf(object owner)
        {
            if (owner == null || !_byOwner.TryGetValue(owner, out var entry))
                return EnemyCombatDirector.Role.Waiting;

            return entry.Role;
        }

        /// <summary>Tempo sem relatório após o qual o diretor tira o inimigo
        /// da contagem de engajados (dado obsoleto não trava ninguém).</summary>
        public const float ReportTimeout = 0.4f;

        /// <summary>Submit um report recorrente e devolve o papel atribuído.</summary>
        public EnemyCombatDirector.Role Submit(object owner, Vector3 targetPosition, Report report, float now)
        {
            if (owner == null)
                return EnemyCombatDirector.Role.Waiting;

            _target = targetPosition;

            // Refresh runs once per distinct time value, on the first Submit with that time and
            // before this report is stored. A new or updated entry is therefore judged on the next
            // refresh.
            if (now > _updatedAt)
            {
                _updatedAt = now;
                Refresh(now);
            }

            if (!_byOwner.TryGetValue(owner, out var entry))
            {
                entry = new Entry
                {
                    Owner = owner,
                    Role = Role.Waiting,
                    JoinedAt = now
                };
                entry.Angle = entry.DesiredAngle = AngleAround(report.position);

                _entries.Add(entry);
                _byOwner[owner] = entry;
            }

            entry.Data = report;
            entry.LastReport = now;

            // Independent attackers are forced to Attacker on every report and kept out of the
            // engagement and ticket counts.
            if (report.independentAttacks)
                entry.Role = Role.Attacker;

            return entry.Role;
        }

        /// <summary>Ponto de apoio: o anel do papel + o ângulo assinalado.</summary>
        public Vector3 SlotFor(object owner)
        {
            if (owner == null || !_byOwner.TryGetValue(owner, out var entry))
                return _target;

            float ring = entry.Role == EnemyCombatDirector.Role.Waiting
                ? entry.Data.waitDistance
                : entry.Data.pressureDistance;

            float rad = entry.DesiredAngle * Mathf.Deg2Rad;
            return _target + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * ring;
        }

        // ------- fichas de ataque --------------

        /// <summary>Quem usa a ficha anuncia o golpe — o diretor guarda o
        /// instante para o intervalo mínimo entre um golpe e o próximo.</summary>
        public void NotifyAttackStarted(object owner, float now)
        {
            if (owner == null || !_byOwner.TryGetValue(owner, out var entry))
                return;

            entry.Swinging = true;
            entry.Role = Role.Attacker;

            if (entry.Data.independentAttacks)
                return;

            // With defaults, the next ticket opens 1.4–2.0 s after this swing starts. Independent
            // attackers never move this gate.
            _nextTicketAt = now + _settings.attackSpacing
                                + _random() * _settings.attackSpacingJitter;
        }

        /// <summary>O golpe terminou: devolve a ficha e decide o destino
        /// (permanece na pressão ou desiste e vai para o anel de espera).</summary>
        public void NotifyAttackFinished(object owner, float now)
        {
            if (owner == null || !_byOwner.TryGetValue(owner, out var entry))
                return;

            entry.Swinging = false;
            entry.LastAttackEnd = now;

            if (entry.Data.independentAttacks)
            {
                entry.Role = Role.Attacker;
                return;
            }

            entry.Role = Role.Pressure;

            // It rotates out only when another entry has finished resting and can take the place.
            // The rest lasts from restMin to restMax, 2–3.5 s with defaults.
            if (HasWaitingCandidate(now, entry)
                && _random() < _settings.rotateOutChance)
            {
                entry.Role = Role.Waiting;
                entry.RestUntil = now + Mathf.Lerp(_settings.restMin, _settings.restMax, _random());
            }
        }

        /// <summary>Posição do golpe mais próximo de `from` entre os inimigos
        /// que estão batendo agora e ainda dão relatório.</summary>
        public bool TryGetNearestSwinging(Vector3 from, float now, out Vector3 position)
        {
            position = default;
            float best = float.PositiveInfinity;

            foreach (var e in _entries)
            {
                // Stale entries are skipped even while still marked as swinging.
                if (!e.Swinging || now - e.LastReport > ReportTimeout)
                    continue;

                float d = (e.Data.position - from).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    position = e.Data.position;
                }
            }

            return best < float.PositiveInfinity;
        }

        /// <summary>Retira o inimigo do diretor (morte, desistência). Quem
        /// não está registrado é ignorado.</summary>
        public void Leave(object owner)
        {
            if (owner == null || !_byOwner.TryGetValue(owner, out var entry))
                return;

            _byOwner.Remove(owner);
            // Leaving does not reset the ticket gate, so a pending spacing still applies to the
            // others.
            _entries.Remove(entry);
        }

        private void Refresh(float now)
        {
            // quem sumiu (sem report no tempo limite ou destruído) sai da lista
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var e = _entries[i];
                if (now - e.LastReport > ReportTimeout || IsDestroyed(e.Owner))
                {
                    _byOwner.Remove(e.Owner);
                    _entries.RemoveAt(i);
                }
            }

            if (_entries.Count == 0)
                return;

            foreach (var e in _entries)
            {
                e.Angle = AngleAround(e.Data.position);

                if (e.Data.independentAttacks)
                {
                    e.Role = Role.Attacker;
                }
                else if (e.Role == Role.Attacker && !e.Swinging
                         && now - e.TicketAt > _settings.ticketTimeout)
                {
                    // se quem tinha a ficha esqueceu de usá-la, a ficha não fica presa dentro dele
                    e.Role = Role.Pressure;
                    // The expired holder goes to the back of the ticket queue as if it had just
                    // attacked.
                    e.LastAttackEnd = now;
                }
            }

            AssignEngagement(now);
            GrantAttackTicket(now);
            SpreadAngles();
        }

        // engajados (pressão + ataque) limitados a maxEngaged; os excedentes
        // mais longe do alvo vão para o anel de fora, e as vagas livres são
        // preenchidas por quem espera
        private void AssignEngagement(float now)
        {
            // A maxEngaged of zero or less still allows one.
            int limit = Mathf.Max(1, _settings.maxEngaged);

            int engaged = 0;
            foreach (var e in _entries)
                if (!e.Data.independentAttacks && e.Role != EnemyCombatDirector.Role.Waiting) engaged++;

            // Only Pressure entries are demoted, never an Attacker. If attackers alone exceed the
            // limit, the loop stops with engaged still above it. Demoted entries rest restMin/2,
            // which is 1 s with defaults.
            while (engaged > limit)
            {
                EnemyCombatDirector.Entry farthest = null;
                float farthestDist = float.NegativeInfinity;
                foreach (var e in _entries)
                {
                    if (e.Data.independentAttacks || e.Role != EnemyCombatDirector.Role.Pressure) continue;
                    float d = DistanceToTarget(e);
                    if (d > farthestDist) { farthestDist = d; farthest = e; }
                }

                if (farthest == null) 
                    break;

                farthest.Role = EnemyCombatDirector.Role.Waiting;
                farthest.RestUntil = now + _settings.restMin * 0.5f;
                engaged--;
            }

            while (engaged < limit)
            {
                EnemyCombatDirector.Entry bestEngaged = null;
                float bestScore = float.PositiveInfinity;

                foreach (var e in _entries)
                {
                    if (e.Data.independentAttacks || e.Role != EnemyCombatDirector.Role.Waiting) 
                        continue;

                    if (e.RestUntil > now) 
                        continue;

                    // prefere quem está mais perto e quem espera há mais tempo
                    float score = DistanceToTarget(e) - (now - Mathf.Max(e.JoinedAt, e.RestUntil)) * 0.5f;
                    // In the score above, each second waited counts as half a meter closer.
                    // Example: 3 m away after 4 s scores 1, beating 2 m just arrived. RestUntil
                    // starts at negative infinity, so JoinedAt counts until a rest is set.
                    if (score < bestScore) { bestScore = score; bestEngaged = e; }
                }

                if (bestEngaged == null) break;
                bestEngaged.Role = EnemyCombatDirector.Role.Pressure;
                bestEngaged.EngagedAt = now;
                engaged++;
            }
        }
        
        // A cada tick, decide se alguém ganha a ficha do golpe
        private void GrantAttackTicket(float now)
        {
            int swinging = 0;
            foreach (var e in _entries)
                if (!e.Data.independentAttacks && e.Role == EnemyCombatDirector.Role.Attacker) swinging++;

            // This counts Attacker roles including ticket holders not yet swinging, so an unused
            // ticket blocks others until ticketTimeout.
            if (swinging >= Mathf.Max(1, _settings.maxAttackers)) return;
            if (now < _nextTicketAt) return;

            EnemyCombatDirector.Entry pick = null;
            float pickScore = float.PositiveInfinity;

            foreach (var e in _entries)
            {
                if (e.Data.independentAttacks 
                    || !e.Data.attackReady 
                    || e.Role == EnemyCombatDirector.Role.Attacker) 
                    continue;

                // só concorre quem está na pressão ou dentro do anel de pressão
                if (e.Role != EnemyCombatDirector.Role.Pressure 
                    && DistanceToTarget(e) > e.Data.pressureDistance) 
                    continue;

                // fora da tela espera `offscreenExtraDelay` a mais, contado do
                // engajamento (ou da entrada) e do fim do último intervalo
                if (!e.Data.onScreen)
                {
                    // Example: an entry engaged at t=10 with the gate open at t=11 may take the
                    // ticket off screen from t=11.8 with defaults.
                    float since = Mathf.Max(e.Role == EnemyCombatDirector.Role.Pressure ? e.EngagedAt : e.JoinedAt, _nextTicketAt);
                    if (now - since < _settings.offscreenExtraDelay)
                        continue;
                }

                // prefere quem está há mais tempo sem atacar; fora da tela perde prioridade
                float score = e.LastAttackEnd - (e.Data.onScreen ? 0f : -1f);
                // Entries that never attacked have LastAttackEnd at negative infinity and win.
                // Being off screen scores as if the last attack ended one second later.
                if (score < pickScore) { pickScore = score; pick = e; }
            }

            if (pick == null) return;

            pick.Role = EnemyCombatDirector.Role.Attacker;
            pick.TicketAt = now;
            // Swinging stays false until NotifyAttackStarted, so ticketTimeout counts from
            // TicketAt.
            pick.Swinging = false;
        }

        /// <summary>Empurra os ângulos para ninguém vir pela mesma direção.</summary>
        private void SpreadAngles()
        {
            // Spreading restarts from the current angles on each refresh, so no spread carries
            // over between refreshes.
            foreach (var e in _entries)
                e.DesiredAngle = e.Angle;

            int count = _entries.Count;
            if (count < 2) return;

            // Eight passes of pairwise pushes, so crowded rings can still end with some gaps
            // short.
            for (int iter = 0; iter < 8; iter++)
            {
                for (int i = 0; i < count; i++)
                {
                    for (int j = i + 1; j < count; j++)
                    {
                        var a = _entries[i];
                        var b = _entries[j];

                        float required = RequiredGap(a, b);
                        float angleDiff = Mathf.DeltaAngle(a.DesiredAngle, b.DesiredAngle);
                        float gap = Mathf.Abs(angleDiff);
                        if (gap >= required) continue;

                        // Each side normally moves half of the shortfall.
                        float push = (required - gap) * 0.5f;
                        // Coincident angles have no sign, so a fixed direction splits them.
                        float sign = gap < 0.01f ? 1f : Mathf.Sign(angleDiff);

                        // quem está atacando não abre mão do ângulo de ataque: o outro cede em dobro
                        if (a.Role == EnemyCombatDirector.Role.Attacker) 
                            push *= 2f;

                        // When both are attackers the push is quadrupled but neither moves.
                        if (b.Role == EnemyCombatDirector.Role.Attacker) 
                            push *= 2f;

                        if (a.Role != EnemyCombatDirector.Role.Attacker) 
                            a.DesiredAngle -= push * sign;

                        if (b.Role != EnemyCombatDirector.Role.Attacker) 
                            b.DesiredAngle += push * sign;
                    }
                }
            }
        }

        // anel diferente = faixa diferente: quem ronda na pressão e quem espera no
        // anel de fora não competem pelo mesmo espaçamento
        private float RequiredGap(EnemyCombatDirector.Entry a, EnemyCombatDirector.Entry b)
        {
            bool aWaiting = a.Role == EnemyCombatDirector.Role.Waiting;
            bool bWaiting = b.Role == EnemyCombatDirector.Role.Waiting;
            // Across rings only a fixed 20 degrees is required.
            if (aWaiting != bWaiting) return CrossRingGap;

            float ring = aWaiting
                ? Mathf.Min(a.Data.waitDistance, b.Data.waitDistance)
                : Mathf.Min(a.Data.pressureDistance, b.Data.pressureDistance);

            // This is the angle a chord of personalSpace spans on the ring. Example: 0.85 m on a
            // 1.9 m ring gives 2 × asin(0.447) ≈ 53 degrees. Clamp01 caps it at 180 when the ring
            // is smaller than personalSpace.
            float arc = 2f * Mathf.Asin(Mathf.Clamp01(_settings.personalSpace / Mathf.Max(ring, 0.1f))) * Mathf.Rad2Deg;

            int sameRing = 0;
            foreach (var e in _entries)
            {
                if ((e.Role == EnemyCombatDirector.Role.Waiting) == aWaiting)
                    sameRing++;
            }

            // It never asks for more than an equal share of the circle, so everyone on the ring
            // fits. Example: eight waiting entries at 53 degrees each get 45.
            return Mathf.Min(arc, 360f / Mathf.Max(1, sameRing));
        }

        private bool HasWaitingCandidate(float now, EnemyCombatDirector.Entry except)
        {
            foreach (var e in _entries)
                if (e != except && e.Role == Role.Waiting && e.RestUntil <= now) return true;

            return false;
        }

        private float AngleAround(Vector3 position)
        {
            Vector3 offset = position - _target;
            // Atan2(x, z) puts 0 degrees on +z and 90 on +x, the same convention SlotFor uses with
            // Sin and Cos.
            return Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
        }

        private float DistanceToTarget(EnemyCombatDirector.Entry entry)
        {
            Vector3 offset = entry.Data.position - _target;
            offset.y = 0f;
            return offset.magnitude;
        }

        private static bool IsDestroyed(object owner)
        {
            // Only Unity objects can count as destroyed. Plain owners leave only by timeout or
            // Leave.
            return owner is UnityEngine.Object unityObject && unityObject == null;
        }
    }
}
