namespace Assets.Project.Environment.Scripts
{
    using System.Collections;using System.Collections.Generic;
    using Assets.Project.Core.Scripts;
    using Assets.Project.Core.Scripts.Audio;
    using Assets.Project.Core.Scripts.Events;
    using Assets.Project.Core.Scripts.GameState;
    using Assets.Project.Core.Scripts.WorldTime;
    using UnityEngine;
    /// <summary>A hidden hollow that shows itself after dark once the quest allows it, blocks
    /// navigation while open and plays a call phrase that brings in the crow flock.</summary>
    public sealed class CrowHollow:MonoBehaviour{
        [SerializeField]private GameObject veil,interior,glow,flock;
        private Transform hero;
        private Coroutine melody;
        private bool occupied;
        private System.IDisposable loaded;
        private GridSystem grid;
        private Collider[] roomColliders;
        private bool navigationBlocked;

        public const float NoteSeconds=.72f;
        /// <summary>
        /// Colliders are gathered once, inactive ones included. Colliders added later are never
        /// blocked.
        /// </summary>
        private void Start()=>
            roomColliders=interior!=null?interior.GetComponentsInChildren<Collider>(true):System.Array.Empty<Collider>();

        private readonly List<Bounds> blockedBounds=new List<Bounds>();

        /// <summary>
        /// Calls with an unchanged state do nothing. Without a grid the state is not recorded, so a
        /// later call retries.
        /// </summary>
        private void Navigation(bool active){
            if(active==navigationBlocked)return;
            if(grid==null)grid=FindAnyObjectByType<GridSystem>();if(grid==null)return;
            if(active){
                // The interior may have been activated this same frame. This makes its bounds
                // current before they are read.
                Physics.SyncTransforms();
                foreach(Collider part in roomColliders??System.Array.Empty<Collider>()){
                    if(part==null||!part.enabled||part.isTrigger||!part.gameObject.activeInHierarchy)continue;
                    Bounds bounds=part.bounds;
                    // The exact bounds are stored so unblocking clears the same cells even if the
                    // colliders move later.
                    blockedBounds.Add(bounds);grid.SetBlocked(bounds,true);
                }
            }else{
                foreach(Bounds bounds in blockedBounds)grid.SetBlocked(bounds,false);
                blockedBounds.Clear();
            }
            navigationBlocked=active;
        }

        /// <summary>
        /// A load stops a call in progress, so the old call cannot finish and set hollow_called on
        /// the loaded state.
        /// </summary>
        private void OnEnable()=>loaded=EventBus.Subscribe<GameLoadedEvent>(
            _=>{if(melody!=null)StopCoroutine(melody);melody=null;occupied=false;});

        /// <summary>True while the hollow's interior is shown instead of the veil.</summary>
        public bool Revealed{get;private set;}

        /// <summary>True while the call phrase is playing.</summary>
        public bool PlayingMelody=>melody!=null;

        /// <summary>Optional cutscene that takes over the call; returns true when it started.</summary>
        public System.Func<bool>CallCutscene{get;set;}

        /// <summary>Keeps the glow lit while the cutscene runs, then releases it.</summary>
        public bool HoldGlow{get;set;}

        /// <summary>The glow pillar, exposed for the cutscene.</summary>
        public HollowGlow Glow=>glow!=null?glow.GetComponent<HollowGlow>():null;

        /// <summary>The bird swarm, exposed for the cutscene.</summary>
        public GameObject Flock=>flock;

        /// <summary>True while the call still has to be played.</summary>
        public bool CallPending=>Revealed&&
            Storage.Player.Get("core:request/crows_eggs/three_calls",-1)==1&&Storage.Player.Get("core:request/crows_eggs/hollow_called",-1)!=1&&Storage.Player.Get("core:request/crows_eggs/hollow_defeated",-1)!=1;

        public void Configure(GameObject illusion,GameObject room,GameObject trail,GameObject birds){
            veil=illusion;interior=room;glow=trail;flock=birds;
        }

        /// <summary>
        /// Each quest flag reads -1 when unset, so only a stored 1 counts.
        /// </summary>
        public static bool CanSee(float hour)=>DayCycle.IsAfterDark(hour)&&Storage.Player.Get("core:request/crows_eggs/feather_link",-1)==1&&Storage.Player.Get("core:request/crows_eggs/night_plan",-1)==1;

        private void Update(){
            if(hero==null)hero=GameObject.FindGameObjectWithTag("Player")?.transform;
            // With no player found, the distance is treated as far away.
            float gap=hero!=null?Vector3.Distance(hero.position,transform.position):1000f;
            // With no clock, the hour is treated as 12.
            bool visible=CanSee(WorldClock.Current!=null?WorldClock.Current.Hour:12f);
            // Opening at 4.5 and closing past 8.5 gives hysteresis, so standing near one edge does
            // not flicker.
            if(gap<4.5f){
                // Approaching at that hour shows the hollow...
                if(visible||(Storage.Player.Get("core:request/crows_eggs/illusion_found",-1)==1&&Storage.Player.Get("core:request/crows_eggs/feather_link",-1)==1&&Storage.Player.Get("core:request/crows_eggs/night_plan",-1)==1))occupied=true;
            }
            // ...and it collapses once you step away.
            if(gap>8.5f)occupied=false;Revealed=visible||occupied;
            if(veil!=null)veil.SetActive(!Revealed);
            if(interior!=null)interior.SetActive(Revealed);Navigation(Revealed);
            // The glow pillar stays lit until the call is heard, or longer while HoldGlow is set.
            if(glow!=null)glow.SetActive(visible&&Storage.Player.Get("core:request/crows_eggs/hollow_defeated",-1)!=1&&(Storage.Player.Get("core:request/crows_eggs/hollow_called",-1)!=1||HoldGlow));
            if(Revealed&&gap<4.5f&&Storage.Player.Get("core:request/crows_eggs/illusion_found",-1)!=1)Storage.Player.Set("core:request/crows_eggs/illusion_found",1);
            // The flock appears only after the call has been heard and before the hollow is
            // defeated.
            if(flock!=null)flock.SetActive(Revealed&&Storage.Player.Get("core:request/crows_eggs/hollow_called",-1)==1&&Storage.Player.Get("core:request/crows_eggs/hollow_defeated",-1)!=1);
            // A cutscene may take over the call.
            if(melody==null&&gap<6f&&CallPending){
                // A cutscene that starts returns early and melody stays null, so the cutscene is
                // asked again on every frame while the call is pending.
                if(CallCutscene!=null&&CallCutscene())return;
                melody=StartCoroutine(Call());
            }
        }

        private IEnumerator Call(){
            // Plays the phrase note by note; time does not advance while a window is open.
            foreach(int tone in Phrase){
                CrowSignalPuzzle.Tone(tone,transform.position+Vector3.up*1.3f);
                float elapsed=0;
                while(elapsed<NoteSeconds){
                    // WaitForSeconds is not used here because it would keep counting while a
                    // window is open.
                    if(!GameUi.IsWindowOpen)elapsed+=Time.deltaTime;yield return null;
                }
            }
            // This pause uses scaled time and does not stop for open windows.
            yield return new WaitForSeconds(2.1f);
            // The flag is set only after the full phrase. If the call is cut off by disable or a
            // load, it replays next time.
            Storage.Player.Set("core:request/crows_eggs/hollow_called",1);
            Sfx.Play("core:crow_caw",transform.position,pitch:1.3f,volume:.65f);
            melody=null;
        }

        /// <summary>
        /// Navigation is unblocked first so a disabled hollow leaves no blocked cells.
        /// </summary>
        private void OnDisable(){
            Navigation(false);
            loaded?.Dispose();loaded=null;
            if(melody!=null)StopCoroutine(melody);melody=null;occupied=false;
        }

        /// <summary>
        /// Seven notes of 0.72 s take 5.04 s, and the 2.1 s pause brings the call to 7.14 s before
        /// hollow_called is set.
        /// </summary>
        public static readonly int[]Phrase={0,2,1,2,0,1,0};
    }
}
