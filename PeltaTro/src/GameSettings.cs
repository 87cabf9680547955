/*
 * Plain serializable holder for the music and sound-effect volumes and whether the game has been
 * beaten. It exposes them as public auto-properties and checks no ranges.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using PeltaTro.Utilities;
using PeltaTro;
using PeltaTro.Components;
using PeltaTro.Elements;
using OpacsPhysics;
using Microsoft.Xna.Framework.GamerServices;

namespace PeltaTro
{
    /// <summary>
    /// Settings for the game.
    /// </summary>
    [Serializable]
    public class GameSettings
    {
        public float MusicVolume { get; set; }
        public float SoundEffectVolume { get; set; }
        public bool HasBeaten { get; set; }
    }
}
