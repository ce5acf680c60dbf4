using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElreTix.Tests
{
    // The host's part for the tests: a fresh single-player game with the mod loaded. Harmony
    // patches are process-wide, so the mod's InitMod runs once per test run.
    public static class Host
    {
        private static bool modLoaded;

        // The project root, two folders above this source file.
        public static string ModFolder => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", ".."));

        private static string SourceFile([CallerFilePath] string path = "") => path;

        public static GameManager NewGame(bool client = false)
        {
            GameManager.Stop();
            Engine.Reset();
            Engine.Step(25); // half a second passes between sessions, as in the game
            GameManager gm = client ? GameManager.StartClient(ModFolder) : GameManager.StartSinglePlayer(ModFolder);
            if (!modLoaded)
            {
                modLoaded = true;
                new ModApi().InitMod(ModManager.GetLoadedMods()[0]);
            }
            return gm;
        }

        public static EntityPlayerLocal Player => GameManager.Instance.World.GetPrimaryPlayer();

        // Spawns an entity class of Config/ and seats the local player in the given seat.
        public static EntityVehicle SpawnSeated(string entityClass, int seat = 0)
        {
            var v = (EntityVehicle)GameManager.Instance.World.SpawnEntity(entityClass, new Vector3(0f, 1f, 0f));
            Player.StartAttachToEntity(v, seat);
            return v;
        }
    }
}
