#region Using directives
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace PeltaTro.Screens
{
    /// <summary>
    /// This is a base class for each screen used in PeltaTro.
    /// </summary>
    public abstract class Screen : IDisposable
    {
        /// <summary>
        /// Our content manager for loading/unloading screen specific assets.
        /// </summary>
        public ContentManager content;

        /// <summary>
        /// The game that spawned this screen.
        /// </summary>
        protected OpacsGame game;

        /// <summary>
        /// Raised by Exit so the owner can remove and dispose this screen; the screen never
        /// disposes itself.
        /// </summary>
        public event EventHandler ScreenDied;

        /// <summary>
        /// Load the content for the derived class.
        /// </summary>
        public abstract void LoadContent();

        /// <summary>
        /// Allow the derived class to update itself.
        /// </summary>
        public abstract void Update(GameTime gameTime);

        /// <summary>
        /// Allow the derived class to draw itself.
        /// </summary>
        public abstract void Draw(GameTime gameTime);

        /// <summary>
        /// Allows a screen to mark itself for exit.
        /// </summary>
        public void Exit()
        {
            // Copying to a local keeps the null check and the call on the same delegate even if a
            // handler unsubscribes in between.
            EventHandler handler = ScreenDied;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose this screen and perform screen specific cleanup.
        /// </summary>
        public void Dispose()
        {
            // Unload releases every asset this screen's ContentManager loaded; content is only set
            // by Initialize, so Dispose must not run before it.
            content.Unload();
            content.Dispose();
        }

        #endregion

        /// <summary>
        /// Initialize this screen.
        /// </summary>
        public virtual void Initialize(OpacsGame game)
        {
            this.game = game;
            
            // Load content
            content = new ContentManager(this.game.Services);
            // LoadContent runs only after content exists, so derived classes may use it there but
            // not in their constructors.
            LoadContent();
        }
    }
}
