// Stand-in for the Unity engine: animation assets (controllers, override controllers, clips, avatars)
// and the AnimationEvent a clip hands to the method it calls. Plain: clips sample nothing.
using System;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public virtual AnimationClip[] animationClips => Array.Empty<AnimationClip>();
        // Stand-in knob: how many layers the controller asset holds (a placeholder built by the start sets it).
        public virtual int layerCount { get; set; } = 1;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public override AnimationClip[] animationClips => runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : base.animationClips;
        public override int layerCount { get => runtimeAnimatorController != null ? runtimeAnimatorController.layerCount : base.layerCount; set => base.layerCount = value; }
    }

    public class AnimationClip : Object
    {
        public float length { get; internal set; } = 1f;
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class Avatar : Object { }

    public class AnimationEvent
    {
        public float time;
        public bool isFiredByAnimator { get; internal set; }
        public AnimatorStateInfo animatorStateInfo { get; internal set; }
        public AnimatorClipInfo animatorClipInfo { get; internal set; }
    }
}
