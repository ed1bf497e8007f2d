// The start: plays the Unity player's part (Unity, the host, is not here). It registers the build's
// scenes and Resources, runs the load hooks, loads scene 0, runs frames, and reads the device's
// commands from standard input until quit or the end of input.
using System;
using UnityEngine.Host;
using ValdeDor.Start.Scenes;

namespace ValdeDor.Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            BuildSettings.Register();
            Player.Boot(typeof(Program).Assembly);
            Player.Frame();
            Device.Run(Console.In, Console.Out);
            return 0;
        }
    }
}
