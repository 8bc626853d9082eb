// The start: builds the scene in DATA_DIR (default ./data), then reads commands, one a line, from
// standard input until it ends or the app quits. See README.md for the commands.
using System;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Scene scene = Scene.Build(args.Length > 0 ? args[0] : "./data");
        string line;
        while (!Engine.HasQuit && (line = Console.ReadLine()) != null)
            scene.Run(line, Console.Out);
        Engine.Shutdown();
        return 0;
    }
}
