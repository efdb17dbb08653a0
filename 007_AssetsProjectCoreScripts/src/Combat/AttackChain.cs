using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>
    /// Sequência de golpes: leve e pesado têm cadeias próprias em ciclo, e no ar sai o golpe de
    /// pulo. A lista de combos casa com o histórico de entradas, e o combo mais longo que casar
    /// vence. Se o botão for apertado antes de o golpe acabar, a entrada fica guardada por
    /// BufferTime (buffer de entrada).
    /// </summary>
    public sealed class AttackChain
    {
        readonly AttackData[] _light;
        readonly AttackData[] _heavy;
        readonly AttackData _jumpLight;
        readonly AttackData _jumpHeavy;
        readonly ComboDefinition[] _combos;
        /// <summary>
        /// Keeps only the last 8 inputs. When full, the oldest one is dropped.
        /// </summary>
        readonly AttackInput[] _history = new AttackInput[8];
        int _historyCount;
        int _lightIndex;
        int _heavyIndex;
        AttackInput _lastKind;
        AttackInput _buffered;
        float _bufferedAt;
        /// <summary>
        /// Starting at negative infinity makes the first Next always exceed ComboWindow, so the
        /// chains start from the beginning.
        /// </summary>
        float _lastEndTime = float.NegativeInfinity;

        public float ComboWindow { get; set; } = 1f;
        public float BufferTime { get; set; } = 0.5f;

        /// <summary>Último combo escolhido por Next (null = ciclo comum do ataque pedido).</summary>
        public ComboDefinition LastCombo { get; private set; }
        /// <summary>Quais combos contam na hora de escolher (null = todos).</summary>
        public Predicate<ComboDefinition> CanUseCombo { get; set; }

        public AttackChain(AttackData[] light, AttackData[] heavy, AttackData jumpLight, AttackData jumpHeavy, ComboDefinition[] combos = null)
        {
            _light = light ?? new AttackData[0];
            _heavy = heavy ?? new AttackData[0];
            _jumpLight = jumpLight;
            _jumpHeavy = jumpHeavy;
            _combos = combos ?? new ComboDefinition[0];
        }

        /// <summary>Guarda o botão apertado para sair na hora em que o golpe atual terminar.</summary>
        public void Press(AttackInput input, float now)
        {
            if (input == AttackInput.None) return;
            // Leve no mesmo instante que um pesado já guardado não o substitui.
            if (input == AttackInput.Light && _buffered == AttackInput.Heavy && _bufferedAt == now) return;
            _buffered = input;
            _bufferedAt = now;
        }

        /// <summary>Tem entrada guardada que ainda vale (dentro do tempo de guarda)?</summary>
        public bool HasPending(float now) => _buffered != AttackInput.None && now - _bufferedAt <= BufferTime;

        public void ClearBuffer() => _buffered = AttackInput.None;

        /// <summary>Último botão guardado.</summary>
        public AttackInput PendingInput => _buffered;

        /// <summary>
        /// Se a entrada guardada ainda estiver dentro da janela de guarda, consome a entrada e
        /// devolve o próximo golpe; senão, descarta a entrada.
        /// </summary>
        public bool TryConsume(float now, bool airborne, out AttackData attack)
        {
            attack = null;
            // An expired input is dropped rather than kept for later.
            if (!HasPending(now))
            {
                ClearBuffer();
                return false;
            }

            AttackInput input = _buffered;
            ClearBuffer();
            attack = Next(input, airborne, now);
            // Returns false when the chain yields nothing, such as an empty list. The input is
            // consumed even then.
            return attack != null;
        }

        /// <summary>Próximo golpe da cadeia para a entrada dada (null = nenhum).</summary>
        public AttackData Next(AttackInput input, bool airborne, float now)
        {
            if (input == AttackInput.None) return null;
            // LastCombo only reports a combo chosen by this call.
            LastCombo = null;

            // Combo que ficou parado tempo demais não emenda com o próximo toque.
            if (now - _lastEndTime > ComboWindow) ResetSequences();

            // Air presses are recorded as AirLight or AirHeavy, so combos can tell them apart from
            // ground presses.
            AttackInput kind = airborne
                ? (input == AttackInput.Heavy ? AttackInput.AirHeavy : AttackInput.AirLight)
                : input;

            // Shifting left by one frees the last slot, so the newest input always fits.
            if (_historyCount == _history.Length)
            {
                Array.Copy(_history, 1, _history, 0, _history.Length - 1);
                _historyCount--;
            }
            _history[_historyCount++] = kind;

            ComboDefinition best = null;
            for (int i = 0; i < _combos.Length; i++)
            {
                ComboDefinition combo = _combos[i];
                if (combo == null) continue;
                if (CanUseCombo != null && !CanUseCombo(combo)) continue;
                if (!combo.Matches(_history, _historyCount)) continue;
                // Only a strictly longer sequence replaces the current best. On a tie, the combo
                // earlier in the array wins.
                if (best == null || combo.sequence.Length > best.sequence.Length) best = combo;
            }
            if (best != null)
            {
                // Combo que continua a sequência mantém o histórico; os outros recomeçam limpos.
                if (best.continuesSequence) ResetBaseSequences();
                else ResetSequences();
                LastCombo = best;
                return best.finisher;
            }

            if (airborne)
            {
                // Falls back to the other jump attack when one is missing. Returns null if both
                // are missing.
                AttackData jump = input == AttackInput.Heavy ? (_jumpHeavy ?? _jumpLight) : (_jumpLight ?? _jumpHeavy);
                ResetSequences();
                return jump;
            }

            // Switching between light and heavy restarts both cycles at their first attack. The
            // input history is kept.
            if (input != _lastKind) ResetBaseSequences();

            AttackData[] list = input == AttackInput.Heavy ? _heavy : _light;
            // An empty chain returns null and leaves _lastKind unchanged.
            if (list.Length == 0) return null;

            AttackData attack;
            if (input == AttackInput.Heavy)
            {
                attack = list[_heavyIndex % list.Length];
                // Wraps around: with 3 light attacks, the fourth press gives the first one again.
                _heavyIndex = (_heavyIndex + 1) % list.Length;
            }
            else
            {
                attack = list[_lightIndex % list.Length];
                _lightIndex = (_lightIndex + 1) % list.Length;
            }
            _lastKind = input;
            return attack;
        }

        /// <summary>Marca o fim do golpe atual: a partir daqui a janela de combo está contando.</summary>
        public void AttackEnded(float now) => _lastEndTime = now;

        /// <summary>
        /// Unlike ResetSequences, this also drops the buffered input. _lastEndTime is kept.
        /// </summary>
        public void Reset()
        {
            ResetSequences();
            LastCombo = null;
            ClearBuffer();
        }

        /// <summary>Recomeça as cadeias do começo e esquece o histórico de entradas.</summary>
        void ResetSequences()
        {
            _historyCount = 0;
            ResetBaseSequences();
        }

        /// <summary>
        /// Restarts both cycles but keeps the input history, so longer combos can still match.
        /// </summary>
        void ResetBaseSequences()
        {
            _lightIndex = 0;
            _heavyIndex = 0;
            _lastKind = AttackInput.None;
        }
    }
}
