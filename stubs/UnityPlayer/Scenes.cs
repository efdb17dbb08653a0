// The scenes the start can load, as a built scene list would hold them. Engine scenes are not written:
// each builder creates the real objects the scene holds, with the references an inspector would set.
// Types are named, not referenced, so that a game file left out of the build leaves its object out.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;

namespace UnityPlayer
{
    public static class Scenes
    {
        /// The gameplay scenes the game loads by name.
        public static readonly string[] Gameplay = { "World", "TrainingArena", "SouthRoad", "MillTunnel", "Catacomb_1", "Catacomb_2", "PrismGarden" };

        public static void Register()
        {
            SceneManager.Builders.Clear();
            SceneManager.Builders["MainMenu"] = MainMenu;
            foreach (var name in Gameplay) SceneManager.Builders[name] = GameplayScene;
            Prefabs.Register();
        }

        /// An object with those game (or engine) components; a type not in the build is left out.
        public static GameObject Obj(string name, params string[] types)
        {
            var go = new GameObject(name);
            foreach (var t in types) Add(go, t);
            return go;
        }

        public static Component Add(GameObject go, string type)
        {
            var found = Player.FindType(type);
            if (found == null) { Debug.LogWarning($"[scene] {go.name}: {type} is not in the build"); return null; }
            return go.GetComponent(found) ?? go.AddComponent(found);
        }

        public static void Set(GameObject go, string type, string field, object value)
        {
            var c = go.GetComponents<Component>().FirstOrDefault(x => x.GetType().Name == type);
            if (c != null) Fields.Set(c, field, value);
        }

        /// A UXML view of the repository, as the inspector hands a VisualTreeAsset: `View("005_.../Menus/MainMenu.uxml")`.
        public static VisualTreeAsset View(string path)
        {
            var asset = VisualTreeAsset.FromUxml(File.ReadAllText(Path.Combine(Application.RootPath, path)));
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        /// The panel settings the scenes' documents share, as one PanelSettings asset of the project.
        public static PanelSettings Panel => s_panel != null ? s_panel : s_panel = ScriptableObject.CreateInstance<PanelSettings>();
        static PanelSettings s_panel;

        /// An object with a UIDocument showing that view, then those game components.
        public static GameObject Document(string name, string view, float sortingOrder, params string[] types)
        {
            var go = Obj(name, "UIDocument");
            var doc = go.GetComponent<UIDocument>();
            doc.panelSettings = Panel;
            doc.visualTreeAsset = View(view);
            doc.sortingOrder = sortingOrder;
            foreach (var t in types) Add(go, t);
            return go;
        }

        public const string UiScripts = "005_AssetsProjectUIScripts/src/";

        /// A ScriptableObject asset as the editor creates it: a new instance with its defaults applied.
        public static ScriptableObject Asset(string type, string defaults)
        {
            var found = Player.Game.GetTypes().FirstOrDefault(x => x.Name == type);
            if (found == null) return null;
            var asset = ScriptableObject.CreateInstance(found);
            found.GetMethod(defaults)?.Invoke(asset, null);
            return asset;
        }

        static void MainMenu(Scene scene)
        {
            var camera = Obj("Main Camera", "Camera", "AudioListener");
            camera.tag = "MainCamera";
            var settings = Obj("Settings", "SettingsService");   // kept across scenes (DontDestroyOnLoad); a later copy destroys its object
            Set(settings, "SettingsService", "gameInputActions", Resources.Load<UnityEngine.InputSystem.InputActionAsset>("InputSystem_Actions"));
            // The options window: the pause menu in main-menu mode, with its section views.
            var options = Document("OptionsMenu", UiScripts + "Windows/PauseMenu/PauseMenu.uxml", 1, "PauseMenuUI");
            Set(options, "PauseMenuUI", "context", "MainMenu");
            Set(options, "PauseMenuUI", "graphicsPanelAsset", View(UiScripts + "Windows/PauseMenu/GraphicsSettingsPanel.uxml"));
            Set(options, "PauseMenuUI", "audioPanelAsset", View(UiScripts + "Windows/PauseMenu/AudioSettingsPanel.uxml"));
            Set(options, "PauseMenuUI", "controlsPanelAsset", View(UiScripts + "Windows/PauseMenu/ControlsSettingsPanel.uxml"));
            var menu = Document("MainMenu", UiScripts + "Menus/MainMenu.uxml", 0, "MainMenuController");
            Set(menu, "MainMenuController", "optionsMenu", options.GetComponent("PauseMenuUI"));
        }

        /// 005 UI: what every gameplay scene holds: the windows, the HUD and the UIManager that finds them.
        static void GameplayUi(GameObject hero)
        {
            var inventory = Document("InventoryUI", UiScripts + "Windows/Inventory/InventoryUI.uxml", 10, "InventoryUI");
            Set(inventory, "InventoryUI", "equipmentPanelAsset", View(UiScripts + "Windows/Inventory/EquipmentPanel.uxml"));
            Set(inventory, "InventoryUI", "containerPanelAsset", View(UiScripts + "Windows/Inventory/ContainerPanel.uxml"));
            Set(inventory, "InventoryUI", "gameInputActions", Resources.Load<UnityEngine.InputSystem.InputActionAsset>("InputSystem_Actions"));
            Document("MerchantUI", UiScripts + "Windows/Merchant/MerchantUI.uxml", 20, "MerchantUI");
            Document("BlacksmithUI", UiScripts + "Windows/Blacksmith/BlacksmithUI.uxml", 20, "BlacksmithUI");
            Document("PetShopUI", UiScripts + "Windows/PetShop/PetShopUI.uxml", 20, "PetShopUI");
            var pause = Document("PauseMenu", UiScripts + "Windows/PauseMenu/PauseMenu.uxml", 40, "PauseMenuUI");
            Set(pause, "PauseMenuUI", "graphicsPanelAsset", View(UiScripts + "Windows/PauseMenu/GraphicsSettingsPanel.uxml"));
            Set(pause, "PauseMenuUI", "audioPanelAsset", View(UiScripts + "Windows/PauseMenu/AudioSettingsPanel.uxml"));
            Set(pause, "PauseMenuUI", "controlsPanelAsset", View(UiScripts + "Windows/PauseMenu/ControlsSettingsPanel.uxml"));
            var hud = Document("HUD", UiScripts + "HUD/PlayerHUD.uxml", 0, "PlayerHUDController");
            Set(hud, "PlayerHUDController", "uiDocument", hud.GetComponent<UIDocument>());
            Document("PetHUD", UiScripts + "HUD/PetHudUI.uxml", 0, "PetHudUI");
            var reticle = Document("LockOnReticle", UiScripts + "HUD/LockOnReticleUI.uxml", 0, "LockOnReticleUI");
            Set(reticle, "LockOnReticleUI", "uiDocument", reticle.GetComponent<UIDocument>());
            var floating = Document("FloatingDamage", UiScripts + "Feedback/FloatingDamageUI.uxml", 5, "FloatingDamageUI");
            Set(floating, "FloatingDamageUI", "uiDocument", floating.GetComponent<UIDocument>());
            var manager = Obj("UIManager", "UIManager");
            Set(manager, "UIManager", "gameInputActions", Resources.Load<UnityEngine.InputSystem.InputActionAsset>("InputSystem_Actions"));
        }

        static void GameplayScene(Scene scene)
        {
            var camera = Obj("Main Camera", "Camera", "AudioListener", "CinemachineBrain"); // the brain follows the live virtual camera
            camera.tag = "MainCamera";
            // The level's terrain: a 200 x 200 ground on the Ground layer, its top at y 0.
            var ground = Obj("Ground", "BoxCollider");
            ground.layer = LayerMask.NameToLayer("Ground");
            Set(ground, "BoxCollider", "m_Center", new Vector3(0f, -0.5f, 0f));
            Set(ground, "BoxCollider", "m_Size", new Vector3(200f, 1f, 200f));
            var systems = Obj("Systems", "SaveLoadSystem", "GameplayScene", "WorldClock", "GridSystem", "PetManager");
            // The level's navigation grid (measured on Awake): 60 x 60 m about the origin, 5 m up from the ground.
            systems.transform.position = new Vector3(-30f, 0f, -30f);
            Set(systems, "GridSystem", "gridSize", new Vector3Int(120, 10, 120));
            if (scene.name == "TrainingArena") Set(systems, "GameplayScene", "sandbox", true); // the training hall is the sandbox scene
            var settings = Obj("Settings", "SettingsService"); // kept across scenes (DontDestroyOnLoad), so not with the scene's systems
            var inventory = Obj("InventoryManager", "InventoryManager");
            Obj("ItemDatabase", "ItemDatabase");
            var spawn = Obj("SpawnPoint", "SpawnPoint");
            var hero = Obj("Hero", "CharacterController", "ThirdPersonController", "PlayerInput", "GameAssetsInputs", "PlayerStats",
                "CombatController", "CombatComboEffects", "PlayerDamageable", "PlayerWeaponAnimator", "LockOnSystem", "PlayerEquipment",
                "RangedWeaponController", "CameraBoom", "PlayerInteractionManager", "ItemDropper", "Animator");
            hero.tag = "Player";
            Add(hero, "PlayerCutscene"); // the cutscenes' hero and camera (Core's Cinematics.Cutscene)
            hero.layer = LayerMask.NameToLayer("Player");
            Bones(hero);
            Hero(hero, settings, camera);
            GameplayUi(hero);
            // The world's day, weather and areas: the sun light and the day preset as created (its defaults).
            var sun = Obj("Sun", "Light");
            var world = Obj("DayNight", "DayNightCycle", "WorldAreaTracker");
            Set(world, "DayNightCycle", "sun", sun.GetComponent<Light>());
            Set(world, "DayNightCycle", "preset", Asset("DayNightPreset", "ApplyDefaults"));
            if (scene.name == "TrainingArena") TrainingHall(systems);
        }

        /// The training hall: a sandbox scene (nothing is saved there) with the fight board and the way out.
        static void TrainingHall(GameObject systems)
        {
            Set(systems, "GameplayScene", "sandbox", true);
            Obj("FightBoard", "CombatTrainingArena");
            var exit = Obj("HallExit", "BoxCollider", "TrainingArenaExit");
            exit.transform.position = new Vector3(0f, 0f, -3f);
            Set(exit, "BoxCollider", "m_IsTrigger", true);
        }

        /// The hero's references, as the scene's inspector sets them: the input actions asset on its
        /// PlayerInput (the "Player" map, sending messages), its capsule standing on its feet, the
        /// hand and back handles, the camera boom's pivot and virtual camera, the prompt's document.
        static void Hero(GameObject hero, GameObject settings, GameObject camera)
        {
            var actions = Resources.Load<InputActionAsset>("InputSystem_Actions");
            Set(hero, "PlayerInput", "m_Actions", actions);
            Set(hero, "PlayerInput", "m_DefaultActionMap", "Player");
            Set(hero, "PlayerInput", "m_NotificationBehavior", PlayerNotifications.SendMessages);
            Set(settings, "SettingsService", "gameInputActions", actions);
            Set(hero, "CharacterController", "m_Center", new Vector3(0f, 0.43f, 0f)); // the game's own hero size (.8 x .18, as its
            Set(hero, "CharacterController", "m_Height", 0.8f);                        // gestures fall back to): it stands .22 from
            Set(hero, "CharacterController", "m_Radius", 0.18f);                       // a door it pushes
            Set(hero, "CharacterController", "m_SkinWidth", 0.03f);
            Set(hero, "ThirdPersonController", "GroundLayers", (LayerMask)LayerMask.GetMask("Default", "Ground"));
            Set(hero, "CombatController", "animator", hero.GetComponent<Animator>());
            Set(hero, "CombatController", "lightAttacks", "res:HeroAttacks/Light_01,res:HeroAttacks/Light_02");
            Set(hero, "CombatController", "heavyAttacks", "res:HeroAttacks/Heavy_01");
            Set(hero, "CombatController", "riposteAttack", "res:HeroAttacks/Riposte");
            foreach (var handle in new[] { "leftHandle", "rightHandle", "backHandle" })
            {
                var t = new GameObject(char.ToUpperInvariant(handle[0]) + handle.Substring(1)).transform;
                t.SetParent(hero.transform, false);
                Set(hero, "PlayerEquipment", handle, t);
            }
            Set(hero, "CameraBoom", "pivot", new GameObject("CameraPivot").transform);
            Set(hero, "CameraBoom", "gamepadSensitivity", 120f); // the right stick turns the camera up to 120° a second
            Set(hero, "CameraBoom", "boomCamera", Obj("BoomCamera", "CinemachineCamera", "CinemachineThirdPersonFollow").GetComponent("CinemachineCamera"));
            var prompt = Obj("InteractionPromptUI", "UIDocument");
            Set(prompt, "UIDocument", "m_PanelSettings", ScreenPanel);
            Set(hero, "PlayerInteractionManager", "uiDocument", prompt.GetComponent("UIDocument"));
            Set(hero, "PlayerInteractionManager", "gameInputActions", actions);
            Set(hero, "PlayerInteractionManager", "mainCamera", camera.GetComponent("Camera"));
        }

        /// The hero model's named bones that its gesture rigs (door, lever, pickup, ladder) find and pose:
        /// a blank hierarchy under the model "Urso" (the model is art), hips and upper body over the feet, arms hanging at the sides.
        static void Bones(GameObject hero)
        {
            Transform Bone(string name, Transform parent, float x, float y, float z)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                t.localPosition = new Vector3(x, y, z);
                return t;
            }
            var model = Bone("Urso", hero.transform, 0f, 0f, 0f);
            var hips = Bone("body_bottom", model, 0f, .28f, 0f);
            var torso = Bone("torso", Bone("body_top", model, 0f, .34f, 0f), 0f, .04f, 0f);
            Bone("head", torso, 0f, .2f, 0f);
            foreach (var (side, x) in new[] { ("left", -1f), ("right", 1f) })
            {
                Bone(side + "_hand", Bone(side + "_arm_bottom", Bone(side + "_arm", torso, .1f * x, .08f, 0f), 0f, -.2f, 0f), 0f, -.155f, .01f);
                Bone(side + "_leg_bottom", Bone(side + "_leg", hips, .07f * x, 0f, 0f), 0f, -.13f, 0f);
            }
        }

        /// The screen-space panel the gameplay scene's documents share.
        static PanelSettings ScreenPanel => s_screen != null ? s_screen : s_screen = ScriptableObject.CreateInstance<PanelSettings>();
        static PanelSettings s_screen;
    }
}
