/*
 * Overlays the game with a pause panel that has two pages. The ability page lists six abilities
 * with their lock state, upgrade badges, a description and the player's root count. The menu page
 * shows control hints. Either shoulder button flips between the pages, up and down move the
 * ability selector with wraparound, and X spends roots through the player service to buy the
 * selected ability's upgrade. All panel art comes from one sprite sheet addressed by the element
 * index constants. B and Back start a half-second exit fade, and the input handlers are removed
 * and the screen exits only once that fade completes.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using PeltaTro;
using PeltaTro.Components;
using OpacsData;
using PeltaTro.Utilities;
using OpacsPhysics;
#endregion
namespace PeltaTro.Screens
{
    /// <summary>
    /// Menu screen provides a function to pause the game
    /// </summary>
    public class PauseScreen : Screen
    {
        #region Variables and Constants

        /// <summary>
        /// Indices into elementSources and elementDestinations. Only the Abilities and Menu entries
        /// are drawn at a destination; the rest are sources drawn into selector boxes or badge
        /// rectangles.
        /// </summary>
        private const int AbilitiesElement = 0;
        private const int MenuElement = 1;
        private const int AbilityPlusElement = 2;
        private const int ElderWingElement = 3;
        private const int GreavesElement = 4;
        private const int InfoboxElement = 5;
        private const int SelectorElement = 6;
        private const int LancerElement = 7;
        private const int OverfloaterElement = 8;
        private const int StormpodElement = 9;
        private const int TopineElement = 10;

        // An array of source rectangles for each of the elements
        Rectangle[] elementSources =
        #region Element Sources
        {
            new Rectangle( 0, 0, 950, 1500 ),
            new Rectangle( 950, 0, 950, 1500 ),
            new Rectangle( 515, 1758, 64, 64 ),
            new Rectangle( 128, 1746, 128, 128 ),
            new Rectangle( 262, 1628, 128, 128 ),
            new Rectangle( 0, 1500, 354, 118 ),
            new Rectangle( 0, 1618, 134, 126 ),
            new Rectangle( 354, 1500, 128, 128 ),
            new Rectangle( 0, 1744, 128, 128 ),
            new Rectangle( 134, 1618, 128, 128 ),
            new Rectangle( 482, 1500, 128, 128 )
        };
        #endregion

        // An array of destination rectangles for each element
        Rectangle[] elementDestinations =
        #region Element Destinations
        {
            new Rectangle( 402, -15, 475, 750 ),
            new Rectangle( 402, -15, 475, 750 ),
            new Rectangle( 256, 1756, 71, 70 ),
            new Rectangle( 128, 1746, 128, 128 ),
            new Rectangle( 262, 1628, 128, 128 ),
            new Rectangle( 0, 1500, 354, 118 ),
            new Rectangle( 0, 1618, 134, 126 ),
            new Rectangle( 354, 1500, 128, 128 ),
            new Rectangle( 0, 1744, 128, 128 ),
            new Rectangle( 134, 1618, 128, 128 ),
            new Rectangle( 482, 1500, 128, 128 )
        };
        #endregion

        // An array of selection boxes for the items
        Rectangle[] selector =
        #region Selector
        {
            new Rectangle( 522, 159, 64, 59 ),
            new Rectangle( 522, 226, 64, 59 ),
            new Rectangle( 522, 293, 64, 59 ),
            new Rectangle( 522, 360, 64, 59 ),
            new Rectangle( 522, 427, 64, 59 ),
            new Rectangle( 522, 494, 64, 59 )
        };
        #endregion

        // Positions of different text
        Vector2 rootPosition = new Vector2( 639, 582 );
        /// <summary>
        /// The item name is centred on this point. The description is centred horizontally on the
        /// same x of 685 just below it, so the two line up.
        /// </summary>
        Vector2 itemNamePosition = new Vector2( 685, 200 );
        Vector2 itemDescriptionPosition = new Vector2( 685, 230 );
        #endregion

        #region Content
        SpriteFont font, titleFont;
        /// <summary>
        /// elements is the sprite sheet that every element rectangle refers to. controller supplies
        /// button icons, cut out by literal source rectangles in Draw.
        /// </summary>
        Texture2D elements, black, controller;
        #endregion

        #region Components
        TransitionManager transition;
        IInputService input;
        IPlayerService player;
        #endregion

        #region Sounds
        /// <summary>
        /// scroll plays on selector moves, win on a purchase and fail on a refused purchase.
        /// </summary>
        SoundEffect scroll, win, fail;
        #endregion

        /// <summary>
        /// Index into selector, kept in 0..5. It is also the case value for the description and
        /// purchase switches, and it keeps its value while the menu page is shown.
        /// </summary>
        int selectedItem = 0;
        /// <summary>
        /// While true, Draw shows the menu page, and the up, down and X handlers return without
        /// doing anything.
        /// </summary>
        bool isMenu = false;

        /// <summary>
        /// Binds seven input events. Each of them must be unbound again in
        /// Transition_TransitionComplete, so any new binding needs a matching removal there.
        /// </summary>
        public override void Initialize( OpacsGame game )
        {
            base.Initialize( game );

            // Transition
            transition = new TransitionManager( );
            // The enter and exit fades each take half a second. Draw uses transition.Position as
            // the alpha for everything it draws.
            transition.EnterDuration = TimeSpan.FromSeconds( 0.5f );
            transition.ExitDuration = TimeSpan.FromSeconds( 0.5f );
            transition.TransitionComplete += new EventHandler<TransitionEventArgs>( Transition_TransitionComplete );

            // Make sure we have an input service
            input = (IInputService)game.Services.GetService( typeof( IInputService ) );
            // Both services are checked before any handler is bound, so a missing one fails here
            // rather than on the first button press.
            if ( input == null )
                throw new InvalidOperationException( "Input component must be initialized and added to the game services" );

            // Make sure we have an player service
            player = (IPlayerService)game.Services.GetService( typeof( IPlayerService ) );
            if ( player == null )
                throw new InvalidOperationException( "Player component must be initialized and added to the game services" );

            // Bind to input events
            input.BPressed += new EventHandler( Input_BPressed );
            input.XPressed += new EventHandler( Input_XPressed );
            input.BackPressed += new EventHandler( Input_BackPressed );
            input.PushUp += new EventHandler( Input_PushUp );
            input.PushDown += new EventHandler( Input_PushDown );
            input.LeftShoulderPressed += new EventHandler( Input_LeftShoulderPressed );
            input.RightShoulderPressed += new EventHandler( Input_RightShoulderPressed );

        }

        public override void LoadContent( )
        {
            font = content.Load<SpriteFont>( "Content/Fonts/LabelFont" );
            titleFont = content.Load<SpriteFont>( "Content/Fonts/MenuFont" );
            black = content.Load<Texture2D>( "Content/Textures/Black" );

            elements = content.Load<Texture2D>( "Content/Textures/InventoryScreen" );

            scroll = content.Load<SoundEffect>( "Content/Audio/MenuScroll" );
            win = content.Load<SoundEffect>( "Content/Audio/UiYes" );
            fail = content.Load<SoundEffect>( "Content/Audio/UiNo" );
            controller = content.Load<Texture2D>( "Content/Textures/Controller" );
        }

        public override void Draw( GameTime gameTime )
        {
            Color transitionWhite = new Color( Color.White, transition.Position );
            Color transitionBlack = new Color( Color.Black, transition.Position );

            // The backdrop dims the game behind the panel, reaching at most half opacity as the
            // transition completes.
            game.SpriteBatch.Draw( black, game.ScreenRectangle, new Color( Color.White, transition.Position * 0.5f) );

            // The menu page draws only its panel and hints, then returns, so none of the ability
            // drawing or description text below runs.
            if( isMenu )
            {
                game.SpriteBatch.Draw( elements, elementDestinations[MenuElement], elementSources[MenuElement], transitionWhite );
                game.SpriteBatch.Draw( controller, new Rectangle( 698, 200, 59, 25 ), new Rectangle( 0, 91, 215, 90 ), transitionWhite );
                game.SpriteBatch.Draw( controller, new Rectangle( 538, 200, 59, 25 ), new Rectangle( 0, 0, 215, 90 ), transitionWhite );

                game.SpriteBatch.DrawString( font, "Next Page", new Vector2( 603, 200 ), transitionBlack, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 0 );

                game.SpriteBatch.Draw( controller, new Rectangle( 552, 247, 42, 40 ), new Rectangle( 239, 263, 85, 80 ), transitionWhite );
                game.SpriteBatch.DrawString( font, "Quit Game", new Vector2( 615, 260 ), transitionBlack, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 0 );

                game.SpriteBatch.Draw( controller, new Rectangle( 555, 317, 40, 40 ), new Rectangle( 323, 265, 80, 80 ), transitionWhite );
                game.SpriteBatch.DrawString( font, "Resume Game", new Vector2( 615, 320 ), transitionBlack, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 0 );
                return;
            }

            // The ability panel is drawn before the selector and icons so that they appear on top
            // of it.
            game.SpriteBatch.Draw( elements, elementDestinations[AbilitiesElement], elementSources[AbilitiesElement], transitionWhite );

            // Draw the selector
            game.SpriteBatch.Draw( elements, selector[selectedItem], elementSources[SelectorElement], transitionWhite );

            // See what the user has

            // Set up rectangles to be black and white
            Rectangle overLock = elementSources[OverfloaterElement];
            // Rectangle is a struct, so these locals are copies, and the X shifts below never
            // alter elementSources.
            Rectangle wingLock = elementSources[ElderWingElement];
            Rectangle stormLock = elementSources[StormpodElement];
            Rectangle lancerLock = elementSources[LancerElement];
            Rectangle greavesLock = elementSources[GreavesElement];
            Rectangle topineLock = elementSources[TopineElement];

            game.SpriteBatch.Draw( controller, new Rectangle( 598, 440, 32, 32 ), new Rectangle( 327, 187, 78, 78 ), transitionWhite );
            game.SpriteBatch.DrawString( font, "Upgrade", new Vector2( 662, 440 ), transitionBlack, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 0 );

            game.SpriteBatch.Draw( controller, new Rectangle( 708, 485, 59, 25 ), new Rectangle( 0, 91, 215, 90 ), transitionWhite );
            game.SpriteBatch.Draw( controller, new Rectangle( 598, 485, 59, 25 ), new Rectangle( 0, 0, 215, 90 ), transitionWhite );
            game.SpriteBatch.DrawString( font, "Next\nPage", new Vector2( 662, 477 ), transitionBlack, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 0 );


            // A missing base ability moves the icon's source 256 pixels right in the sheet, to the
            // locked variant. For example, the Overfloater source X goes from 0 to 256.
            if( ( player.Abilities & Ability.FloatAbility ) == 0 ) overLock.X += 256;
            if( ( player.Abilities & Ability.WingAbility ) == 0 ) wingLock.X += 256;
            if( ( player.Abilities & Ability.AttackAbility ) == 0 ) stormLock.X += 256;
            if( ( player.Abilities & Ability.WallAbility ) == 0 ) lancerLock.X += 256;
            if( ( player.Abilities & Ability.DoubleJumpAbility ) == 0 ) greavesLock.X += 256;
            if( ( player.Abilities & Ability.DashAbility ) == 0 ) topineLock.X += 256;

            // Now draw everything
            game.SpriteBatch.Draw( elements, selector[0], overLock, transitionWhite );
            // An upgraded ability gets a 32 by 32 plus badge in the top-right of its 64-pixel-wide
            // box. For the first box that spans x 554 to 586.
            if(  ( player.Abilities & Ability.FloatAbilityUp ) != 0 ) game.SpriteBatch.Draw( elements, new Rectangle( selector[0].X + 32, selector[0].Y, 32, 32 ), elementSources[AbilityPlusElement], transitionWhite );

            game.SpriteBatch.Draw( elements, selector[1], wingLock, transitionWhite );
            if(  ( player.Abilities & Ability.WingAbilityUp ) != 0 ) game.SpriteBatch.Draw( elements, new Rectangle( selector[1].X + 32, selector[1].Y, 32, 32 ), elementSources[AbilityPlusElement], transitionWhite );

            game.SpriteBatch.Draw( elements, selector[2], stormLock, transitionWhite );
            if(  ( player.Abilities & Ability.AttackAbilityUp ) != 0 )game.SpriteBatch.Draw( elements, new Rectangle( selector[2].X + 32, selector[2].Y, 32, 32 ), elementSources[AbilityPlusElement], transitionWhite );

            game.SpriteBatch.Draw( elements, selector[3], lancerLock, transitionWhite );
            if(  ( player.Abilities & Ability.WallAbilityUp ) != 0 ) game.SpriteBatch.Draw( elements, new Rectangle( selector[3].X + 32, selector[3].Y, 32, 32 ), elementSources[AbilityPlusElement], transitionWhite );

            game.SpriteBatch.Draw( elements, selector[4], greavesLock, transitionWhite );
            if(  ( player.Abilities & Ability.DoubleJumpAbilityUp ) != 0 ) game.SpriteBatch.Draw( elements, new Rectangle( selector[4].X + 32, selector[4].Y, 32, 32 ), elementSources[AbilityPlusElement], transitionWhite );

            game.SpriteBatch.Draw( elements, selector[5], topineLock, transitionWhite );
            if(  ( player.Abilities & Ability.DashAbilityUp ) != 0 ) game.SpriteBatch.Draw( elements, new Rectangle( selector[5].X + 32, selector[5].Y, 32, 32 ), elementSources[AbilityPlusElement], transitionWhite );


            // The name and description stay empty only if selectedItem falls outside 0..5, which
            // the push handlers prevent.
            string itemName = "";
            string itemDescription = "";

            // The costs written in these descriptions repeat the ones enforced in Input_XPressed,
            // so the two must be changed together.
            switch( selectedItem )
            {
                case 0:
                    {
                        itemName = "Overfloater";
                        itemDescription = "This treasure allows \nOpac to survey \nhis surroundings better \n(use right joystick). \nUpgrading this ability \nincreases the panning \ndistance even further.  \n\nUPGRADE: 10 Roots";
                    } break;
                case 1:
                    {
                        itemName = "Elder's Wing";
                        itemDescription = "This ancient armor\ngrants Opac the  \nability to glide \nthrough the air. \nUpgrading this ability  \nallows for slower \ndecent while gliding  \n(use either trigger). \n\nUPGRADE: 12 Roots";
                    } break;

                case 2:
                    {
                        itemName = "Stormpod";
                        itemDescription = "A rare plant that \nreleases a burst\nof energy, destroying \ncertain structures\n(use Y button).  \nUpgrading this ability \nincreases the radius.\n\nUPGRADE: 8 Roots";
                    } break;
                case 3:
                    {
                        itemName = "Lancer Bloom";
                        itemDescription = "This coveted flower \nholds pollen that \ngrants Opac the  \nability to stick to \nvertical surfaces.\n(use either trigger).\nThe upgraded ability \nallows Opac to climb \nup walls. \n\nUPGRADE: 14 Roots";
                    } break;
                case 4:
                    {
                        itemName = "Aero Greaves";
                        itemDescription = "Another relic from the\nElders, these greaves \nallow Opac to jump \nonce while in mid air.  \nUpgrading this ability \nallows for a higher \nsecond jump. \n\nUPGRADE: 6 Roots";
                    } break;
                case 5:
                    {
                        itemName = "Topine Tea";
                        itemDescription = "This drink grants\nOpac a burst of\nspeed when near\nTopine Shrubs.\nUpgrading allows for \nan even faster burst.\n\nUPGRADE: 4 Roots";
                    } break;
            }

            // The name is centred on its position in both axes. The description is centred only
            // horizontally, so its lines grow downward from the top.
            Vector2 nameOrigin = titleFont.MeasureString( itemName ) / 2;
            Vector2 descriptionOrigin = new Vector2( font.MeasureString( itemDescription ).X / 2, 0 );
            Color titleBlack = new Color( Color.Black, transition.Position );
            Color titleWhite = new Color( Color.ForestGreen, transition.Position );

            game.SpriteBatch.DrawString( titleFont, itemName, itemNamePosition, titleBlack, 0, nameOrigin, 0.65f, SpriteEffects.None, 0 );
            // Adding 2 to the origin moves the second copy 2 × 0.65 = 1.3 pixels up and left, so
            // the black pass shows as a drop shadow under the forest-green title.
            nameOrigin -= new Vector2( -2.0f, -2.0f );
            game.SpriteBatch.DrawString( titleFont, itemName, itemNamePosition, titleWhite, 0.0f, nameOrigin, 0.65f, SpriteEffects.None, 0 );

            game.SpriteBatch.DrawString( font, itemDescription, itemDescriptionPosition, new Color( Color.Black, transition.Position ), 0, descriptionOrigin, 0.7f, SpriteEffects.None, 0 );

            // The player's current root count, shown so that it can be compared with the upgrade
            // costs in the description.
            game.SpriteBatch.DrawString( font, string.Format( "x {0}", player.RootCount ), rootPosition, new Color( Color.Black, transition.Position ) );
        }

        public override void Update( GameTime gameTime )
        {
            // Only the fade advances here; every other state change happens in the input handlers.
            transition.Update( gameTime );
        }

        void Transition_TransitionComplete( object sender, TransitionEventArgs e )
        {
            // Enter completions are ignored. Unbinding before Exit stops the shared input service
            // from calling into the closed screen, and new delegates match the bound ones because
            // delegate equality compares target and method.
            if( e.Mode == TransitionManager.TransitionMode.Exit )
            {
                // Unbind to input events
                input.BPressed -= new EventHandler( Input_BPressed );
                input.XPressed -= new EventHandler( Input_XPressed );
                input.BackPressed -= new EventHandler( Input_BackPressed );
                input.PushUp -= new EventHandler( Input_PushUp );
                input.PushDown -= new EventHandler( Input_PushDown );
                input.LeftShoulderPressed -= new EventHandler( Input_LeftShoulderPressed );
                input.RightShoulderPressed -= new EventHandler( Input_RightShoulderPressed );
                Exit( );
            }
        }

        void Input_RightShoulderPressed( object sender, EventArgs e )
        {
            // Both shoulder buttons simply toggle, so either one switches pages in both
            // directions.
            isMenu = !isMenu;
        }

        void Input_LeftShoulderPressed( object sender, EventArgs e )
        {
            isMenu = !isMenu;
        }

        void Input_PushDown( object sender, EventArgs e )
        {
            if( isMenu ) return;

            // Moves down, wrapping 5 to 0, and plays the scroll sound at half the sound-effect
            // volume.
            selectedItem++;
            if( selectedItem > 5 ) selectedItem = 0;
            scroll.Play( game.GameSettings.SoundEffectVolume * 0.5f, 0, 0 );
        }

        void Input_PushUp( object sender, EventArgs e )
        {
            if( isMenu ) return;

            // Moves up, wrapping 0 to 5.
            selectedItem--;
            if( selectedItem < 0 ) selectedItem = 5;
            scroll.Play( game.GameSettings.SoundEffectVolume * 0.5f, 0, 0 );
        }

        void Input_XPressed( object sender, EventArgs e )
        {
            // Purchases are possible only from the ability page.
            if( isMenu ) return;

            bool upgrade = false;
            int buyCost = 0;

            switch( selectedItem )
            {
                case 0:
                    {
                        // A purchase needs the base ability, no existing upgrade and enough roots.
                        // For example, with 11 roots the Overfloater upgrade costs 10 and leaves
                        // 1. A second press then fails because FloatAbilityUp is already set.
                        if( ( player.Abilities & Ability.FloatAbility ) != 0 && ( player.Abilities & Ability.FloatAbilityUp ) == 0 && player.RootCount >= 10 )
                        {
                            player.Abilities |= Ability.FloatAbilityUp;
                            buyCost = 10;
                            upgrade = true;
                        }
                    } break;

                case 1:
                    {
                        if( ( player.Abilities & Ability.WingAbility ) != 0 && ( player.Abilities & Ability.WingAbilityUp ) == 0 && player.RootCount >= 12 )
                        {
                            player.Abilities |= Ability.WingAbilityUp;
                            buyCost = 12;
                            upgrade = true;
                        }
                    } break;

                case 2:
                    {
                        if( ( player.Abilities & Ability.AttackAbility ) != 0 && ( player.Abilities & Ability.AttackAbilityUp ) == 0 && player.RootCount >= 8 )
                        {
                            player.Abilities |= Ability.AttackAbilityUp;
                            buyCost = 8;
                            upgrade = true;
                        }
                    } break;

                case 3:
                    {
                        if( ( player.Abilities & Ability.WallAbility ) != 0 && ( player.Abilities & Ability.WallAbilityUp ) == 0 && player.RootCount >= 14 )
                        {
                            player.Abilities |= Ability.WallAbilityUp;
                            buyCost = 14;
                            upgrade = true;
                        }
                    } break;

                case 4:
                    {
                        if( ( player.Abilities & Ability.DoubleJumpAbility ) != 0 && ( player.Abilities & Ability.DoubleJumpAbilityUp ) == 0 && player.RootCount >= 6 )
                        {
                            player.Abilities |= Ability.DoubleJumpAbilityUp;
                            buyCost = 6;
                            upgrade = true;
                        }
                    } break;

                case 5:
                    {
                        if( ( player.Abilities & Ability.DashAbility ) != 0 && ( player.Abilities & Ability.DashAbilityUp ) == 0 && player.RootCount >= 4 )
                        {
                            player.Abilities |= Ability.DashAbilityUp;
                            buyCost = 4;
                            upgrade = true;
                        }
                    } break;
            }

            // Roots are deducted only when a purchase succeeds. A refused purchase changes nothing
            // and plays the fail sound at one-eighth of the sound-effect volume.
            if( upgrade )
            {
                win.Play( game.GameSettings.SoundEffectVolume, 0, 0 );
                player.RootCount -= buyCost;
            }
            else fail.Play( game.GameSettings.SoundEffectVolume * 0.125f, 0, 0 );
        }

        void Input_BackPressed( object sender, EventArgs e )
        {
            // Unlike B, Back calls the game's EndGame before starting the same exit fade.
            game.EndGame( );
            transition.Exit( );
        }

        void Input_BPressed( object sender, EventArgs e )
        {
            // Only starts the fade. The screen closes once Transition_TransitionComplete receives
            // the Exit mode.
            transition.Exit( );
        }
    }
}
