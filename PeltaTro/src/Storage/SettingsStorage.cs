/*
 * Keeps a storage device chosen by the player through the Guide and uses it to read and write the
 * game settings as XML in the game's container. Initialize starts the asynchronous selector, and
 * SelectorCallback stores the chosen device when the selection finishes. Until then device is
 * null, so SaveSettings does nothing and LoadSettings returns the default settings.
 * IsGettingDevice lets callers wait for the selection to end.
 */
using System;
using System.IO;

using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using System.Xml.Serialization;

namespace PeltaTro.Storage
{
    /// <summary>
    /// This is a utility class used by the game to get or save information
    /// from a storage device
    /// </summary>
    public static class SettingsStorage
    {
        /// <summary>
        /// Shared by every method and assigned only in SelectorCallback.
        /// </summary>
        static StorageDevice device;
        static IAsyncResult result;
        static bool isGettingDevice;
        static object asyncObject;

        /// <summary>
        /// Variable to check whether or not the game is getting a storage device
        /// </summary>
        public static bool IsGettingDevice
        {
            get { return isGettingDevice; }
        }

        /// <summary>
        /// This is the callback used after selecting a storage device
        /// </summary>
        /// <param name="result">The result of the get</param>
        public static void SelectorCallback(IAsyncResult result)
        {
            // Cleared before the checks, so even a failed selection ends the waiting state.
            isGettingDevice = false;
            device = Guide.EndShowStorageDeviceSelector(result);

            // A cancelled selection or a disconnected device leaves no device, so the default
            // settings are used.
            if (device == null)
            {
                return;
            }
            if (!device.IsConnected)
            {
                device = null;
            }
        }

        /// <summary>
        /// Initializes the storage devices to get information from
        /// </summary>
        public static void Initialize()
        {
            // The selector is only started when no Guide screen is already showing, and only then
            // is a device awaited.
            if (!Guide.IsVisible)
            {
                isGettingDevice = true;
                result = Guide.BeginShowStorageDeviceSelector(SelectorCallback, asyncObject);
            }
        }

        /// <summary>
        /// Saves the Game settings to a xml file in the specified filename
        /// </summary>
        /// <param name="settings">Game setting variables</param>
        /// <param name="filename">file name of the xml file to write to</param>
        public static void SaveSettings(GameSettings settings, string filename)
        {
            if (device != null)
            {
                StorageContainer container = device.OpenContainer("PeltaTro");
                if (container == null)
                {
                    return;
                }
                string fullpath = Path.Combine(container.Path, filename);

                try
                {
                    // FileMode.Create replaces any existing file, so the whole settings object is
                    // written each time instead of being merged with the old file.
                    using (FileStream stream = File.Open(fullpath, FileMode.Create))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(GameSettings));
                        serializer.Serialize(stream, settings);
                    }
                }
                finally
                {
                    // Disposing in finally releases the container even when serialization throws.
                    container.Dispose();
                }
            }
        }

        /// <summary>
        /// Loads the game settings from an xml file at the specified filename
        /// </summary>
        /// <param name="filename">file name of the xml file to read from</param>
        /// <returns>The game settings object that was loaded or made</returns>
        public static GameSettings LoadSettings(string filename)
        {
            // These defaults are returned when no device has been chosen; with no file, they are
            // also written out. The player has not beaten the game, and both volumes are at full.
            GameSettings settings = new GameSettings();
            settings.HasBeaten = false;
            settings.MusicVolume = 1.0f;
            settings.SoundEffectVolume = 1.0f;
            if (device != null)
            {
                StorageContainer container = device.OpenContainer("PeltaTro");
                string fullpath = Path.Combine(container.Path, filename);

                try
                {
                    if (File.Exists(fullpath))
                    {
                        using (FileStream stream = File.Open(fullpath, FileMode.Open, FileAccess.Read))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(GameSettings));
                            // The deserialized object fully replaces the defaults, so every value
                            // comes from the file.
                            settings = (GameSettings)serializer.Deserialize(stream);
                        }
                    }
                    else
                    {
                        // A missing file is created from the defaults, so the next load finds it.
                        using (FileStream stream = File.Open(fullpath, FileMode.Create))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(GameSettings));
                            serializer.Serialize(stream, settings);
                        }
                    }
                }
                finally
                {
                    container.Dispose();
                }
            }

            return settings;
        }
    }
}
