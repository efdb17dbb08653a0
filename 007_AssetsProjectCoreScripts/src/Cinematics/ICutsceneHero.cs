using UnityEngine;

namespace Assets.Project.Core.Scripts.Cinematics
{
    /// <summary>
    /// 过场演出拿到的主角代理。具体游戏把玩家控制器包一层转换成这个接口。
    /// </summary>
    public interface ICutsceneHero
    {
        /// <summary>位置与朝向。</summary>
        Transform Transform { get; }

        /// <summary>瞬移到 position 并朝向 yaw。</summary>
        void Teleport(Vector3 position, float yaw);

        /// <summary>
        /// 朝 target 步近一帧，run 为跑步。进入 tolerance 范围后返回 true。
        /// </summary>
        bool MoveTowards(Vector3 target, bool run, float tolerance = 0.25f);

        void Stop();

        /// <summary>身体转向 point。</summary>
        void Face(Vector3 point);

        /// <summary>播放一段动作状态。</summary>
        void PlayAction(string state, float fade = 0.15f);

        /// <summary>坐上 seat 并随其移动。</summary>
        void Ride(Transform seat);

        /// <summary>下座，落到 landing 并朝向 yaw。</summary>
        void Dismount(Vector3 landing, float yaw);

        /// <summary>
        /// Dismount returns void, so a cutscene polls this to wait until the dismount ends.
        /// </summary>
        bool IsDismounting { get; }

        /// <summary>登上 seat。</summary>
        void Board(Transform seat);
        /// <summary>
        /// Board returns void, so this flag is the way to wait for boarding to finish.
        /// </summary>
        bool IsBoarding { get; }

        /// <summary>武器是否可见。</summary>
        void SetWeaponsVisible(bool visible);

        /// <summary>蹲下或起身。</summary>
        void Crouch(bool crouched);
    }
}
