// Stand-in for the CAD host program (the CAD system is not rebuilt). Usage: CadHost <plug-in.dll> <drawing.txt>
// It opens the drawing as the active document, loads the plug-in, calls Initialize of each IExtensionApplication,
// runs the [CommandMethod] named by each line of stdin (any case) and calls Terminate at the end of input.
// A drawing line is "<type> <name> <x> <y> <z>", the type one of Solid3d, Region, Body, Line or BlockReference
// (its name is a block's, its x y z the offset); "block <name>" ... "end" defines a block; '#' starts a comment.
using System;
using System.Linq;
using System.Reflection;
using HostMgd.ApplicationServices;
using Teigha.Runtime;

namespace CadHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: CadHost <plug-in.dll> <drawing.txt>");
                return 2;
            }

            Application.DocumentManager.Open(args[1]);
            var types = Assembly.LoadFrom(args[0]).GetTypes();
            var applications = types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
            foreach (var application in applications)
            {
                application.Initialize();
                Console.WriteLine("Initialized " + application.GetType().FullName);
            }

            var commands = types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .Where(m => m.IsDefined(typeof(CommandMethodAttribute)))
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
            Console.WriteLine("Commands: " + string.Join(", ", commands.Keys));

            string line;
            while ((line = Console.ReadLine()?.Trim()) != null)
            {
                if (line.Length == 0)
                    continue;
                if (!commands.TryGetValue(line, out var command))
                    Console.WriteLine("Unknown command: " + line);
                else
                    try
                    {
                        command.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Console.WriteLine(line + " failed: " + e.InnerException);
                    }
            }

            applications.ForEach(a => a.Terminate());
            return 0;
        }
    }
}
