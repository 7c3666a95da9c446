using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

/// <summary>
/// The Unity player's part: loads the client scene (or, with -batchmode, the dedicated server's), runs the frame
/// loop on this thread, and runs lines typed on standard input between frames.
/// </summary>
public static class Program
{
    private const double FrameSeconds = 1.0 / 60.0;

    // A stall (debugger, slow request on the loop) must not become one huge simulation step.
    private const float MaximumDeltaSeconds = 0.1f;

    public static void Main(string[] args)
    {
        EngineLoop.CommandLine = Environment.GetCommandLineArgs().Take(1).Concat(args).ToArray();
        EngineLoop.Attach();
        bool quit = false;
        Application.quitting += () => quit = true;
        if (Application.isBatchMode)
        {
            HostScenes.BuildServerScene();
        }
        else
        {
            HostScenes.BuildClientScene();
        }

        var lines = new ConcurrentQueue<string>();
        var reader = new Thread(() =>
        {
            for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                lines.Enqueue(line);
            }
        }) { IsBackground = true };
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        while (!quit)
        {
            double now = clock.Elapsed.TotalSeconds;
            EngineLoop.Step(Math.Min((float)(now - last), MaximumDeltaSeconds));
            last = now;
            while (!quit && lines.TryDequeue(out string line))
            {
                if (line.Trim() == "quit")
                {
                    quit = true;
                    break;
                }

                string output = HostConsole.Execute(line);
                if (output.Length > 0)
                {
                    Console.WriteLine(output.TrimEnd());
                }
            }

            double spare = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (spare > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(spare));
            }
        }
    }
}
