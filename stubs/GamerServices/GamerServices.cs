/*
 * Stand-in for Xbox LIVE's Microsoft.Xna.Framework.GamerServices, which MonoGame does not have:
 * only the members the game calls. Sign-in signs one local profile in at PlayerIndex.One; there is
 * no marketplace here, so the game stays in trial mode; message boxes hand on to MonoGame's
 * MessageBox; the storage device selector picks this machine's disk at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { None, Error, Warning, Alert }

    public enum GamerPresenceMode { None, AtMenu, Paused, Level, LookingForGames, WonTheGame }

    public static class Guide
    {
        /// <summary>
        /// The game is unpaid here and nothing in the game can change that.
        /// </summary>
        private static bool isTrialMode = true;

        public static bool IsTrialMode
        {
            get { return isTrialMode; }
        }

        /// <summary>
        /// Kept for the game's call; the trial state does not depend on it.
        /// </summary>
        public static bool SimulateTrialMode { get; set; }

        public static bool IsVisible { get; private set; }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            Gamer.SignedInGamers.SignIn(PlayerIndex.One);
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("The marketplace is not available here; the game stays in trial mode.");
        }

        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text,
            IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            IsVisible = true;
            Task<int?> task = Input.MessageBox.Show(title, text, buttons);
            task.ContinueWith(t =>
            {
                IsVisible = false;
                if (callback != null)
                    callback(t);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return ((Task<int?>)result).Result;
        }

        public static IAsyncResult BeginShowStorageDeviceSelector(AsyncCallback callback, object state)
        {
            Task<StorageDevice> task = Task.FromResult(new StorageDevice());
            if (callback != null)
                callback(task);
            return task;
        }

        public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result)
        {
            return ((Task<StorageDevice>)result).Result;
        }
    }

    public class GamerPresence
    {
        public GamerPresenceMode PresenceMode { get; set; }
        public int PresenceValue { get; set; }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedInGamer
    {
        internal SignedInGamer(PlayerIndex playerIndex)
        {
            PlayerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex { get; private set; }
        public GamerPresence Presence { get; } = new GamerPresence();

        /// <summary>
        /// The local profile counts as signed in, so the purchase goes on to the marketplace.
        /// </summary>
        public bool IsSignedInToLive
        {
            get { return true; }
        }

        public static event EventHandler<SignedInEventArgs> SignedIn;

        internal static void RaiseSignedIn(SignedInGamer gamer)
        {
            if (SignedIn != null)
                SignedIn(null, new SignedInEventArgs(gamer));
        }
    }

    public class SignedInGamerCollection
    {
        private readonly Dictionary<PlayerIndex, SignedInGamer> gamers = new Dictionary<PlayerIndex, SignedInGamer>();

        public int Count
        {
            get { return gamers.Count; }
        }

        public SignedInGamer this[PlayerIndex index]
        {
            get { return gamers.TryGetValue(index, out SignedInGamer gamer) ? gamer : null; }
        }

        internal void SignIn(PlayerIndex index)
        {
            if (!gamers.ContainsKey(index))
                gamers[index] = new SignedInGamer(index);
            SignedInGamer.RaiseSignedIn(gamers[index]);
        }
    }

    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();
    }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
        }
    }
}

namespace Microsoft.Xna.Framework.Storage
{
    /// <summary>
    /// This machine's disk.
    /// </summary>
    public class StorageDevice
    {
        public bool IsConnected
        {
            get { return true; }
        }

        public StorageContainer OpenContainer(string titleName)
        {
            return new StorageContainer(titleName);
        }
    }

    /// <summary>
    /// A folder named after the title under the user's local application data.
    /// </summary>
    public class StorageContainer : IDisposable
    {
        internal StorageContainer(string titleName)
        {
            Path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                titleName);
            System.IO.Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public void Dispose()
        {
        }
    }
}
