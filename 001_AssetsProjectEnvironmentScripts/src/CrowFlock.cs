/*
 * Animates every direct child as a crow circling this object's origin. Over the two seconds after
 * each enable, the circle shrinks from 12 m to 3.5 m and the flight height drops from 6 m to 2.7
 * m. Awake collects each bird's wing transforms. Sample, called each Update or directly with a
 * chosen time, sets positions, wing flaps and headings from that time alone.
 */
namespace Assets.Project.Environment.Scripts
{
    using System.Collections.Generic;using UnityEngine;
    /// <summary>Circling crows that spiral down and in after being enabled, flapping their wings.</summary>
    public sealed class CrowFlock:MonoBehaviour{
        private Transform[] birds;
        private float arrivedAt;
        private Transform[][] wings;private float[][] wingSigns;

        private void OnEnable()=>arrivedAt=Time.time;

        private void Awake(){
            birds=new Transform[transform.childCount];wings=new Transform[birds.Length][];wingSigns=new float[birds.Length][];
            for(int each=0;each<birds.Length;each++){
                birds[each]=transform.GetChild(each);var found=new List<Transform>();
                foreach(var part in birds[each].GetComponentsInChildren<Transform>())
                    if(part.name.IndexOf("wing",System.StringComparison.OrdinalIgnoreCase)>=0)found.Add(part);
                wings[each]=found.ToArray();wingSigns[each]=new float[found.Count];
                // Names ending in "l" flap with +1 and all others with -1, which mirrors left and
                // right wings.
                for(int part=0;part<found.Count;part++)wingSigns[each][part]=found[part].name.EndsWith("l",System.StringComparison.OrdinalIgnoreCase)?1:-1;
            }
        }

        private void Update()=>Sample(Time.time);

        public void Sample(float t){
            if(birds==null)Awake();
            for(int each=0;each<birds.Length;each++){
                float arrive=Mathf.Clamp01((t-arrivedAt)/2f);
                // Each later bird circles 0.025 rad/s faster and starts a further quarter π round
                // the circle.
                float radius=Mathf.Lerp(12f,3.5f,arrive);float angle=t*(.6f+each*.025f)+each*Mathf.PI*.25f;
                birds[each].localPosition=new Vector3(
                    Mathf.Cos(angle)*radius,Mathf.Lerp(6f,2.7f,arrive)+Mathf.Sin(t*2+each)*.25f,
                    Mathf.Sin(angle)*radius);
                for(int part=0;part<wings[each].Length;part++)if(wings[each][part]!=null)
                    wings[each][part].localRotation=Quaternion.Euler(0,0,wingSigns[each][part]*(35+Mathf.Sin(t*12+each)*35));
                // The heading is the time derivative of the position: the radius falls 8.5 m over
                // 2 s (-4.25 m/s), the height falls 3.3 m (-1.65 m/s), and the bob adds 0.5·cos.
                float speed=.6f+each*.025f;float direction=arrive<1?-4.25f:0;
                Vector3 heading=new Vector3(Mathf.Cos(angle)*direction-Mathf.Sin(angle)*radius*speed,
                    (arrive<1?-1.65f:0)+Mathf.Cos(t*2+each)*.5f,
                    Mathf.Sin(angle)*direction+Mathf.Cos(angle)*radius*speed);
                birds[each].localRotation=Quaternion.LookRotation(-heading.normalized,Vector3.up)*Quaternion.Euler(0,0,Mathf.Sin(t*4+each)*10);
            }
        }
    }
}
