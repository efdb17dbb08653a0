using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Weather;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Movement
{
    /// <summary>
    /// Estado do herói na água: seco, andando no raso ou nadando.
    /// 
    /// A profundidade sai dos volumes de água (<see cref="WaterBody"/>) e do chão abaixo deles.
    /// 
    /// Este componente só anuncia "na água" / fundura / superfície: quem anima e mexe no chão é o 
    /// <c>ThirdPersonController</c>, e as ondinhas e espadanas vêm do pacote (<see cref="WaterFx"/>).
    /// Também acompanha quanto o herói está molhado pela chuva, por poças ou pela água.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayerWater : MonoBehaviour
    {
        [Header("Profundidade")]
        [Tooltip("Fundo a partir do qual o herói nada (m de água acima do chão). O herói tem 0,8 m e pernas curtas.")]
        public float SwimDepth = 0.6f;

        [Tooltip("Abaixo disto volta a pôr os pés no fundo (histerese, para não piscar entre nadar e andar).")]
        public float StandDepth = 0.48f;

        [Tooltip("Água mínima para contar como dentro d'água (m acima dos pés).")]
        public float WetDepth = 0.06f;

        [Tooltip("Nadando, os pés ficam esta distância abaixo da superfície: a cabeça e os ombros ficam de fora.")]
        public float FloatDepth = 0.45f;

        [Header("Movimento")]
        [Tooltip("Fração da velocidade de andar na água rasa (sem correr).")]
        [Range(0.2f, 1f)]
        public float WadeSpeedFactor = 0.55f;

        [Tooltip("Velocidade nadando (m/s, sem correr).")]
        public float SwimSpeed = 2.1f;

        [Header("Effects")]
        [Tooltip("Velocidade de queda (m/s) a partir da qual cair na água é um respingo forte.")]
        public float BigSplashFallSpeed = 3f;

        [Tooltip("Tempo mínimo de secagem (s) depois de se molhar na chuva ou na água.")]
        public float DripTime = 18f;

        const float FloorProbe = 4f;

        LayerMask _groundLayers;

        float _surfaceY;
        float _depth;
        float _floatY;
        bool _inVolume;

        // ---- Respingos e rastro no nado (via pacote) ----
        float _ripple;
        bool _rippleShown;
        float _foamTimer;
        float _dripAccumulator;
        float _wetness;
        float _rainProbe;
        float _exposedRain;

        /// <summary>0 seco a 1 totalmente molhado. Chuva molha devagar; dentro d'água fica molhado na hora.</summary>
        public float Wetness => _wetness;
        /// <summary>
        /// Never below 18 s, whatever DripTime is set to.
        /// </summary>
        public float DryingSeconds => Mathf.Max(18f, DripTime);

        public static float AdvanceWetness(float wetness, float exposedRain, bool immersed, bool puddle, float dt, float dryingSeconds = 18f)
        {
            // Immersion soaks at once. A puddle keeps wetness at least 0.45. Without rain, wetness
            // falls 1/dryingSeconds per second, so 18 s from soaked to dry. Full rain adds 0.28
            // per second, so about 3.6 s from dry to soaked.
            if (immersed) return 1f;
            if (puddle) wetness = Mathf.Max(wetness, 0.45f);
            if (exposedRain <= 0.001f) return Mathf.MoveTowards(wetness, 0f, dt / Mathf.Max(18f, dryingSeconds));
            return Mathf.MoveTowards(wetness, 1f, Mathf.Clamp01(exposedRain) * dt * 0.28f);
        }

        /// <summary>Água rasa, nadando ou fora dela.</summary>
        public WaterState State { get; private set; }
        public bool IsInWater => State != WaterState.Dry;
        public bool IsSwimming => State == WaterState.Swimming;
        public bool IsWading => State == WaterState.Wading;

        /// <summary>Altura da superfície sob o herói (só faz sentido com <see cref="IsInWater"/>).</summary>
        public float SurfaceY => _surfaceY;

        /// <summary>Máscara do chão usada para medir a profundidade.</summary>
        public LayerMask GroundMask => _groundLayers;

        /// <summary>Altura em que os pés devem ficar enquanto o herói nada.</summary>
        public float FloatY => _floatY;

        /// <summary>Velocidade de andar limitada pela água.</summary>
        public float LimitSpeed(float walkSpeed)
        {
            switch (State)
            {
                case WaterState.Swimming: return SwimSpeed;
                case WaterState.Wading: return walkSpeed * WadeSpeedFactor;
                default: return walkSpeed;
            }
        }

        /// <summary>Chamado pelo ThirdPersonController com as camadas do chão; sem nenhuma, usa "Ground" e "Default".</summary>
        public void Configure(LayerMask groundLayers)
        {
            // An empty mask would leave depth unmeasured, so it falls back to Ground and Default.
            _groundLayers = groundLayers.value != 0
                ? groundLayers
                : LayerMask.GetMask("Ground", "Default");
        }

        private void Start()
        {
            // Se nenhum volume de água se registrou ainda, procura os da cena.
            if (WaterBody.All.Count == 0)
                WaterBody.DiscoverInScene();

            // Garante as pegadas no mesmo objeto.
            if (GetComponent<PlayerFootprints>() == null)
                gameObject.AddComponent<PlayerFootprints>();
        }

        private void OnDisable()
        {
            // Apaga as ondinhas do herói ao desligar.
            if (_rippleShown) WaterFx.SetWader(transform.position, 0f);
            _rippleShown = false;
            _ripple = 0f;
        }

        /// <summary>Chamado pelo controlador antes de mover, com o passo do frame já resolvido.</summary>
        public void Tick(Vector3 velocity, Vector3 moveDirection, float deltaTime)
        {
            var before = transform.position;
            var previous = State;

            // Feet at or above the surface count as outside the water, even over a volume.
            _inVolume = WaterBody.TryGetSurfaceAt(before, out _surfaceY, out var volume) && before.y < _surfaceY;

            if (_inVolume)
            {
                // Depth runs from the surface to the floor, not to the feet, so the floor decides
                // swimming.
                _depth = _surfaceY - FloorBelow(before, _surfaceY);

                // Hysteresis: swimming starts at 0.6 m and stops below 0.48 m. At 0.55 m the
                // current state is kept.
                var deep = previous == WaterState.Swimming
                    ? _depth >= StandDepth
                    : _depth >= SwimDepth;

                // Shallow water only counts as wading with the feet at least WetDepth under the
                // surface.
                State = deep
                    ? WaterState.Swimming
                    : _surfaceY - before.y >= WetDepth
                        ? WaterState.Wading
                        : WaterState.Dry;
            }
            else
            {
                State = WaterState.Dry;
            }

            // Only refreshed while swimming; the value is stale otherwise.
            if (State == WaterState.Swimming)
                _floatY = FloatTarget(before, moveDirection);

            if (State != previous)
                OnStateChanged(previous, velocity);

            UpdateRipples(velocity, deltaTime);
            UpdateFoamTrail(velocity, deltaTime);
            UpdateWetness(deltaTime);
            UpdateDrips(deltaTime);
        }

        /// <summary>Chamado pelo <c>ThirdPersonController</c> a cada passo ou braçada na água.</summary>
        /// <returns>Se o som e o respingo rolaram.</returns>
        public bool Step()
        {
            if (!IsInWater)
                return false;

            var at = SurfacePoint(transform.position + transform.forward * (IsSwimming ? 0.22f : 0.08f));

            if (IsSwimming)
            {
                Sfx.Play("core:swim_stroke", at);
                WaterFx.Splash(at, 0.3f);
            }
            else
            {
                Sfx.Play("core:water_step", at);
                WaterFx.Splash(at, 0.22f);
            }

            return true;
        }

        /// <summary>Respingo ao pular para fora da água.</summary>
        public void JumpedOut()
        {
            if (!IsInWater)
                return;

            var at = SurfacePoint(transform.position);

            WaterFx.Splash(at, 0.4f);
            Sfx.Play("core:water_step", at, 1.2f);
        }

        void OnStateChanged(WaterState previous, Vector3 velocity)
        {
            var at = SurfacePoint(transform.position);

            if (previous == WaterState.Dry)
            {
                var fall = Mathf.Max(0f, -velocity.y);
                var big = fall >= BigSplashFallSpeed;

                // Strength is 0.6 + fall/20: 0.75 at 3 m/s, capped at 1 from 8 m/s.
                WaterFx.Splash(at, big ? Mathf.Clamp01(0.6f + fall / 20f) : 0.45f);
                Sfx.Play(big ? "core:water_splash" : "core:water_step", at, big ? 1f : 1.3f);
                return;
            }

            // Only a change into Swimming splashes here. Changes into Wading or Dry make none.
            if (State != WaterState.Dry && State == WaterState.Swimming)
                WaterFx.Splash(at, 0.35f);
        }

        /// <summary>Chão sob os pés (linha terra), 4m para baixo; se não houver chão, profundidade máxima.</summary>
        float FloorBelow(Vector3 point, float surfaceY)
        {
            // With no mask or no hit within 4 m, the floor is taken 4 m down, which always reads
            // as swimming depth.
            var from = new Vector3(point.x, surfaceY + 0.05f, point.z);

            if (_groundLayers.value != 0 && Physics.Raycast(from, Vector3.down, out RaycastHit hit, FloorProbe,
                (int)_groundLayers, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }

            return surfaceY - FloorProbe;
        }

        /// <summary>
        /// Altura em que os pés devem ficar nadando: abaixo da superfície, ou
        /// sobre o fundo à frente quando o herói segue para a água rasa.
        /// </summary>
        float FloatTarget(Vector3 feet, Vector3 moveDirection)
        {
            var y = _surfaceY - FloatDepth;

            moveDirection.y = 0f;

            if (moveDirection.sqrMagnitude > 0.01f)
            {
                var ahead = feet + moveDirection.normalized * 0.35f;
                var floor = FloorBelow(ahead, _surfaceY);

                // Only a submerged floor ahead, shallower than StandDepth, lifts the feet onto it.
                // Surface 10 gives y 9.55; a floor at 9.7 raises it to 9.72.
                if (floor < _surfaceY - 0.03f && _surfaceY - floor < StandDepth)
                    y = Mathf.Max(y, floor + 0.02f);
            }

            return y;
        }

        Vector3 SurfacePoint(Vector3 p)
            => new Vector3(p.x, _inVolume ? _surfaceY : p.y, p.z);

        /// <summary>
        /// Ondinhas em volta do herói na água, mais fortes nadando e com a velocidade;
        /// fora d'água elas somem aos poucos.
        /// </summary>
        void UpdateRipples(Vector3 velocity, float deltaTime)
        {
            var target = 0f;

            if (IsInWater)
            {
                var planar = new Vector2(velocity.x, velocity.z).magnitude;
                // 0.35 wading or 0.55 swimming, plus up to 0.45 at SwimSpeed. The 0.1 floor avoids
                // dividing by zero.
                target = (IsSwimming ? 0.55f : 0.35f) + 0.45f * Mathf.Clamp01(planar / Mathf.Max(0.1f, SwimSpeed));
            }

            // Moves 2.5 per second, so full to none takes 0.4 s.
            _ripple = Mathf.MoveTowards(_ripple, target, deltaTime * 2.5f);

            if (_ripple > 0f)
            {
                WaterFx.SetWader(SurfacePoint(transform.position), _ripple);
                _rippleShown = true;
            }
            else if (_rippleShown)
            {
                // A single zero call clears the ripple, then nothing more is sent.
                WaterFx.SetWader(transform.position, 0f);
                _rippleShown = false;
            }
        }

        /// <summary>Rastro de espuma atrás de quem se move na água.</summary>
        void UpdateFoamTrail(Vector3 velocity, float deltaTime)
        {
            var planar = new Vector2(velocity.x, velocity.z).magnitude;

            if (!IsInWater || planar < 0.3f)
                return;

            _foamTimer -= deltaTime;

            if (_foamTimer > 0f)
                return;

            _foamTimer = IsSwimming ? 0.1f : 0.18f;

            // Planar speed is at least 0.3 here, so the normalized direction is never zero.
            var back = transform.position - new Vector3(velocity.x, 0f, velocity.z).normalized * 0.18f;
            WaterFx.Foam(SurfacePoint(back), IsSwimming ? 2 : 1, 0.16f);
        }

        /// <summary>Gotas pingando do herói molhado fora d'água, mais frequentes quanto mais molhado.</summary>
        void UpdateDrips(float deltaTime)
        {
            if (IsInWater || _wetness <= 0.02f) return;

            // Drops per second are Lerp(5, 24, w)·w: 24 when soaked, about 7.25 at 0.5. The
            // fraction carries over between frames.
            _dripAccumulator += Mathf.Lerp(5f, 24f, _wetness) * _wetness * deltaTime;
            var count = Mathf.FloorToInt(_dripAccumulator);
            if (count <= 0) return;

            _dripAccumulator -= count;
            WaterFx.Drip(transform.position + Vector3.up * 0.32f, count, 0.21f);
        }

        /// <summary>Chuva descoberta molha; coberto ou sem chuva seca. Poça e água também molham.</summary>
        void UpdateWetness(float dt)
        {
            _rainProbe -= dt;
            if (_rainProbe <= 0f)
            {
                // Cover and rain are sampled every 0.2 s. _exposedRain holds between samples.
                _rainProbe = 0.2f;
                var rain = RainController.Current;
                var cover = rain != null && (rain.Cover != null
                    ? rain.Cover.IsCovered(transform.position + Vector3.up * 0.5f, 1.2f)
                    : RainCover.CoveredByRay(transform.position + Vector3.up * 0.5f, 1.2f));
                _exposedRain = rain != null && !cover ? rain.Rain : 0f;
            }

            _wetness = AdvanceWetness(_wetness, _exposedRain, IsInWater,
                Puddles.Depth(transform.position) > 0.05f, dt, DryingSeconds);
        }
    }
}
