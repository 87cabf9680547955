/*
 * Shows a gallery of seven pages: page 0 renders an animated skinned 3D model, and pages 1 to 6
 * each draw one concept-art texture with a caption. LoadContent must run before Initialize,
 * because Initialize reads the loaded model's Tag to build the animation player. Each frame,
 * Update advances the fade transition and the animation, and Draw picks the page from
 * currentSelection. Directional input steps through the pages with wraparound, and B starts the
 * exit fade. Only when that fade finishes are the input handlers detached and the screen closed.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using OpacsData;
using PeltaTro.Components;
using PeltaTro.Utilities;
using OpacsPhysics;
using System;
#endregion

namespace PeltaTro.Screens
{
    /// <summary>
    /// Extras screen shows concept art and an animated 3D model
    /// </summary>
    public class ExtrasScreen : Screen
    {
        #region Content

        /// <summary>
        /// In Draw, opacConcept and mayaConcept are stretched into fixed rectangles, while the
        /// other four are drawn at their native size from a top-left position.
        /// </summary>
        Texture2D opacConcept, mayaConcept, mayaFullConcept, vosConcept, macabreConcept, macabreFullConcept;

        // 3D Models
        AnimationPlayer animationPlayer;
        /// <summary>
        /// Skinned model shown on page 0. Its Tag must hold SkinningData or Initialize throws.
        /// </summary>
        Model opacSentir;
        /// <summary>
        /// View and projection are built once in Initialize. The world matrix is rebuilt in every
        /// Update and handed to the animation player, not to the effects.
        /// </summary>
        Matrix projection;
        Matrix view;
        Matrix world;

        // Font
        SpriteFont menuFont, statsFont;
        #endregion

        /// <summary>
        /// Page index, kept in 0..6 by the input handlers. Each value matches one case in Draw.
        /// </summary>
        int currentSelection = 0;

        // Components
        IInputService input;
        /// <summary>
        /// Supplies the fade alpha used by every colour in Draw and raises TransitionComplete when
        /// a fade ends.
        /// </summary>
        TransitionManager transition;

        /// <summary>
        /// Depends on LoadContent having already loaded opacSentir. The handlers attached here stay
        /// on the shared input service until the exit transition completes.
        /// </summary>
        public override void Initialize( OpacsGame game )
        {
            base.Initialize( game );

            // Make sure we have an input service
            input = ( IInputService )this.game.Services.GetService( typeof( IInputService ) );
            // A missing input service is reported before any handler is attached, so a failed
            // Initialize leaves nothing bound.
            if( input == null )
                throw new NullReferenceException( "input" );

            // Transition
            transition = new TransitionManager( );
            // The screen closes only from this callback, after the exit fade has fully played.
            transition.TransitionComplete += new EventHandler<TransitionEventArgs>( Transition_TransitionComplete );

            // Bind to input events
            input.BPressed += new EventHandler( Input_BPressed );
            input.PushDown += new EventHandler( Input_PushDown );
            input.PushUp += new EventHandler( Input_PushUp );
            input.PushRight += new EventHandler( Input_PushRight );
            input.PushLeft += new EventHandler( Input_PushLeft );

            // load a skinning data object for the player character's Model.
            SkinningData skinningData = opacSentir.Tag as SkinningData;
            // Without skinning data there are no bones or clips to animate, so the screen refuses
            // to start rather than fail later in Update or Draw.
            if( skinningData == null )
                throw new InvalidOperationException
                    ( "This model does not contain a SkinningData tag." );

            // We need to compute our own projection matrix since we're
            // using a custom aspect ratio.
            projection = Matrix.CreatePerspectiveFieldOfView( MathHelper.ToRadians( 45.0f ),
                this.game.GraphicsDevice.Viewport.AspectRatio, 0.001f, 10000.0f );

            // The camera sits 45 units along +Z looking at the origin. Together with the 0.001
            // near plane and 10000 far plane, this gives a very wide depth range.
            view = Matrix.CreateLookAt( new Vector3( 0, 0, 45 ),
                Vector3.Zero, Vector3.Up );

            // Placeholder only; the first Update replaces it.
            world = Matrix.Identity;

            // start the player character with the "Take 001" animation.
            animationPlayer = new AnimationPlayer( skinningData );
            // The clip is looked up by its exported name, so the model asset must contain a clip
            // with exactly this key.
            AnimationClip clip = skinningData.AnimationClips["Take 001"];
            animationPlayer.StartClip( clip );
        }

        public override void LoadContent( )
        {
            opacSentir = content.Load<Model>( "Content/ThreeD/Quan01" );

            opacConcept = content.Load<Texture2D>( "Content/Textures/OpacConcept" );
            mayaConcept = content.Load<Texture2D>( "Content/Textures/MayaConcept" );
            mayaFullConcept = content.Load<Texture2D>( "Content/Textures/MayaFullConcept" );
            vosConcept = content.Load<Texture2D>( "Content/Textures/VosConcept" );
            macabreConcept = content.Load<Texture2D>( "Content/Textures/MacabreConcept" );
            macabreFullConcept = content.Load<Texture2D>( "Content/Textures/MacabreFullConcept" );

            menuFont = content.Load<SpriteFont>( "Content/Fonts/MenuFont" );
            statsFont = content.Load<SpriteFont>( "Content/Fonts/LabelFont" );
        }

        public override void Update( GameTime gameTime )
        {
            transition.Update( gameTime );

            // Rebuilt every frame, although the result is constant. With XNA's row-vector order
            // the model is first moved 10 units down, then turned 0.25 rad (about 14 degrees)
            // about Y. The trailing zero translation changes nothing.
            world = Matrix.CreateTranslation( new Vector3( 0, -10, 0 ) ) *
                Matrix.CreateRotationY( .25f ) *
                Matrix.CreateTranslation( new Vector3( 0, 0, 0 ) );

            // Passing world as the root transform bakes the placement into the skin matrices read
            // in Draw. That is why Draw sets no World parameter on the effects.
            animationPlayer.Update( gameTime.ElapsedGameTime, true, world );
        }

        public override void Draw( GameTime gameTime )
        {
            // Both colours carry the transition alpha, so art and captions fade in and out
            // together.
            Color transitionYellow = new Color( Color.Yellow, transition.Alpha );
            Color transitionWhite = new Color( Color.White, transition.Alpha );

            // Every page draws its caption at y 598, with an x chosen per caption so that longer
            // text starts further left.
            switch( currentSelection )
            {
                case 0:
                    {
                        game.SpriteBatch.DrawString( menuFont, "Opac Sentir 3D Model", new Vector2( 400, 598 ), transitionYellow );

                        if( opacSentir != null )
                        {
                            // SpriteBatch turns depth testing off when it begins, so the default
                            // depth state is restored here so the model's own triangles hide each
                            // other correctly.
                            game.GraphicsDevice.BlendState = BlendState.AlphaBlend;
                            game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                            // draw the model
                            Matrix[] bones = animationPlayer.GetSkinTransforms();
                            foreach( ModelMesh mesh in opacSentir.Meshes )
                            {
                                foreach( Effect effect in mesh.Effects )
                                {
                                    // Every effect of every mesh receives the same bone palette
                                    // and camera. The model's effects must therefore expose
                                    // parameters named Bones, View and Projection.
                                    effect.Parameters["Bones"].SetValue( bones );
                                    effect.Parameters["View"].SetValue( view );
                                    effect.Parameters["Projection"].SetValue( projection );
                                }
                                mesh.Draw();
                            }
                        }
                    } break;
                case 1:
                    {
                        game.SpriteBatch.Draw( opacConcept, new Rectangle( 380, 72, 480, 450 ), transitionWhite );
                        game.SpriteBatch.DrawString( menuFont, "Opac Sentir Concept Art", new Vector2( 365, 598 ), transitionYellow ); ;
                    } break;
                case 2:
                    {
                        game.SpriteBatch.Draw( mayaConcept, new Rectangle( 380, 72, 480, 508 ), transitionWhite );
                        game.SpriteBatch.DrawString( menuFont, "Maya Tempra Concept Art", new Vector2( 355, 598 ), transitionYellow );
                    } break;
                case 3:
                    {
                        game.SpriteBatch.Draw( vosConcept, new Vector2( 470, 72 ), transitionWhite );
                        game.SpriteBatch.DrawString( menuFont, "Vos Spectral Concept Art", new Vector2( 350, 598 ), transitionYellow );
                    } break;
                case 4:
                    {
                        game.SpriteBatch.Draw( macabreConcept, new Vector2( 410, 72 ), transitionWhite );
                        game.SpriteBatch.DrawString( menuFont, "Macabre Concept Art", new Vector2( 400, 598 ), transitionYellow );
                    } break;
                case 5:
                    {
                        game.SpriteBatch.Draw( mayaFullConcept, new Vector2( 310, 72 ), transitionWhite );
                        game.SpriteBatch.DrawString( menuFont, "Maya Tempra Full Concept Art", new Vector2( 315, 598 ), transitionYellow );
                    } break;
                case 6:
                    {
                        game.SpriteBatch.Draw( macabreFullConcept, new Vector2( 420, 72 ), transitionWhite );
                        game.SpriteBatch.DrawString( menuFont, "Macabre Full Concept Art", new Vector2( 355, 598 ), transitionYellow );
                    } break;
            }

        }

        void Input_PushUp( object sender, EventArgs e )
        {
            // Up and Left both step back: from 0 the index becomes -1, which wraps to 6.
            currentSelection--;
            if( currentSelection < 0 ) currentSelection = 6;
        }

        void Input_PushDown( object sender, EventArgs e )
        {
            // Down and Right both step forward: from 6 the index becomes 7, which wraps to 0.
            currentSelection++;
            if( currentSelection > 6 ) currentSelection = 0;
        }

        void Input_PushLeft( object sender, EventArgs e )
        {
            currentSelection--;
            if( currentSelection < 0 ) currentSelection = 6;
        }

        void Input_PushRight( object sender, EventArgs e )
        {
            currentSelection++;
            if( currentSelection > 6 ) currentSelection = 0;
        }

        void Input_BPressed( object sender, EventArgs e )
        {
            // Only starts the fade. Handlers stay bound and the screen stays open until
            // Transition_TransitionComplete sees the Exit mode.
            transition.Exit( );
        }

        void Transition_TransitionComplete( object sender, TransitionEventArgs e )
        {
            // Completions of the enter fade are ignored. Handlers are removed before Exit so the
            // shared input service stops calling into this screen. A freshly created delegate
            // matches the one that was added because delegate equality compares target and method.
            if( e.Mode == TransitionManager.TransitionMode.Exit )
            {
                input.BPressed -= new EventHandler( Input_BPressed );
                input.PushDown -= new EventHandler( Input_PushDown );
                input.PushUp -= new EventHandler( Input_PushUp );
                input.PushRight -= new EventHandler( Input_PushRight );
                input.PushLeft -= new EventHandler( Input_PushLeft );
                Exit( );
            }
        }
    }
}
