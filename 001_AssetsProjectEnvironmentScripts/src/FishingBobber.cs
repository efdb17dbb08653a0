using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A boia de pescar na ponta da linha.
    /// <para/>
    /// Ela cai, flutua na superfície (<see cref="WaterBody"/>) e atrai os peixes numa área de isca em volta dela.
    /// Um peixe reserva a isca (<see cref="Suitor"/>; um só por vez), belisca e, ao morder, fica preso
    /// (<see cref="Hooked"/>); a boia então segue a boca dele até ele escapar ou ser puxado.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FishingBobber : MonoBehaviour
    {
        /// <summary>Raio da área de isca (m).</summary>
        public const float AttractRadius = 3.6f;

        /// <summary>Amplitude do balanço preguiçoso na superfície.</summary>
        const float BobAmplitude = 0.008f;

        /// <summary>Quanto a boia afunda numa beliscada.</summary>
        const float NibbleDepth = 0.035f;

        /// <summary>Quanto a boia afunda numa mordida.</summary>
        const float BiteDepth = 0.09f;

        static readonly List<FishingBobber> Active = new List<FishingBobber>();

        public static IReadOnlyList<FishingBobber> All => Active;

        /// <summary>
        /// Clearing at subsystem registration keeps stale bobbers out of the list when play mode
        /// starts without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Active.Clear();

        public event Action<RiverFish> Bit;        // o peixe mordeu e ficou preso

        public event Action<RiverFish> Nibbled;    // beliscada

        /// <summary>Pode ser mordida: está flutuando e nenhum peixe está preso.</summary>
        public bool Baited => _floating && Hooked == null;

        /// <summary>O peixe que reservou a isca.</summary>
        public RiverFish Suitor { get; private set; }

        /// <summary>O peixe preso no anzol.</summary>
        public RiverFish Hooked { get; private set; }

        /// <summary>Ponto da isca, um pouco abaixo da superfície.</summary>
        public Vector3 LurePoint => new Vector3(_rest.x, _surface - 0.14f, _rest.z);

        public Vector3 Position => transform.position;

        Renderer[] _renderers;
        float _surface, _dip, _phase;
        bool _floating;
        Vector3 _rest;

        void Awake()
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
            // The phase is random in [0, 10) radians, so several bobbers don't bob in sync.
            _phase = UnityEngine.Random.value * 10f;   // cada boia na sua fase
            Show(false);
        }

        /// <summary>
        /// The Contains guard keeps a bobber from being listed twice.
        /// </summary>
        void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }

        // Desativada: sai da lista e solta qualquer peixe que estivesse com ela.
        void OnDisable() { Active.Remove(this); Drop(); }

        /// <summary>Cai na água (ou no chão, se não houver água ali) e passa a flutuar.</summary>
        public void Settle(Vector3 point)
        {
            // Any fish from the previous cast is let go before the new rest point is set.
            Drop();
            // Without water, the surface is taken at the point's own height.
            _surface = WaterBody.TryGetSurfaceAt(point, out var surface, out _) ? surface : point.y;
            _rest = new Vector3(point.x, _surface, point.z);
            transform.position = _rest;
            _floating = true;
            _dip = 0f;
            Show(true);
            WaterFx.Splash(_rest, 0.15f);
            Sfx.Play("core:pet_splash", _rest, 0.35f, 1.6f);
        }

        /// <summary>Tira a boia da água e a esconde, soltando os peixes.</summary>
        public void Lift() { Drop(); _floating = false; Show(false); }

        /// <summary>Carregada: segue a posição dada, fora da água.</summary>
        public void Carry(Vector3 position)
        {
            if (_floating) Drop();
            _floating = false;
            transform.position = position;
            Show(true);
        }

        /// <summary>Recolhida com o peixe: esquece os peixes sem avisá-los e some.</summary>
        public void Landed()
        {
            // Drop isn't used here because it would call Release on the fish being landed.
            Suitor = null;
            Hooked = null;
            _floating = false;
            Show(false);
        }

        // Solta o pretendente (perde o interesse) e o peixe preso (é liberado).
        void Drop()
        {
            // The fish are copied and cleared first. If LoseInterest or Release calls back into
            // Unclaim or Escaped, those calls then find no match and do nothing.
            var suitor = Suitor;
            var hooked = Hooked;
            Suitor = null;
            Hooked = null;
            // After a bite the suitor is also the hooked fish, so it gets only Release, not
            // LoseInterest as well.
            if (suitor != null && suitor != hooked) suitor.LoseInterest();
            if (hooked != null) hooked.Release();
        }

        /// <summary>Reserva a isca para um peixe; falha se não há isca ou outro peixe já a reservou.</summary>
        public bool TryClaim(RiverFish fish)
        {
            if (!Baited || fish == null) return false;
            // The fish that already holds the claim may claim again.
            if (Suitor != null && Suitor != fish) return false;   // um peixe por vez
            Suitor = fish;
            return true;
        }

        /// <summary>Larga a reserva feita por este peixe.</summary>
        public void Unclaim(RiverFish fish) { if (Suitor == fish) Suitor = null; }

        /// <summary>Beliscada: a boia afunda um pouco.</summary>
        public void Nibble(RiverFish fish)
        {
            if (fish != Suitor || !Baited) return;
            // Max keeps a nibble from lifting a bobber that is already deeper from a bite.
            _dip = Mathf.Max(_dip, NibbleDepth);
            WaterFx.Foam(_rest, 2, 0.08f);
            Nibbled?.Invoke(fish);
        }

        /// <summary>Mordida: o peixe fica preso e a boia afunda.</summary>
        public bool Bite(RiverFish fish)
        {
            if (fish != Suitor || !Baited) return false;
            // Suitor stays set. Baited turns false, so further claims, nibbles and bites are
            // refused until the fish escapes or is dropped.
            Hooked = fish;
            _dip = BiteDepth;
            WaterFx.Splash(_rest, 0.3f);
            Sfx.Play("core:pet_splash", _rest, 0.5f, 1.3f);
            Bit?.Invoke(fish);
            return true;
        }

        /// <summary>O peixe escapou: a boia volta a flutuar onde está.</summary>
        public void Escaped(RiverFish fish)
        {
            if (Hooked != fish) return;
            Hooked = null;
            Suitor = null;
            // The new rest point is where the fish left the bobber, so it floats there instead of
            // snapping back.
            if (_floating) _rest = new Vector3(transform.position.x, _surface, transform.position.z);
        }

        void Update()
        {
            if (!_floating) return;
            float dt = Time.deltaTime;

            if (Hooked != null)   // segue a boca do peixe e treme conforme ele puxa
            {
                var mouth = Hooked.MouthPosition;
                float pull = Hooked.Pull;
                // The sink depth ranges from 0.02 m to 0.07 m at full pull.
                float twitch = 0.02f + 0.05f * pull * Mathf.Abs(Mathf.Sin(Time.time * 9f + _phase));
                transform.position = Vector3.Lerp(transform.position,
                    new Vector3(mouth.x, _surface - twitch, mouth.z),
                    1f - Mathf.Exp(-14f * dt));
                return;
            }

            // The dip recovers at 0.12 m/s: a bite (0.09) takes 0.75 s and a nibble (0.035) about
            // 0.29 s.
            _dip = Mathf.MoveTowards(_dip, 0f, 0.12f * dt);   // volta a flutuar aos poucos
            float bob = Mathf.Sin(Time.time * 2.1f + _phase) * BobAmplitude;
            transform.position = new Vector3(_rest.x, _surface + bob - _dip, _rest.z);
        }

        void Show(bool visible)
        {
            if (_renderers == null) return;
            foreach (var r in _renderers) if (r != null) r.enabled = visible;
        }
    }
}
