// The player: a stand-in for the part of the Unity host that starts a built game. It loads the game's
// assembly, calls every [RuntimeInitializeOnLoadMethod] method (Game.Bootstrap), turns standard input
// into the keyboard and the terminal into the screen, and runs frames until Application.Quit, exiting
// with its code. The command line reaches the game through Environment.GetCommandLineArgs.
using System;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        Input.Listen(Console.In);
        Screen.Output = Console.Out;
        PlayerLoop.Start(typeof(Jalrotec.Game).Assembly);
        return PlayerLoop.Run();
    }
}
