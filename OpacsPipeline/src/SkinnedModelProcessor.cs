/*
 * Each node under the input root is given a bone index in depth-first order, so every parent's
 * index is lower than its children's. Then every node, the root included, is searched for
 * animations, and each channel is tied to a bone by name. The model itself is built by the base
 * ModelProcessor, and the skinning data is attached to its Tag afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using OpacsData;

namespace OpacsPipeline
{
    /// <summary>
    /// Builds a model as ModelProcessor does and stores its skeleton and animations in its Tag
    /// as SkinningData. Every node below the root is a bone, parents before children.
    /// </summary>
    [ContentProcessor(DisplayName = "Skinned Model - Opacs")]
    public class SkinnedModelProcessor : ModelProcessor
    {
        public override ModelContent Process(NodeContent input, ContentProcessorContext context)
        {
            var bones = new List<NodeContent>();
            var data = new SkinningData();
            // The root itself gets no bone index. Its children get parent -1, so the player
            // replaces the root's transform with its own rootTransform.
            foreach (NodeContent child in input.Children)
                AddBone(child, -1, bones, data);

            foreach (NodeContent node in Flatten(input))
            {
                foreach (KeyValuePair<string, AnimationContent> animation in node.Animations)
                {
                    // X files cannot hold spaces in names, so exporters write them as underscores.
                    data.AnimationClips[animation.Key.Replace('_', ' ')] = BuildClip(animation.Value, bones);
                }
            }

            ModelContent model = base.Process(input, context);
            model.Tag = data;
            return model;
        }

        private static void AddBone(NodeContent node, int parent, List<NodeContent> bones, SkinningData data)
        {
            int index = bones.Count;
            bones.Add(node);
            data.BindPose.Add(node.Transform);
            // The inverse of the node's absolute bind transform, so that inverse-bind times world
            // gives the identity when the bone rests in its bind pose.
            data.InverseBindPose.Add(Matrix.Invert(node.AbsoluteTransform));
            data.SkeletonHierarchy.Add(parent);
            foreach (NodeContent child in node.Children)
                AddBone(child, index, bones, data);
        }

        private static IEnumerable<NodeContent> Flatten(NodeContent node)
        {
            // The node is yielded before its descendants, in the same depth-first order AddBone
            // uses.
            yield return node;
            foreach (NodeContent child in node.Children)
                foreach (NodeContent descendant in Flatten(child))
                    yield return descendant;
        }

        private static AnimationClip BuildClip(AnimationContent animation, List<NodeContent> bones)
        {
            var clip = new AnimationClip { Duration = animation.Duration };
            foreach (KeyValuePair<string, AnimationChannel> channel in animation.Channels)
            {
                // Names are matched against the first bone that has them. A channel aimed at the
                // root node matches no bone and throws, because the root is never added to bones.
                int bone = bones.FindIndex(b => b.Name == channel.Key);
                if (bone < 0)
                    throw new InvalidContentException("Animation channel " + channel.Key + " has no bone.");
                foreach (AnimationKeyframe keyframe in channel.Value)
                    clip.Keyframes.Add(new Keyframe { Bone = bone, Time = keyframe.Time, Transform = keyframe.Transform });
            }
            // The player only moves its keyframe cursor forward while keyframe times are at or
            // below the current time, so the channels, which are merged one after another, must be
            // sorted into one time order.
            clip.Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
            return clip;
        }
    }
}
