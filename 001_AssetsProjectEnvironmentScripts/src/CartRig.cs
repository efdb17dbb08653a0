/*
 * Moves a cart along a list of world points without physics, then animates its wheels, the mule's
 * legs, body, head and tail, and a rolling loop sound from the speed it measures. FollowPath hands
 * in the points. Each Update first lets Drive step toward the current point, then derives
 * horizontal speed from how far the transform actually moved, and finally has Animate pose
 * everything from that speed. Awake must run first, because it stores the rest poses that every
 * animated rotation and position is applied onto. Child parts that are missing are skipped.
 * PlaceAt teleports the cart and drops any path.
 */
namespace Assets.Project.Environment.Scripts
{
    using Assets.Project.Core.Scripts.Audio;using UnityEngine;
    [DisallowMultipleComponent]
    /// <summary>Wheeled cart with a gaited mule. Driven by kinematics (no rigidbody), follows a
    /// sampled world path with a turn-rate limit. Exposes the rider and driver seats.
    /// All animation is code-driven and uses locally stored rests.</summary>
    public sealed class CartRig:MonoBehaviour{
        /// <summary>
        /// Converts distance rolled into wheel angle: at 1 m/s, one second adds 1/0.52 rad, about
        /// 110°.
        /// </summary>
        private const float WheelRadius=.52f;
        /// <summary>
        /// Metres travelled per full gait cycle, so 2.5 m of travel advances the gait phase by 2.
        /// </summary>
        internal const float StrideLength=1.25f;
        internal const float Duty=.56f;
        private const float LegSweep=22f,FrontFold=64f,HindFold=50f;
        /// <summary>
        /// Indexed like the Leg_FL, Leg_FR, Leg_BL, Leg_BR names. FL and BR move together, and FR
        /// and BL follow half a cycle later, a diagonal pairing.
        /// </summary>
        private static readonly float[] LegPhase={0f,.5f,.5f,0f};
        private readonly Transform[] _legs=new Transform[4],_lows=new Transform[4];
        private Transform _wheelL,_wheelR,_mule,_head,_tail;
        private Quaternion[] _legRest,_lowRest;
        private Quaternion _headRest,_tailRest,_muleRotRest;
        private Vector3 _muleRest;
        /// <summary>
        /// _last is the position at the previous Update and is used only to measure speed. _moving
        /// is the 0..1 animation amplitude.
        /// </summary>
        private Vector3 _last;float _speed,_wheelAngle,_gait,_moving;
        private LoopingSound _loop;
        private Vector3[] _path;int _next;float _pathSpeed;
        public Transform Seat{get;private set;}
        public Transform DriverSeat{get;private set;}
        public float Speed=>_speed;
        /// <summary>
        /// A null path and an index past the end both count as arrived, so Drive does nothing in
        /// either case.
        /// </summary>
        public bool Arrived=>_path==null||_next>=_path.Length;

        private void Awake(){
            _wheelL=transform.Find("Wheel_L");
            _wheelR=transform.Find("Wheel_R");
            _mule=transform.Find("Mule");
            Seat=transform.Find("Seat");
            DriverSeat=transform.Find("DriverSeat");
            if(_mule!=null){
                _muleRest=_mule.localPosition;
                _muleRotRest=_mule.localRotation;
                _head=_mule.Find("MuleHead");
                if(_head!=null)_headRest=_head.localRotation;
                _tail=_mule.Find("MuleTail");
                if(_tail!=null)_tailRest=_tail.localRotation;
                string[] names={"Leg_FL","Leg_FR","Leg_BL","Leg_BR"};
                _legRest=new Quaternion[4];
                _lowRest=new Quaternion[4];
                for(int i=0;i<4;i++){
                    _legs[i]=_mule.Find(names[i]);
                    if(_legs[i]==null)continue;
                    _legRest[i]=_legs[i].localRotation;
                    _lows[i]=_legs[i].Find(names[i]+"_Low");
                    if(_lows[i]!=null)_lowRest[i]=_lows[i].localRotation;
                }
            }
            _last=transform.position;
            // Gain starts at 0 and is afterwards set from the animation amplitude, so the loop is
            // silent while the cart stands.
            _loop=gameObject.AddComponent<LoopingSound>();
            _loop.Configure("core:cart_rolling",follow:false);
            _loop.Gain=0f;
        }

        public void FollowPath(Vector3[] path,float speed){
            // The array is kept by reference, so later edits by the caller change the route.
            // Speeds below 0.1 are raised to 0.1.
            _path=path;_next=0;_pathSpeed=Mathf.Max(0.1f,speed);
        }

        public void PlaceAt(Vector3 position,Vector3 lookAt){
            Vector3 f=lookAt-position;
            f.y=0f;
            // Facing is flattened onto the ground. If lookAt is within 1 cm horizontally, the
            // current rotation is kept instead of building a zero-length LookRotation.
            transform.SetPositionAndRotation(position,f.sqrMagnitude>1e-4f?Quaternion.LookRotation(f):transform.rotation);
            // Resetting _last stops the next Update from reading the teleport as a burst of speed.
            _last=position;
            _speed=0f;
            _path=null;
        }

        private void Update(){
            float dt=Time.deltaTime;
            // Guards the division by dt below, for example while timeScale is 0.
            if(dt<=0f)return;
            Drive(dt);
            Vector3 moved=transform.position-_last;
            moved.y=0f;
            _last=transform.position;
            // Speed counts any horizontal movement, not only Drive's, and eases toward it: at 60
            // fps each frame closes about a tenth of the gap.
            _speed=Mathf.Lerp(_speed,moved.magnitude/dt,dt*6f);
            Animate(dt);
        }

        private void Drive(float dt){
            if(Arrived)return;
            Vector3 target=_path[_next];
            Vector3 delta=target-transform.position;
            delta.y=0f;
            float step=_pathSpeed*dt;
            // The last point uses a tighter arrival radius of 0.15 m, against 0.6 m for the
            // others, and is never skipped by the passed test.
            bool final=_next==_path.Length-1;
            // Once a target has been passed or rounded, move on immediately instead of doubling
            // back to satisfy an arbitrary waypoint radius.
            bool passed=!final&&delta.magnitude<2.5f&&Vector3.Dot(delta,transform.forward)<0f;
            if(delta.magnitude<=Mathf.Max(step,final?0.15f:0.6f)||passed){
                _next++;
                // Snaps exactly onto the final point. Intermediate points are left without
                // snapping.
                if(Arrived)transform.position=new Vector3(target.x,target.y,target.z);
                return;
            }
            Quaternion want=Quaternion.LookRotation(delta.normalized);
            // Turning is capped at 70° per second and the cart always moves along its own forward,
            // so sharp corners are rounded into an arc rather than cut.
            transform.rotation=Quaternion.RotateTowards(transform.rotation,want,70f*dt);
            Vector3 advance=transform.position+transform.forward*step;
            // Ease Y toward the next sample instead of jumping between waypoint heights.
            advance.y=Mathf.Lerp(transform.position.y,target.y,Mathf.Clamp01(step/Mathf.Max(0.01f,delta.magnitude)));
            transform.position=advance;
        }

        private void Animate(float dt){
            // Amplitude is full at 1.2 m/s and changes by at most 2 per second, so the legs settle
            // within half a second of stopping. At 0.6 m/s it heads for 0.5.
            _moving=Mathf.MoveTowards(_moving,Mathf.Clamp01(_speed/1.2f),dt*2f);
            float amp=_moving;
            _wheelAngle+=_speed*dt/WheelRadius*Mathf.Rad2Deg;
            Quaternion wheelSpin=Quaternion.Euler(_wheelAngle,0f,0f);
            if(_wheelL!=null)_wheelL.localRotation=wheelSpin;
            if(_wheelR!=null)_wheelR.localRotation=wheelSpin;
            // Gait phase is counted in cycles. LegPose wraps it with Repeat, so it may grow
            // without bound.
            _gait+=dt*_speed/StrideLength;
            for(int i=0;i<4;i++){
                if(_legs[i]==null)continue;
                LegPose(_gait+LegPhase[i],i<2,out float sweep,out float fold);
                _legs[i].localRotation=_legRest[i]*Quaternion.Euler(sweep*amp,0f,0f);
                if(_lows[i]!=null)_lows[i].localRotation=_lowRest[i]*Quaternion.Euler(fold*amp,0f,0f);
            }
            // Bob runs two periods per gait cycle, one for each diagonal pair's footfall, while
            // sway runs one.
            float bob=_gait*Mathf.PI*4f;
            float sway=_gait*Mathf.PI*2f;
            if(_mule!=null){
                _mule.localPosition=_muleRest+Vector3.up*(0.5f+0.5f*Mathf.Cos(bob))*0.028f*amp;
                _mule.localRotation=_muleRotRest*Quaternion.Euler(1.6f*Mathf.Sin(bob+0.7f)*amp,0f,1.4f*Mathf.Sin(sway)*amp);
            }
            if(_head!=null){
                // The idle settle grows as amplitude drops, so the head drifts gently while the
                // mule stands.
                float settle=Mathf.Sin(Time.time*0.7f)*4f*(1f-amp);
                _head.localRotation=_headRest*Quaternion.Euler(5f*Mathf.Sin(bob-0.9f)*amp+settle,2f*Mathf.Sin(sway-0.5f)*amp,0f);
            }
            if(_tail!=null){
                float settle=Mathf.Sin(Time.time*1.3f)*6f*(1f-amp);
                _tail.localRotation=_tailRest*Quaternion.Euler(-6f*Mathf.Sin(bob-1.5f)*amp,0f,12f*Mathf.Sin(sway-1.2f)*amp+settle);
            }
            if(_loop!=null)_loop.Gain=amp;
        }

        // One period of one leg: a stance sweep with a slight knee fold, then a smoothed swing
        // back with a larger fold.
        internal static void LegPose(float phase,bool front,out float sweep,out float fold){
            // Example: phase 0.78 falls in the swing. v = 0.22/0.44 = 0.5 and ease = 0.5, so sweep
            // is 0° and a front leg folds its full 64°.
            float t=Mathf.Repeat(phase,1f);
            if(t<Duty){
                float u=t/Duty;
                // Stance sweeps linearly from -22° to +22° and the swing returns from +22°, so the
                // angle stays continuous at both ends of each half.
                sweep=Mathf.Lerp(-LegSweep,LegSweep,u);
                fold=7f*Mathf.Sin(Mathf.PI*u)*(1f-u);
                return;
            }
            float v=(t-Duty)/(1f-Duty);
            float ease=v*v*(3f-2f*v);
            sweep=Mathf.Lerp(LegSweep,-LegSweep,ease);
            // The front pair folds further than the hind pair.
            fold=(front?FrontFold:HindFold)*Mathf.Sin(Mathf.PI*v);
        }
    }
}
