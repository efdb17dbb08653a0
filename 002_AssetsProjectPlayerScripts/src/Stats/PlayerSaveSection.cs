/*
 * Saves and restores the player's stats and placement under the "core:player" key. Capture chooses
 * the saved pose in rising priority: the transform, a ladder's safe point, an active bed rest,
 * then a cutscene safe point. Restore applies stats first and lets a pending portal arrival decide
 * placement. Otherwise it uses the saved position only when scene name and layout version both
 * still match, falling back to the "start" spawn. Every placement goes through Teleport.
 * FillSummary feeds the save-slot summary.
 */
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Player.Scripts.Interaction;
using Assets.Project.Player.Scripts.Movement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Stats
{
    // O jogador: estado e onde parou.
    internal sealed class PlayerSaveSection : ISaveSection, ISaveSummaryContributor
    {
        /// <summary>
        /// The JsonProperty names are the keys stored in save files, so changing them stops
        /// existing saves from loading these fields.
        /// </summary>
        private sealed class Data
        {
            [JsonProperty("stats")]
            public PlayerStats.State Stats;

            // A cena fica como conferência.
            [JsonProperty("scene")]
            public string Scene;

            // A posição do próprio boneco, nunca a da câmera.
            [JsonProperty("position")]
            public float[] Position;
            /// <summary>
            /// Only yaw is kept; Restore rebuilds the rotation purely around the Y axis.
            /// </summary>
            [JsonProperty("rotationY")]
            public float RotationY;

            // A versão do layout da cena onde o jogador andava: em outra versão,
            // a posição não casa mais.
            [JsonProperty("layout")]
            public int Layout;

            [JsonProperty("vesperalRevision")]
            public int VesperalRevision;
        }

        private readonly PlayerStats _stats;

        public PlayerSaveSection(PlayerStats stats)
        {
            _stats = stats;
        }

        public string Key => "core:player";
        public int RestoreOrder => 10;

        public JToken Capture()
        {
            Transform t = _stats.transform;
            PlayerLadder ladder = _stats.GetComponent<PlayerLadder>();
            // Em escada não se salva o ponto do topo nem da base (ver PlayerLadder.SafeSavePosition).
            var position = ladder != null ? ladder.SafeSavePosition : t.position;
            float yaw = ladder != null ? ladder.SafeSaveYaw : t.eulerAngles.y;
            PlayerBedRest bedRest = _stats.GetComponent<PlayerBedRest>();
            // An active bed rest overrides the ladder or transform pose chosen above.
            if (bedRest != null && bedRest.IsActive)
            {
                position = bedRest.SafeSavePosition;
                yaw = bedRest.SafeSaveYaw;
            }
            // A cutscene safe point takes precedence over all the earlier choices.
            if (Cutscene.SafePoint(out Vector3 cutscenePosition, out float cutsceneYaw))
            {
                position = cutscenePosition;
                yaw = cutsceneYaw;
            }
            var data = new Data
            {
                Stats = _stats.CaptureState(),
                Scene = t.gameObject.scene.name,
                Position = new[] { position.x, position.y, position.z },
                RotationY = yaw,
                Layout = CurrentLayout(),
                VesperalRevision = 1
            };
            return JToken.FromObject(data);
        }

        public void Restore(JToken token)
        {
            // A token that deserializes to null leaves stats and position untouched.
            Data data = token.ToObject<Data>();
            if (data == null)
            {
                return;
            }

            // Stats are restored even when the position later falls back to a spawn.
            _stats.RestoreState(data.Stats);
            if (MoveToArrival())
            {
                // Vindo de um portal, a chegada decide onde nasce.
                return;
            }

            // For example, a save from layout 2 of the same scene, loaded after the scene moves to
            // layout 3, goes to "start".
            bool sameLayout = data.Scene == _stats.gameObject.scene.name &&
                              data.Layout == CurrentLayout();
            // The array must hold exactly three values; anything else is treated like a mismatch.
            if (data.Position != null && data.Position.Length == 3 && sameLayout)
            {
                Teleport(new Vector3(data.Position[0], data.Position[1], data.Position[2]),
                    Quaternion.Euler(0f, data.RotationY, 0f));
            }
            else
            {
                // Cena ou layout diferentes: volta ao nascimento.
                MoveToSpawn("start");
            }
        }

        // Nova partida: sempre no nascimento, cheio e do zero.
        public void ResetToDefault()
        {
            _stats.ResetToDefault();
            // If no arrival applies and no "start" spawn exists, the player stays where it is.
            if (!MoveToArrival())
            {
                MoveToSpawn("start");
            }
        }

        public void FillSummary(SaveSummary summary)
        {
            summary.Level = _stats.CurrentLevel;
            summary.Location = GameplayScene.Current != null
                ? GameplayScene.Current.LocationName
                : _stats.gameObject.scene.name;
            summary.Scene = _stats.gameObject.scene.name;
        }

        // Atravessar um portal guarda para onde ir.
        private bool MoveToArrival()
        {
            if (!SceneTravel.HasPendingArrival)
            {
                return false;
            }

            // An explicit pending position wins over the pending spawn id.
            if (SceneTravel.TryGetPendingPosition(out Vector3 position, out float yaw))
            {
                Teleport(position, Quaternion.Euler(0f, yaw, 0f));
                return true;
            }
            // Returns false when that spawn is not found, so Restore goes on to use the saved
            // position instead.
            return MoveToSpawn(SceneTravel.PendingSpawnId);
        }

        private bool MoveToSpawn(string spawnId)
        {
            SpawnPoint spawn = SpawnPoint.Find(spawnId);
            if (spawn == null)
            {
                // The caller decides the fallback; nothing is moved here.
                return false;
            }
            Teleport(spawn.transform.position, Quaternion.Euler(0f, spawn.transform.eulerAngles.y, 0f));
            return true;
        }

        // A versão do layout da cena atual: 0 sem cena de jogo.
        private static int CurrentLayout()
        {
            return GameplayScene.Current != null ? GameplayScene.Current.LayoutVersion : 0;
        }

        // Com o CharacterController desligado o teleporte não é desfeito; a câmera
        // volta atrás do boneco.
        private void Teleport(Vector3 position, Quaternion rotation)
        {
            PlayerLadder ladder = _stats.GetComponent<PlayerLadder>();
            if (ladder != null)
            {
                // Any ladder climb is cancelled before the move.
                ladder.Cancel();
            }

            var controller = _stats.GetComponent<CharacterController>();
            // The controller is re-enabled only if it was enabled before, so a disabled controller
            // stays disabled.
            bool wasEnabled = controller != null && controller.enabled;
            if (wasEnabled)
            {
                controller.enabled = false;
            }

            _stats.transform.SetPositionAndRotation(position, rotation);
            if (wasEnabled)
            {
                controller.enabled = true;
            }
            // Pushes the new transform to the physics scene at once, so physics queries made in
            // the same frame see the new position.
            Physics.SyncTransforms();

            CameraBoom boom = _stats.GetComponent<CameraBoom>();
            if (boom != null)
            {
                boom.SnapBehindHero();
            }
        }
    }
}
