using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace OpacsData
{
    /// <summary>
    /// The skeleton and animations of a skinned model, stored in the model's Tag by the content
    /// processor. Bone i's parent is SkeletonHierarchy[i] (-1 for the root); parents come first.
    /// </summary>
    public class SkinningData
    {
        public Dictionary<string, AnimationClip> AnimationClips { get; set; } = new Dictionary<string, AnimationClip>();
        public List<Matrix> BindPose { get; set; } = new List<Matrix>();
        public List<Matrix> InverseBindPose { get; set; } = new List<Matrix>();
        public List<int> SkeletonHierarchy { get; set; } = new List<int>();
    }

    /// <summary>
    /// One animation: keyframes of every bone, sorted by time.
    /// </summary>
    public class AnimationClip
    {
        public TimeSpan Duration { get; set; }
        public List<Keyframe> Keyframes { get; set; } = new List<Keyframe>();
    }

    /// <summary>
    /// A bone's transform relative to its parent from Time on.
    /// </summary>
    public class Keyframe
    {
        public int Bone { get; set; }
        public TimeSpan Time { get; set; }
        public Matrix Transform { get; set; }
    }

    /// <summary>
    /// Plays an AnimationClip over a SkinningData skeleton and gives the skin transforms a
    /// skinned effect's Bones parameter takes.
    /// </summary>
    public class AnimationPlayer
    {
        private readonly SkinningData skinningData;
        private readonly Matrix[] boneTransforms;
        private readonly Matrix[] worldTransforms;
        private readonly Matrix[] skinTransforms;
        private AnimationClip currentClip;
        private TimeSpan currentTime;
        private int currentKeyframe;

        public AnimationPlayer(SkinningData skinningData)
        {
            this.skinningData = skinningData;
            boneTransforms = new Matrix[skinningData.BindPose.Count];
            worldTransforms = new Matrix[skinningData.BindPose.Count];
            skinTransforms = new Matrix[skinningData.BindPose.Count];
        }

        public void StartClip(AnimationClip clip)
        {
            currentClip = clip;
            currentTime = TimeSpan.Zero;
            currentKeyframe = 0;
            skinningData.BindPose.CopyTo(boneTransforms);
        }

        /// <summary>
        /// Advances the clip by time (or moves to it, when not relative), wrapping past its end,
        /// then poses the bones under rootTransform.
        /// </summary>
        public void Update(TimeSpan time, bool relativeToCurrentTime, Matrix rootTransform)
        {
            if (relativeToCurrentTime)
                time += currentTime;
            if (currentClip.Duration > TimeSpan.Zero)
            {
                while (time >= currentClip.Duration)
                    time -= currentClip.Duration;
            }
            if (time < currentTime)
            {
                currentKeyframe = 0;
                skinningData.BindPose.CopyTo(boneTransforms);
            }
            currentTime = time;

            List<Keyframe> keyframes = currentClip.Keyframes;
            while (currentKeyframe < keyframes.Count && keyframes[currentKeyframe].Time <= currentTime)
            {
                boneTransforms[keyframes[currentKeyframe].Bone] = keyframes[currentKeyframe].Transform;
                currentKeyframe++;
            }

            for (int bone = 0; bone < worldTransforms.Length; bone++)
            {
                int parent = skinningData.SkeletonHierarchy[bone];
                worldTransforms[bone] = parent < 0 ? boneTransforms[bone] * rootTransform
                    : boneTransforms[bone] * worldTransforms[parent];
                skinTransforms[bone] = skinningData.InverseBindPose[bone] * worldTransforms[bone];
            }
        }

        public Matrix[] GetSkinTransforms()
        {
            return skinTransforms;
        }
    }
}
