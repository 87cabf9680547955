using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace PeltaTro.Utilities
{
    /// <summary>
    /// Plays clips of source rectangles cut from one sprite sheet. Loaded as an XML asset: each
    /// clip lists its frames and how long each frame shows.
    /// </summary>
    public class SpriteAnimationPlayer
    {
        private int clipIndex;
        private int frameIndex;
        private TimeSpan frameTime;
        private bool looping = true;

        public List<SpriteAnimationClip> Clips { get; } = new List<SpriteAnimationClip>();

        public Rectangle CurrentSourceRectangle
        {
            get { return Clips[clipIndex].Frames[frameIndex]; }
        }

        public void Initialize()
        {
            ForceAnimationClip(0, false, true);
        }

        /// <summary>
        /// Restarts the given clip from its first frame. With blend the time already spent on the
        /// current frame carries over, so the switch waits for the frame boundary.
        /// </summary>
        public void ForceAnimationClip(int index, bool blend, bool loop)
        {
            clipIndex = index;
            frameIndex = 0;
            looping = loop;
            if (!blend)
                frameTime = TimeSpan.Zero;
        }

        /// <summary>
        /// Switches to the clip only when another one is playing, so calling it every frame does
        /// not restart the animation.
        /// </summary>
        public void SetAnimationClipIndexCold(int index, bool blend, bool loop)
        {
            if (index != clipIndex)
                ForceAnimationClip(index, blend, loop);
            looping = loop;
        }

        public void Update(GameTime gameTime)
        {
            SpriteAnimationClip clip = Clips[clipIndex];
            frameTime += gameTime.ElapsedGameTime;
            while (clip.FrameDuration > TimeSpan.Zero && frameTime >= clip.FrameDuration)
            {
                frameTime -= clip.FrameDuration;
                if (frameIndex < clip.Frames.Count - 1)
                    frameIndex++;
                else if (looping)
                    frameIndex = 0;
            }
        }
    }

    public class SpriteAnimationClip
    {
        public TimeSpan FrameDuration { get; set; }
        public List<Rectangle> Frames { get; } = new List<Rectangle>();
    }
}
