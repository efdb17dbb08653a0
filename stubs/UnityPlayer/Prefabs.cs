// The engine assets the game instantiates and cannot do without, in their plainest form: a prefab is a
// blank object carrying just the game components the code expects on it, kept out of the scene under an
// inactive holder (so, like an asset, it never wakes) and handed to Resources.Load at the path the game
// reads it from. One method per part.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityPlayer
{
    public static class Prefabs
    {
        static GameObject s_holder;

        public static void Register()
        {
            Enemies();
            UI();
            Pets();
            Environment();
            Player();
        }

        /// A blank prefab with those game components, registered at that Resources path.
        public static GameObject Blank(string path, params string[] types)
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("~Prefabs");
                s_holder.SetActive(false);
                Object.DontDestroyOnLoad(s_holder);
            }
            var go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
            go.transform.SetParent(s_holder.transform, false);
            foreach (var t in types) Scenes.Add(go, t);
            Resources.Register(path, go);
            return go;
        }

        /// 003 Enemies: the generic enemy (EnemyDatabase.genericEnemyPrefab), typed by its EnemyIdentity, with
        /// the parts EnemyAssembler fills in, so that they wake after the definition has set their numbers.
        static void Enemies() => Blank("Enemies/Enemy_Generic", "EnemyIdentity", "EnemyController", "EnemyHealth",
            "EnemyVision", "EnemyAttack", "EnemyBrain", "EnemyNavigation", "EnemyCombatMovement");

        /// 005 UI: the death screen (DeathScreenUI.Create) and the loading screen (Core's SceneLoader), each a
        /// UIDocument with its view and the panel settings the scenes' documents share; the dynamic CJK font
        /// the new game's name check needs (without it every name is refused).
        static void UI()
        {
            var font = ScriptableObject.CreateInstance<UnityEngine.TextCore.Text.FontAsset>();
            font.name = "CjkFont";
            Resources.Register("Localization/CjkFont", font);
            Screen("UI/DeathScreen", "Windows/Death/DeathScreenUI.uxml", 50, "DeathScreenUI");
            Screen("UI/LoadingScreen", "Menus/LoadingScreenUI.uxml", 100, "LoadingScreenUI");
        }

        static void Screen(string path, string view, float sortingOrder, string type)
        {
            var go = Blank(path, "UIDocument", type);
            var doc = go.GetComponent<UnityEngine.UIElements.UIDocument>();
            doc.panelSettings = Scenes.Panel;
            doc.visualTreeAsset = Scenes.View(Scenes.UiScripts + view);
            doc.sortingOrder = sortingOrder;
        }

        /// 001 Environment: the town portal a scroll opens (TownPortalSystem.PrefabResource) and the forest's squirrel
        /// (ForestWildlife), each carrying just its behaviour and the collider it requires; the placeholder for a level's
        /// water mesh (art), `Water/Surface`: flat, 10 x 10 m about its object, of 1 m quads of four corners each, in turn
        /// round the quad, as WaterBody reads a water mesh.
        static void Environment()
        {
            Blank("Portal/TownPortal", "BoxCollider", "TownPortal");
            Blank("Wildlife/Squirrel", "SquirrelLife");
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int x = -5; x < 5; x++)
                for (int z = -5; z < 5; z++)
                {
                    triangles.AddRange(new[] { 0, 3, 2, 0, 2, 1 }.Select(i => vertices.Count + i));
                    vertices.AddRange(new[] { new Vector3(x, 0f, z), new Vector3(x + 1, 0f, z), new Vector3(x + 1, 0f, z + 1), new Vector3(x, 0f, z + 1) });
                }
            var water = new Mesh { name = "WaterSurface", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            water.RecalculateNormals();
            Resources.Register("Water/Surface", water);
        }

        /// 002 Player: the projectile a bow's or a spell's projectilePrefab names (ItemData, SpellDefinition), the
        /// lost cargo the hero holds in his paws (PlayerCargoCarry.ResourcePath; its model is art), and the hero's
        /// bed and stand clips (PlayerBedRest and the gestures' walk), blank: the art is not written.
        static void Player()
        {
            Blank("Projectiles/Projectile", "RangedProjectile");
            Blank("HeroInteractions/RecoveredCargo");
            foreach (var clip in new[] { "bed_walk", "bed_enter", "bed_sleep", "bed_exit", "stand_stow" })
                Resources.Register("HeroInteractions/" + clip, new AnimationClip { name = clip });
        }

        /// 008 Pets: each PetDefinition's prefab (Resources/Pets/*.json), carrying PetCompanion and its PetAnimator,
        /// whose serialized model (a blank "Visual" child: the art is not written) and definition the inspector sets,
        /// on the "Pet" layer with the trigger the hero's interaction scan finds it by.
        static void Pets()
        {
            foreach (var name in new[] { "Otter", "FrenchBulldog" })
            {
                var pet = Blank("Pets/Prefabs/" + name, "PetCompanion", "PetAnimator", "SphereCollider");
                pet.layer = LayerMask.NameToLayer("Pet");
                Scenes.Set(pet, "SphereCollider", "m_IsTrigger", true);
                var visual = new GameObject("Visual").transform;
                visual.SetParent(pet.transform, false);
                Scenes.Set(pet, "PetAnimator", "visual", visual);
                Scenes.Set(pet, "PetAnimator", "definition", "res:Pets/" + name);
            }
        }
    }
}
