// Stand-in for CAE Evvolia's preprocessor (evvolial.exe; the real one is not rebuilt):
// prints the arguments it was started with and the entities listed in the model file given after -model.
using System;
using System.IO;
using System.Linq;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("evvolial " + string.Join(" ", args));
        int model = Array.IndexOf(args, "-model");
        if (model >= 0 && model + 1 < args.Length)
            foreach (var entity in File.ReadLines(args[model + 1]).Skip(1))
                Console.WriteLine("  " + entity);
    }
}
