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
            Origin.position = Vector3.zero; // a new world has not shifted its floating origin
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

        // Puts a placeholder model for an entity class into a loaded bundle, under the name its
        // Prefab property gives; build fills the model's root. The next spawn of the class uses it.
        public static void Model(string entityClass, Action<Transform> build)
        {
            string file = Path.Combine(Path.GetTempPath(), "ElreTix_models.unity3d");
            AssetBundle bundle = Array.Find(AssetBundle.GetAllLoadedAssetBundles(), b => b.name == Path.GetFileName(file));
            if (bundle == null)
            {
                File.WriteAllText(file, "");
                bundle = AssetBundle.LoadFromFile(file);
            }
            var root = new GameObject(entityClass);
            root.SetActive(false); // a prefab does not wake; its instance does
            build(root.transform);
            bundle.AddAsset(EntityClass.list[EntityClass.FromString(entityClass)].Properties.GetString("Prefab"), root);
        }

        // Spawns an entity class of Config/ and seats the local player in the given seat.
        public static EntityVehicle SpawnSeated(string entityClass, int seat = 0)
        {
            var v = (EntityVehicle)GameManager.Instance.World.SpawnEntity(entityClass, new Vector3(0f, 1f, 0f));
            Player.StartAttachToEntity(v, seat);
            return v;
        }
    }
}
