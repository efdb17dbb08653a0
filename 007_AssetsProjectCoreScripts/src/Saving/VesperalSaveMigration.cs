/*
 * Upgrades save sections written before vesperal revision 1 by moving Catacomb_3 references to
 * Catacomb_6 and stamping the player section, so running it a second time changes nothing.
 */
using Newtonsoft.Json.Linq;

namespace Assets.Project.Core.Scripts.Saving
{
    public static class VesperalSaveMigration
    {
        public const int CurrentRevision = 1;

        private static bool IsOld(JObject sections)
        {
            var player = sections?["core:player"] as JObject;
            // A save without a core:player section is never old, and a missing revision counts as
            // 0.
            return player != null && player.Value<int?>("vesperalRevision").GetValueOrDefault() < CurrentRevision;
        }

        /// <summary>
        /// Call this before Apply, because once Apply stamps the revision IsOld is false and the
        /// scene comes back unchanged.
        /// </summary>
        public static string ResolveScene(string scene, JObject sections) =>
            IsOld(sections) && scene == "Catacomb_3" ? "Catacomb_6" : scene;

        public static void Apply(JObject sections)
        {
            if (!IsOld(sections)) return;
            Remap(sections["core:player"] as JObject, "location");
            Remap(sections["core:town_portal"] as JObject, "label");
            sections["core:player"]["vesperalRevision"] = CurrentRevision;
        }

        private static void Remap(JObject data, string label)
        {
            if (data?.Value<string>("scene") != "Catacomb_3") return;
            data["scene"] = "Catacomb_6";
            // The label is overwritten only if that field already exists.
            if (data[label] != null) data[label] = "Vesperal Catacomb, Floor 6";
        }
    }
}
