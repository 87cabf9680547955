/*
 * Runs a marketplace purchase as a small state machine driven by Update. Purchase only raises a
 * flag. Each Update with an active player either keeps the sign-in guide open or, once that player
 * is signed in to Live, opens the marketplace and clears the flag. The SignedIn handler,
 * subscribed in Initialize, ends the signing-in phase.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework;

namespace PeltaTro.Components
{
    public class PurchaserComponent : GameComponent
    {
        /// <summary>
        /// While set, Update reopens the sign-in guide each time it closes and holds back the
        /// purchase until some gamer signs in.
        /// </summary>
        bool isSigningIn;
        bool isPurchasing;

        IInputService input;

        public PurchaserComponent(Game game) : base(game){}
        public void Purchase() { isPurchasing = true; }

        public override void Initialize()
        {
            // The input service must be registered before this runs, because Update reads it every
            // frame.
            if ((input = Game.Services.GetService(typeof(IInputService)) as IInputService) == null)
                throw new NullReferenceException("Add input to services before initializing purchaser");

            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);

            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            // Must have a player to read the trigger from!
            if (input.ActivePlayerIndex.HasValue)
            {
                // Delay purchase until signed in
                if (isSigningIn && !Guide.IsVisible)
                    Guide.ShowSignIn(1, true);

                // Begin purchase attempt
                if (isPurchasing && !isSigningIn)
                {
                    // Autosignin if no players signed in (for guests)
                    if (Gamer.SignedInGamers.Count == 0)
                    {
                        isSigningIn = true;
                    }
                    else
                    {
                        // Looked up by the active player's index, so a gamer signed in on another
                        // controller does not count.
                        SignedInGamer gamer = Gamer.SignedInGamers[input.ActivePlayerIndex.Value];

                        // If the player is not signed in to Live make signin dialog appear
                        if (gamer == null || gamer.IsSignedInToLive == false)
                        {
                            isSigningIn = true;
                        }
                        else if (!Guide.IsVisible)
                        {
                            Guide.ShowMarketplace(input.ActivePlayerIndex.Value);
                            // Cleared only after the marketplace is shown; if the guide is already
                            // visible, the attempt repeats on the next Update.
                            isPurchasing = false;
                        }
                    }
                }
            }

            base.Update(gameTime);
        }

        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            // Any gamer signing in clears this, not only the active player; Update then checks
            // that player again and may set it back.
            isSigningIn = false;
        }
    }
}
