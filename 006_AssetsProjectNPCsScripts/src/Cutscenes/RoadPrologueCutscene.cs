using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Core.Scripts.Weather;
using Assets.Project.Core.Scripts.WorldTime;
using Assets.Project.Environment.Scripts;
using UnityEngine;
using System.Collections;

namespace Assets.Project.NPCs.Scripts.Cutscenes
{
    /// <summary>
    /// The road to Valedouro.
    /// A driver's cart meets the traveler and gives a lift (she stops the wagon so the hero can board),
    /// then rides through the forest, over the bridge and past the fields, and finally camps by the road for the night.
    /// Playing it stamps the road as traveled, sets the clock to the next dawn and travels to the world scene.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RoadPrologueCutscene : CutsceneSequence
    {
        const string Driver = "Cart driver";
        /// <summary>
        /// 7.6 is 7:36. It applies on day 2, while the road itself is posed on day 1.
        /// </summary>
        public const float ArrivalHour = 7.6f; // Dawn of the arrival day
        public const int ArrivalDay = 2;

        [SerializeField] CartRig cart;
        [SerializeField] Transform driver;          // The driver model, moved onto her camp seat
        [SerializeField] Transform waitSeat;        // Where the hero waits while the cart meets them
        [SerializeField] Transform heroCampSeat;    // The hero by the fire
        [SerializeField] Transform driverCampSeat;  // The driver by the fire
        [SerializeField] Vector3[] arrivePath = new Vector3[0];
        [SerializeField] Vector3[] leaveMeadowPath = new Vector3[0];
        [SerializeField] Vector3[] forestPath = new Vector3[0];
        [SerializeField] Vector3[] brookPath = new Vector3[0];
        [SerializeField] Vector3[] fieldsPath = new Vector3[0];
        [SerializeField, Min(0.5f)] float cartSpeed = 3f;
        [SerializeField] Vector3 bridge;
        [SerializeField] Vector3 campCart;          // Where the cart rests at the camp
        [SerializeField] float campCartYaw;
        [SerializeField] Vector3 campfire;
        /// <summary>
        /// Latches once a scene change has started, so Play's end and Settle cannot both start one.
        /// </summary>
        bool _traveling;
        /// <summary>
        /// Holds the one camera coroutine allowed to run alongside dialogue.
        /// </summary>
        Coroutine _background;

        protected override string CutsceneId => "core:abertura.estrada";
        /// <summary>
        /// Without a camp seat, the end pose falls back to this component.
        /// </summary>
        protected override Vector3 EndPosition => heroCampSeat != null ? heroCampSeat.position : transform.position;
        protected override float EndYaw => heroCampSeat != null ? heroCampSeat.eulerAngles.y : 0f;
        protected override bool StartsBlack => true;

        public void Configure(CartRig cartRig, Transform driverModel, Transform wait, Transform heroCamp, Transform driverCamp, Vector3[] arrive, Vector3[] leaveMeadow, Vector3[] forest, Vector3[] brook, Vector3[] fields, Vector3 bridgePoint, Vector3 campCartPoint, float campCartRotation, Vector3 fire)
        {
            cart = cartRig;
            driver = driverModel;
            waitSeat = wait;
            heroCampSeat = heroCamp;
            driverCampSeat = driverCamp;
            arrivePath = arrive;
            leaveMeadowPath = leaveMeadow;
            forestPath = forest;
            brookPath = brook;
            fieldsPath = fields;
            bridge = bridgePoint;
            campCart = campCartPoint;
            campCartYaw = campCartRotation;
            campfire = fire;
        }

        IEnumerator Start()
        {
            yield return null; // Let the landing settle before checking the road's mark
            yield return null;
            // In the editor, dev sessions replay the road every time; otherwise it plays only once
            bool authoring = Application.isEditor && GameSession.Current != null && GameSession.Current.IsDevSession;
            // Outside editor dev sessions, a traveled road goes straight to the world scene.
            if (Abertura.RoadTraveled && !authoring)
            {
                Travel();
                yield break;
            }
            float until = Time.time + 5f;
            while (CutsceneSequence.Hero == null && Time.time < until) yield return null; // The landing hands it over
            // If the sequence refuses to start, the outcome is still applied and travel still
            // happens, so the road never blocks progress.
            if (!Run()) { ApplyOutcome(); Travel(); }
        }

        protected override IEnumerator Play()
        {
            var hero = CutsceneSequence.Hero;
            // Only the arrival leg is required. The forest, brook and fields legs are each skipped
            // when shorter than two points.
            if (cart == null || hero == null || waitSeat == null || arrivePath.Length < 2) yield break;

            WorldWeather.Current?.Clear(40f); // Fair road
            // Pauses the clock at 7:06 on day 1.
            SetHour(7.1f);
            AmbiencePlayer.Set("core:forest");
            MusicPlayer.Play("core:valedouro_theme");
            hero.SetWeaponsVisible(false);
            hero.Ride(waitSeat);
            cart.gameObject.SetActive(true);
            cart.PlaceAt(arrivePath[0], arrivePath[1]);

            var sit = waitSeat.position; // Where the hero waits by the road
            CutsceneSequence.Shot(sit + new Vector3(10.5f, 3.6f, -9f), sit + new Vector3(-3f, 0.6f, 2f));
            yield return CutsceneSequence.Fade(0f, 2.2f);
            yield return new WaitForSeconds(1.6f);
            CutsceneSequence.Shot(sit + new Vector3(-2.1f, 0.85f, 0.7f), sit + Vector3.up * 0.5f, 40f); // Low, from the roadside as the cart comes along
            cart.FollowPath(arrivePath, cartSpeed);
            yield return new WaitForSeconds(2.6f);
            CutsceneSequence.Shot(sit + new Vector3(0.9f, 1.3f, 1.5f), arrivePath[1] + Vector3.up * 0.8f, 42f); // On the driver as she pulls up
            // Expects the cart to come up along +z. Waits until it is less than 9 m short of the
            // seat, at most 12 s.
            yield return CutsceneSequence.Until(() => cart.transform.position.z > sit.z - 9f, 12f);
            var mid = Vector3.Lerp(sit, arrivePath[arrivePath.Length - 1], 0.5f);
            CutsceneSequence.Shot(mid + new Vector3(5.6f, 1.9f, -4.2f), mid + Vector3.up * 0.7f); // A beat on the wagon before she speaks
            yield return CutsceneSequence.Until(() => cart.Arrived, 8f);
            yield return CutsceneSequence.Say(Driver, "Hey, traveler! Heading to Valedouro?");
            yield return CutsceneSequence.Say(Driver, "Hop on in the back, it's on my way.");

            // Frees the hero from the roadside seat so they can walk.
            hero.Ride(null);
            yield return new WaitForSeconds(1f);
            // Boarding is a walked move, not an instant snap: the hero walks along the side of the wagon to the rear, then climbs the rail
            var back = cart.transform;
            // Spots are taken from the stopped cart. Ground is searched near each, with the seat's
            // height as fallback. The first spot is 2.4 m back and 1.1 m to the right.
            var behind = GroundAt(back.position - back.forward * 1.95f, sit.y); // Behind the tailgate
            var waist = GroundAt(back.position - back.forward * 2.4f + back.right * 1.1f, sit.y); // Beside the tailgate, in easy reach of the handrail
            var boardCam = behind - back.right * 2.6f - back.forward * 2.4f + Vector3.up * 1.3f;
            CutsceneSequence.Shot(boardCam, behind + back.forward + Vector3.up * 0.7f); // A three-quarter shot of the rear of the wagon
            yield return CutsceneSequence.HeroTo(waist, false, 4f); // Down the near side of the wagon, along the side rail
            yield return CutsceneSequence.HeroTo(behind, false, 3f); // ... and round to the tailgate
            hero.Face(back.position);
            yield return new WaitForSeconds(0.4f);
            hero.Board(cart.Seat); // Over the rail and onto the seat
            // Continues after 3 s even if boarding is unfinished.
            yield return CutsceneSequence.Until(() => !hero.IsBoarding, 3f);
            yield return CutsceneSequence.Say(Driver, "Hold on tight, it's a long road.");

            if (leaveMeadowPath.Length != 0) cart.FollowPath(leaveMeadowPath, cartSpeed);
            yield return CutsceneSequence.Pan(boardCam, behind + back.forward + Vector3.up * 0.7f,
                behind - back.right * 1.6f - back.forward * 3.2f + Vector3.up * 2.4f, back.position + back.forward * 6f + Vector3.up * 1.2f, 4.2f, 45f);

            yield return CutsceneSequence.Fade(1f, 1.2f);

            // Drive reads path[1], so a leg needs two points. A skipped leg also skips its hour
            // change.
            if (forestPath.Length >= 2)
            {
                SetHour(11.8f); // Late morning in the forest
                Drive(forestPath);
                // One frame passes so the cart's new placement shows before the shot follows it.
                yield return null; // Let the cart settle before framing it
                // The fade is not awaited. The follow shot runs 0.9 s under it, then 2.2 s more,
                // 3.4 m right, 3 m ahead and 2.2 m up.
                yield return FadeWhile(0f, 1.1f, Alongside(3.4f, 3f, 2.2f, 0.9f));
                yield return Alongside(3.4f, 3f, 2.2f, 2.2f);
                var rear = forestPath[forestPath.Length - 2];
                yield return Watch(rear + new Vector3(-2.4f, 0.9f, 5.5f), 2.2f, 0.9f);
                yield return CutsceneSequence.Fade(1f, 1.1f);
            }

            if (brookPath.Length >= 2)
            {
                SetHour(15.3f); // Afternoon at the bridge
                Drive(brookPath);
                var bank = bridge + new Vector3(7.5f, 1.6f, 3.6f); // Bankside, looking up at the span before the wagon reaches it
                CutsceneSequence.Shot(bank, bridge + Vector3.up * 0.7f);
                yield return CutsceneSequence.Fade(0f, 1.1f);
                // Ends when the cart is 5 m past the bridge on z, or after 4 s.
                yield return Watch(bank, 4f, 0.8f, () => cart.transform.position.z > bridge.z + 5f); // Until the wagon is past the bridge
                yield return CutsceneSequence.Fade(1f, 1.1f);
            }

            if (fieldsPath.Length >= 2)
            {
                SetHour(17.4f); // A little before dusk over the fields
                Drive(fieldsPath);
                var bank = fieldsPath[1] + new Vector3(-13f, 5f, -2f); // From across the fields
                CutsceneSequence.Shot(bank, cart.transform.position + Vector3.up);
                yield return CutsceneSequence.Fade(0f, 1.3f);
                // Runs up to 14 s beside the dialogue. It is stopped after the fade in case the
                // lines end sooner.
                Background(Watch(bank, 14f, 0.8f)); // Follows the wagon while she talks
                yield return CutsceneSequence.Say(Driver, "This road gets pretty dangerous at night.");
                yield return new WaitForSeconds(0.5f);
                yield return CutsceneSequence.Fade(1f, 1.3f);
                StopBackground();
            }

            // Camp: the cart rests off the road, the driver and the hero sit by the fire
            SetHour(21.7f);
            cart.PlaceAt(campCart, campCart + Quaternion.Euler(0f, campCartYaw, 0f) * Vector3.forward);
            if (driver != null && driverCampSeat != null)
            {
                // The driver is parented without keeping world pose, then zeroed so she sits
                // exactly on the seat.
                driver.SetParent(driverCampSeat, false); // Onto her camp seat
                driver.localPosition = Vector3.zero;
                driver.localRotation = Quaternion.identity;
            }
            if (heroCampSeat != null) hero.Ride(heroCampSeat);
            var fireFrom = campfire + new Vector3(2.6f, 1.5f, -3.8f);
            var fireTo = campfire + new Vector3(-1f, 1.4f, -4.4f); // Around the fire toward the driver's side
            CutsceneSequence.Shot(fireFrom, campfire + Vector3.up * 0.6f);
            yield return CutsceneSequence.Fade(0f, 1.6f);
            // This pan is stopped by Settle's StopBackground, not here.
            Background(CutsceneSequence.Pan(fireFrom, campfire + Vector3.up * 0.6f, fireTo, campfire + Vector3.up * 0.7f, 11f));
            yield return CutsceneSequence.Say(Driver, "Get some rest, traveler. I'll keep an eye on the road.");
            yield return new WaitForSeconds(0.6f);

            yield return CutsceneSequence.Fade(1f, 1.8f);

            // Play never returns after this loop, so the sequence ends only through the scene
            // change or a skip.
            ApplyOutcome();
            Travel();
            while (true) yield return null;
        }

        protected override void ApplyOutcome()
        {
            Abertura.TravelRoad();
            var clock = WorldClock.Current;
            // Unpaused, because SetHour leaves the clock paused.
            if (clock != null) { clock.SetTime(ArrivalHour, ArrivalDay); clock.Paused = false; } // Dawn at Valedouro
        }

        protected override void Settle()
        {
            StopBackground();
            if (cart != null && Skipped) cart.gameObject.SetActive(false);
            Travel();
        }

        // Hands over to the world scene at its start landing
        void Travel()
        {
            if (_traveling) return;
            // Only a successful start latches, so a failed attempt can be retried by a later call.
            _traveling = SceneTravel.Go("World", "start", "The next morning, near Valedouro");
            if (_traveling) MusicPlayer.FadeOut(1.2f);
        }

        static void SetHour(float hour)
        {
            var clock = WorldClock.Current;
            if (clock == null) return;
            clock.SetTime(hour, 1);
            clock.Paused = true; // Time stands still during the road
        }

        void Background(IEnumerator shot)
        {
            StopBackground();
            // Starting a new background shot stops the previous one.
            _background = StartCoroutine(shot);
        }

        void StopBackground()
        {
            if (_background != null) StopCoroutine(_background);
            _background = null;
        }

        /// <summary>
        /// The path needs at least two points. The cart is placed at the first point, facing the
        /// second.
        /// </summary>
        void Drive(Vector3[] path)
        {
            cart.PlaceAt(path[0], path[1]);
            cart.FollowPath(path, cartSpeed);
        }

        // Starts the fade to `alpha` and steers the shot meanwhile
        IEnumerator FadeWhile(float alpha, float seconds, IEnumerator shot)
        {
            Cutscene.Fade(alpha, seconds);
            yield return shot;
        }

        IEnumerator Alongside(float right, float forward, float height, float seconds)
        {
            // Stops early if the cart is destroyed. Time advances by frame delta.
            for (float t = 0f; t < seconds && cart != null; t += Time.deltaTime)
            {
                var pose = cart.transform;
                CutsceneSequence.Shot(pose.position + pose.right * right + pose.forward * forward + Vector3.up * height, pose.position + pose.forward * 0.6f + Vector3.up * 0.9f);
                yield return null;
            }
        }

        IEnumerator Watch(Vector3 position, float seconds, float lookHeight, System.Func<bool> until = null)
        {
            for (float t = 0f; t < seconds && cart != null; t += Time.deltaTime)
            {
                // The stop test runs before each frame's shot, so a met condition frames nothing
                // more.
                if (until != null && until()) yield break;
                CutsceneSequence.Shot(position, cart.transform.position + Vector3.up * lookHeight);
                yield return null;
            }
        }

        static Vector3 GroundAt(Vector3 point, float fallbackY)
        {
            if (Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out var hit, 5f, LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore)) return hit.point;
            point.y = fallbackY;
            return point;
        }
    }
}
