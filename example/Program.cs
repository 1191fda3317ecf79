// The host's part: registers the scenes, sets the version and runs the engine with the console device.
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Scenes.Register();
        ConsoleDevice.Attach(System.Console.In);
        Engine.Run();
    }
}
