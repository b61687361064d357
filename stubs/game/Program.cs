// Stand-in for the game: prints its arguments and working folder, then exits.
using System;

namespace Game
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("Game stand-in started in " + Environment.CurrentDirectory);
            Console.WriteLine("Arguments: " + string.Join(" ", args));
            return 0;
        }
    }
}
