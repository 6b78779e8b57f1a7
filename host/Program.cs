// The start: does Unity's part. Sets the project settings, builds the scene in code, runs the
// frames and turns the user's typed actions (one a line on standard input) into engine input.
using System;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            SceneBuilder.Build(lab: Array.IndexOf(args, "--lab") >= 0);
            FrameRunner.RunSeconds(1f);
            var actions = new Actions(Console.Out);
            string line;
            while (!FrameRunner.QuitRequested && (line = Console.ReadLine()) != null)
            {
                if (!actions.Execute(line)) break;
            }
            return 0;
        }
    }
}
