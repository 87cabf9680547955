/*
 * Runs as a stand-alone game in place of the one that failed, keeping the exception it was given.
 * Update shows a single Guide message box that offers to exit or to view details. The box's
 * callback either exits or sets displayException, after which Draw prints the exception's full
 * text on a black screen. LoadContent must run first, because Draw uses the batch and font it
 * creates.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace PeltaTro
{
    /// <summary>
    /// This is the Exception Game class called during an unexpected error
    /// </summary>
    public class ExceptionGame : Game
    {
        const string errorTitle = "Unexpected Error";
        const string errorMessage = "The game had an unexpected error and had to shut down. We're sorry for the inconvenience.";
        /// <summary>
        /// The order matters: the callback reads a returned index of 1 as the second entry, View
        /// Error Details.
        /// </summary>
        static readonly string[] errorButtons = { "Exit to Dashboard", "View Error Details" };
        readonly Exception exception;
        /// <summary>
        /// Set once a message box has actually been started, so Update opens it only once instead
        /// of every frame.
        /// </summary>
        bool shownMessage;
        bool displayException;
        SpriteBatch batch;
        SpriteFont font;

        public ExceptionGame(Exception e)
        {
            GraphicsDeviceManager graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;

            exception = e;

            Content.RootDirectory = "Content";
        }

        protected override void LoadContent()
        {
            batch = new SpriteBatch(GraphicsDevice);
            font = Content.Load<SpriteFont>("Fonts/Debug");
        }

        protected override void Update(GameTime gameTime)
        {
            if (!this.shownMessage)
            {
                try 
                {
                    // The box is only started while no Guide screen is up. If one is up, or the
                    // call throws and the empty catch swallows it, shownMessage stays false and
                    // the attempt repeats on the next frame.
                    if (!Guide.IsVisible)
                    {
                        Guide.BeginShowMessageBox(PlayerIndex.One, errorTitle, errorMessage, errorButtons, 0, MessageBoxIcon.Error,
                            result =>
                            {
                                // A null result (the box was dismissed) or index 0 leads to Exit,
                                // so only an explicit choice of index 1 keeps the game running.
                                int? returnvalue = Guide.EndShowMessageBox(result);
                                // if "view error details", then do it
                                if (returnvalue.HasValue && returnvalue.Value == 1)
                                    displayException = true;
                                else
                                    Exit();
                            }, null);
                        shownMessage = true;
                    }
                }
                catch
                { }
            }
            base.Update(gameTime);
        }

        protected override void Initialize()
        {
            // Reuses the gamer services component held by OpacsGame when there is one;
            // otherwise a new one is added before base.Initialize.
            if (OpacsGame.GamerServices == null)
            {
                Components.Add(new GamerServicesComponent(this));
            }

            base.Initialize();

            if (OpacsGame.GamerServices != null)
            {
                Components.Add(OpacsGame.GamerServices);
            }
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);

            if (displayException)
            {
                // Starts at the top-left of the title-safe area so the text begins inside the
                // visible part of the screen.
                Vector2 position = new Vector2(GraphicsDevice.Viewport.TitleSafeArea.X, GraphicsDevice.Viewport.TitleSafeArea.Y);
                batch.Begin();
                batch.DrawString(font, exception.ToString(), position, Color.White);
                batch.End();
            }
            
            base.Draw(gameTime);
        }
    }
}
