namespace Assets.Project.Environment.Scripts
{
    using UnityEngine;
    /// <summary>Visible chimney puffs as part of the hamlet's legibility layer. The reusable particle
    /// asset stays material-free for other domains; this hamlet behavior supplies its bundled smoke.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ParticleSystem))]
    public sealed class ChimneySmoke:MonoBehaviour{
        private void Awake(){
            // If there is no smoke material or no renderer, the particle renderer is left
            // untouched.
            Material material=WeatherMaterials.For(WeatherShape.Puff);
            ParticleSystemRenderer renderer;
            if(material!=null&&TryGetComponent(out renderer))
                renderer.sharedMaterial=material;
        }
    }
}
