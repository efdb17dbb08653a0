/*
 * Describes a ladder through four anchor transforms and spawns the trigger objects that let the
 * player start using it. Configure or CreateDefaultAnchors fill in the anchors. RefreshEntrances,
 * also run in Awake, places a climb trigger at the lower mount and a descend trigger at the upper
 * landing, each with a LadderEntrance that points back to this ladder. While enabled, the ladder
 * is registered with Ladders, and its properties expose the anchors, the world-scaled rung
 * measures and the prompts through ILadder.
 */
namespace Assets.Project.Environment.Scripts
{
    using Assets.Project.Core.Scripts.Interaction;using UnityEngine;
    /// <summary>Reusable exterior ladder. Two anchors define the authored geometry: feet at the
    /// lower mount/rung plane, with +Z toward the ladder. Entrance triggers start climbing and the
    /// top one descends, avoiding double prompts when both entrances are in range.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Bread & Blades/Cenário/Escada escalável")]
    public sealed class ClimbableLadder:MonoBehaviour,ILadder{
        [Header("Apoios e saídas")]
        [SerializeField,Tooltip("Posição dos pés na primeira ripa. +Z aponta para a escada.")] private Transform lowerMount;
        [SerializeField,Tooltip("Posição dos pés na última ripa, alinhada acima do apoio inferior.")] private Transform upperMount;
        [SerializeField,Tooltip("Piso seguro ao sair pela base.")] private Transform lowerLanding;
        [SerializeField,Tooltip("Piso seguro ao sair pelo topo.")] private Transform upperLanding;
        [Header("Ripas e interação")]
        [SerializeField,Min(0.1f)] private float rungSpacing=0.18f;
        [SerializeField,Min(0f),Tooltip("Distância entre os pés no apoio e o plano das ripas, no +Z do apoio.")] private float rungForwardOffset=0.205f;
        [SerializeField,Min(.2f)] private float interactionRadius=0.75f;
        [SerializeField] private string lowerPrompt="Climb the ladder";
        [SerializeField] private string upperPrompt="Climb down the ladder";

        public Transform LowerMount=>lowerMount;
        public Transform UpperMount=>upperMount;
        public Transform LowerLanding=>lowerLanding;
        public Transform UpperLanding=>upperLanding;
        /// <summary>
        /// Serialized spacing is local. Multiplying by the absolute world Y scale gives metres, so
        /// 0.18 on a ladder scaled by 2 becomes 0.36.
        /// </summary>
        public float WorldRungSpacing=>rungSpacing*Mathf.Abs(transform.lossyScale.y);
        public float WorldRungForwardOffset=>rungForwardOffset*Mathf.Abs(transform.lossyScale.z);
        public float InteractionRadius=>interactionRadius;
        public string LowerPrompt=>lowerPrompt;
        public string UpperPrompt=>upperPrompt;
        /// <summary>
        /// Requires all four anchors, the upper mount more than 0.1 m above the lower one, the two
        /// mounts less than 0.1 m apart horizontally, and the lower mount's forward practically
        /// horizontal.
        /// </summary>
        public bool IsConfigured=>lowerMount!=null&&upperMount!=null&&lowerLanding!=null&&upperLanding!=null
            &&upperMount.position.y-lowerMount.position.y>.1f
            &&Vector3.ProjectOnPlane(upperMount.position-lowerMount.position,Vector3.up).sqrMagnitude<.01f
            &&Vector3.Dot(lowerMount.forward,Vector3.up)<.01f&&Vector3.Dot(lowerMount.forward,Vector3.up)>-.01f;

        public void Configure(Transform lower,Transform upper,Transform lowerExit,Transform upperExit,
            float spacing=.18f,float forwardOffset=.205f,string upPrompt="Climb the ladder"){
            lowerMount=lower;upperMount=upper;lowerLanding=lowerExit;upperLanding=upperExit;
            // Only the lower prompt is replaced, and upperPrompt keeps its serialized value.
            // Spacing and offset are clamped to the same minimums the inspector enforces.
            rungSpacing=Mathf.Max(.1f,spacing);rungForwardOffset=Mathf.Max(0,forwardOffset);lowerPrompt=upPrompt;
            RefreshEntrances();
        }

        public void CreateDefaultAnchors(){
            // Only missing anchors are created. The defaults put the mounts 3.06 m apart
            // vertically and the landings 0.6 m along local -Z, away from the ladder.
            if(lowerMount==null)lowerMount=Anchor("LowerMount",new Vector3(0,.026f,0));
            if(upperMount==null)upperMount=Anchor("UpperMount",new Vector3(0,3.086f,0));
            if(lowerLanding==null)lowerLanding=Anchor("LowerLanding",new Vector3(0,.026f,-.6f));
            if(upperLanding==null)upperLanding=Anchor("UpperLanding",new Vector3(0,3.086f,-.6f));
            RefreshEntrances();
        }

        private Transform Anchor(string name,Vector3 position){
            // Parenting with worldPositionStays false makes the given position local to the
            // ladder.
            Transform child=new GameObject(name).transform;child.SetParent(transform,false);child.localPosition=position;
            return child;
        }

        public void RefreshEntrances(){
            // The triggers need both of these anchors. If either is missing, no trigger is made or
            // moved.
            if(lowerMount==null||upperLanding==null)return;
            Entrance("ClimbEntrance",lowerMount,false);
            Entrance("DescendEntrance",upperLanding,true);
        }

        private void Entrance(string name,Transform point,bool down){
            // Reusing a child found by name keeps repeated refreshes from stacking duplicate
            // triggers.
            Transform child=transform.Find(name)??Anchor(name,Vector3.zero);
            // The pose is copied only once. If an anchor moves later, RefreshEntrances has to run
            // again for the trigger to follow it.
            child.SetPositionAndRotation(point.position,point.rotation);
            SphereCollider trigger=child.GetComponent<SphereCollider>();
            if(trigger==null)trigger=child.gameObject.AddComponent<SphereCollider>();
            // The 0.15 radius is local to the trigger object and does not depend on
            // interactionRadius.
            trigger.radius=.15f;trigger.isTrigger=true;
            LadderEntrance marker=child.GetComponent<LadderEntrance>();
            if(marker==null)marker=child.gameObject.AddComponent<LadderEntrance>();
            marker.Configure(this,down);
        }

        private void Awake()=>RefreshEntrances();
        /// <summary>
        /// Registration follows the enabled state, so a disabled ladder drops out of Ladders.
        /// </summary>
        private void OnEnable()=>Ladders.Register(this);private void OnDisable()=>Ladders.Unregister(this);

        private void OnDrawGizmosSelected(){
            if(lowerMount==null||upperMount==null)return;
            Gizmos.color=Color.cyan;Gizmos.DrawLine(lowerMount.position,upperMount.position);
            foreach(Transform point in new[]{lowerMount,upperMount,lowerLanding,upperLanding}){
                if(point==null)continue;
                Gizmos.DrawWireSphere(point.position,.1f);Gizmos.DrawLine(point.position,point.position+point.forward*.35f);
            }
            // Lines from each mount to its landing show the exit path in the editor.
            if(lowerLanding!=null)Gizmos.DrawLine(lowerMount.position,lowerLanding.position);
            if(upperLanding!=null)Gizmos.DrawLine(upperMount.position,upperLanding.position);
        }
    }
}
