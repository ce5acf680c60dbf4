// The host's part: starts the stand-in game as a single-player host with a local player, loads the
// mod, spawns the entity class named on the command line, seats the player, holds the keys named on
// the command line for the frames asked and prints what happened.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        // The entity class and frame count are required. A bad command line exits with 2, and
        // later failures exit with 1.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: dotnet run --project example -- <entity class> <frames> [keys...]");
            return 2;
        }
        // Walks up from the output folder to the first folder holding ModInfo.xml. TrimEnd makes
        // GetDirectoryName return the parent, and above the root it returns null, which ends the
        // loop.
        string modFolder = AppContext.BaseDirectory;
        while (modFolder != null && !File.Exists(Path.Combine(modFolder, "ModInfo.xml")))
            modFolder = Path.GetDirectoryName(modFolder.TrimEnd(Path.DirectorySeparatorChar));
        if (modFolder == null)
        {
            Console.WriteLine("ModInfo.xml not found");
            return 1;
        }

        GameManager gm = GameManager.StartSinglePlayer(modFolder);
        new ElreTix.ModApi().InitMod(ModManager.GetLoadedMods()[0]);
        // The 2000 by 1 by 2000 box is centred at y = -0.5, so its top is at y = 0, one unit below
        // the spawn point.
        var ground = new GameObject("Ground");
        ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);

        Entity entity = gm.World.SpawnEntity(args[0], new Vector3(0f, 1f, 0f));
        if (entity == null)
        {
            Console.WriteLine("no entity class " + args[0]);
            return 1;
        }
        Console.WriteLine($"spawned {args[0]}: {entity.GetType().FullName}, id {entity.entityId}");
        EntityPlayerLocal player = gm.World.GetPrimaryPlayer();
        // Asks for slot 0 and prints false when it is refused, since StartAttachToEntity then
        // returns a negative slot.
        if (entity is EntityVehicle)
            Console.WriteLine("player seated: " + (player.StartAttachToEntity(entity, 0) >= 0));

        // Key names are parsed ignoring case ("w" gives KeyCode.W) and are held from the first
        // step. An unknown name throws.
        for (int i = 2; i < args.Length; i++)
            Input.Hold((KeyCode)Enum.Parse(typeof(KeyCode), args[i], true));
        int frames = int.Parse(args[1]);
        Rigidbody rb = entity.GetComponent<Rigidbody>();
        for (int f = 1; f <= frames; f++)
        {
            Engine.Step();
            // Prints every 25th frame and the last one, so 60 frames print 25, 50 and 60.
            if (f % 25 == 0 || f == frames)
                Console.WriteLine($"frame {f}: position {entity.transform.position}, velocity {(rb != null ? rb.velocity : Vector3.zero)}");
        }
        Console.WriteLine($"ran {frames} frames, {Time.time:F2} s");
        foreach (Audio.Handle h in Audio.Manager.Played)
            Console.WriteLine("sound played: " + h.soundName);
        foreach (NetPackage p in ConnectionManager.Instance.Sent)
            Console.WriteLine("package sent: " + p.GetType().Name);
        return 0;
    }
}
