using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// The start: builds the scene, gives the app focus and runs frames until stopped (or for the number of frames given).
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : int.MaxValue;
        bool stopped = false;
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            stopped = true;
        };

        Scene.Build();
        Engine.Tick();
        Engine.SendMessageToAll("OnApplicationFocus", true);
        for (int i = 1; i < frames && !stopped; i++)
        {
            Engine.Tick();
            Thread.Sleep(33);
        }
    }
}
