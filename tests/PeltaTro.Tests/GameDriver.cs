using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using KeyboardPad;
using Microsoft.Xna.Framework;
using Xunit;

namespace PeltaTro.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection
    {
    }

    /// <summary>
    /// Runs the keyboard-pad game frame by frame the way its run loop does (SDL events, then a
    /// tick) and types on its window with xdotool, as a player would.
    /// </summary>
    public sealed class GameDriver : IDisposable
    {
        [DllImport("libSDL2-2.0.so.0")] static extern void SDL_ShowWindow(IntPtr window);

        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly FieldInfo Accumulated = typeof(Microsoft.Xna.Framework.Game).GetField("_accumulatedElapsedTime", Any);

        public KeyboardPadGame Game { get; }
        public string DataHome { get; }

        /// <summary>
        /// Each game keeps its settings in its own folder (dataHome, or a new one).
        /// </summary>
        public GameDriver(bool skipSplash = true, string dataHome = null)
        {
            DataHome = dataHome ?? Directory.CreateTempSubdirectory("peltatro").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Game = new KeyboardPadGame();
            Frames(1);
            SDL_ShowWindow(Game.Window.Handle);
            Frames(5);
            Xdotool("search --sync --pid " + Environment.ProcessId + " windowfocus --sync");
            Frames(5);
            Assert.True(Game.IsActive);
            if (skipSplash)
            {
                Press("z");
                Frames(150);
                Assert.Equal("Zone0Level0", Get(Game, "currentLevel"));
            }
        }

        public bool IsExiting
        {
            get { return HasExited(Game); }
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count && !IsExiting; i++)
                RunFrame(Game);
        }

        /// <summary>
        /// One turn of a game's run loop: its SDL events, then one update and draw, however long
        /// the last frame took to draw.
        /// </summary>
        public static void RunFrame(Microsoft.Xna.Framework.Game game)
        {
            object platform = Get(game, "Platform");
            platform.GetType().GetMethod("SdlRunLoop", Any).Invoke(platform, null);
            Accumulated.SetValue(game, TimeSpan.Zero);
            game.RunOneFrame();
        }

        public static bool HasExited(Microsoft.Xna.Framework.Game game)
        {
            return (int)Get(Get(game, "Platform"), "_isExiting") > 0;
        }

        /// <summary>
        /// Holds an xdotool key name (z, x, c, v, Return, Left…) for a few frames, then lets go.
        /// </summary>
        public void Press(string key, int holdFrames = 4)
        {
            Down(key);
            Frames(holdFrames);
            Up(key);
            Frames(4);
        }

        public void Down(string key)
        {
            Xdotool("keydown " + key);
        }

        public void Up(string key)
        {
            Xdotool("keyup " + key);
        }

        /// <summary>
        /// Puts the player's feet on the floor at a world point and lets it settle.
        /// </summary>
        public void Teleport(float x, float y)
        {
            Game.World.SpawnPlayer(new Vector2(x - 32, y - 53));
            Frames(10);
        }

        public PeltaTro.Components.PlayerComponent Player
        {
            get { return (PeltaTro.Components.PlayerComponent)Get(Game, "player"); }
        }

        public PeltaTro.Components.LevelComponent Level
        {
            get { return (PeltaTro.Components.LevelComponent)Get(Game, "level"); }
        }

        /// <summary>
        /// Walks the chain of levels through their exit boxes: stands in the exit to each next
        /// level and presses X.
        /// </summary>
        public void Travel(params string[] levels)
        {
            foreach (string next in levels)
            {
                // The hub's way on is its Start Game door.
                var box = Level.ExitBoxes.Find(b => b.DestinationLevel == next);
                if (box == null)
                    Teleport(1696, 352);
                else
                    Teleport(box.Bounds.Center.X, box.Bounds.Y + 96);
                Press("x");
                Frames(80);
                Assert.Equal(next, Level.Level.Name);
            }
        }

        public static object Get(object target, string name)
        {
            var type = target as Type ?? target.GetType();
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, Any);
                if (field != null)
                    return field.GetValue(target is Type ? null : target);
                var property = type.GetProperty(name, Any);
                if (property != null)
                    return property.GetValue(target is Type ? null : target);
            }
            throw new MissingMemberException(name);
        }

        public static void Xdotool(string args)
        {
            using var process = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
            process.WaitForExit();
        }

        public void Dispose()
        {
            Game.Dispose();
        }
    }
}
