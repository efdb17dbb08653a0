using System;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>
    /// One switch defines the first public demo. Authored worlds, scenes, quests and its single
    /// long-running ending stay with normal scripts; this type only enforces scope centrally.
    /// </summary>
    public static class DemoScope
    {
        public const string Symbol = "BREAD_AND_BLADES_DEMO";
        public const string EditorPreviewKey = "BreadAndBlades.DemoPreview";
        public const string BoundaryMessage = "This passage continues beyond the demo. Return to Valedouro when your expedition is complete.";
        public static bool Enabled =>
#if BREAD_AND_BLADES_DEMO
            true;
#elif UNITY_EDITOR
            UnityEditor.EditorPrefs.GetBool(EditorPreviewKey);
#else
            false;
#endif
        public static readonly string[] Scenes = {
            "Boot", "MainMenu", "SouthRoad", "World", "MillTunnel", "Catacomb_1", "Catacomb_2", "PrismGarden"
        };
        public static bool AllowsScene(string scene) {
            if (!Enabled) return true;
            if (string.IsNullOrWhiteSpace(scene)) return false;
            var name = System.IO.Path.GetFileNameWithoutExtension(scene.Replace('\\', '/'));
            return Array.IndexOf(Scenes, name) >= 0;
        }

        public static string SaveFolder(string persistentPath) =>
            Enabled ? System.IO.Path.Combine(persistentPath, "demo", "saves")
            : System.IO.Path.Combine(persistentPath, "saves");

        public static bool AllowsQuest(string id) =>
            !Enabled || id == "core:primeiras_armas" || id == EstrondoNoMoinho.Id ||
            id == CovasInquietas.Id || id == "core:player_home" || id == DemoExpedition.Id || AllowsDemoRequest(id);

        private static bool AllowsDemoRequest(string id) =>
            id == "core:request/lost_cargo" || id == "core:request/restless_bones" || id == "core:request/crows_eggs" ||
            id == "core:request/crypt_watch" || id == "core:request/snares";
        public static bool AllowsRequest(string id) => !Enabled || AllowsDemoRequest(id);
    }
}
