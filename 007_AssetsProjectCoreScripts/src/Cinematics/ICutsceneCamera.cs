using UnityEngine;

namespace Assets.Project.Core.Scripts.Cinematics
{
    /// <summary>
    /// 过场需要的相机能力的最小面：摆一个静止机位，再放开。
    /// </summary>
    public interface ICutsceneCamera
    {
        /// <summary>摆一个静止机位。</summary>
        void Shot(Vector3 position, Quaternion rotation, float fieldOfView);

        /// <summary>放开机位。</summary>
        void Release();
    }
}
