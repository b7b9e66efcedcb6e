/*
 * Stand-in for AutoCAD's accoreconsole.exe (not AutoCAD itself). Runs the script given with
 * /s <script> (other switches are ignored) as AutoCAD reads one: each line answers the current
 * prompt; a system variable such as FILEDIA takes the next line as its value; NETLOAD loads the
 * assembly on the next line and registers its [CommandMethod] methods; a plug-in command's
 * Editor.GetString takes the next line; QUIT ends. Prompts and messages go to standard output as
 * UTF-16LE, as accoreconsole.exe writes them when its output is redirected.
 */
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD;

internal static class Program
{
    private static int Main(string[] args)
    {
        var output = new StreamWriter(Console.OpenStandardOutput(), new UnicodeEncoding(false, false)) { AutoFlush = true };
        var s = Array.FindIndex(args, a => a.Equals("/s", StringComparison.OrdinalIgnoreCase));
        if (s < 0 || s + 1 >= args.Length)
        {
            output.WriteLine("Usage: accoreconsole /s <script>");
            return 1;
        }

        var script = new Queue<string>(File.ReadAllLines(args[s + 1]));
        string Next() => script.Count > 0 ? script.Dequeue() : null;
        Application.DocumentManager.MdiActiveDocument = new Document(new Editor(output, Next));

        var sysvars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FILEDIA"] = "1",
        };
        var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        var instances = new Dictionary<Type, object>();
        output.WriteLine("AutoCAD Core Console stand-in");

        for (var line = Next(); line != null; line = Next())
        {
            var command = line.Trim();
            if (command.Length == 0) continue;
            output.WriteLine();
            output.WriteLine("Command: " + command);
            if (command.Equals("QUIT", StringComparison.OrdinalIgnoreCase)) break;
            if (sysvars.TryGetValue(command, out var current))
            {
                output.Write($"Enter new value for {command.ToUpperInvariant()} <{current}>: ");
                var value = Next()?.Trim();
                output.WriteLine(value);
                if (!string.IsNullOrEmpty(value)) sysvars[command] = value;
            }
            else if (command.Equals("NETLOAD", StringComparison.OrdinalIgnoreCase))
            {
                var path = Next()?.Trim().Trim('"') ?? string.Empty;
                output.WriteLine("Assembly file name: " + path);
                try
                {
                    foreach (var method in Assembly.LoadFrom(path).GetTypes().SelectMany(t => t.GetMethods()))
                    {
                        var attr = method.GetCustomAttribute<CommandMethodAttribute>();
                        if (attr != null) commands[attr.GlobalName] = method;
                    }
                }
                catch (System.Exception ex)
                {
                    output.WriteLine("Cannot load assembly. Error details: " + ex.Message);
                }
            }
            else if (commands.TryGetValue(command, out var method))
            {
                try
                {
                    object target = null;
                    if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType!, out target))
                        instances[method.DeclaringType!] = target = Activator.CreateInstance(method.DeclaringType!);
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException ex)
                {
                    output.WriteLine("\nUnhandled exception: " + ex.InnerException?.Message);
                }
            }
            else
            {
                output.WriteLine($"Unknown command \"{command.ToUpperInvariant()}\".");
            }
        }

        output.WriteLine();
        return 0;
    }
}
