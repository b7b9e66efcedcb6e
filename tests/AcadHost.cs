/*
 * Helpers for the plugin tests. Run writes a script that turns file dialogs off, loads the plugin
 * DLL, replays the given command and answers, turns dialogs back on and quits, then runs the host
 * DLL on that script through dotnet and returns its output. TempDir and Write prepare inputs, and
 * ReadDwg, Layer and EntityLayers read the JSON drawings that commands produce.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace LayerChange.Tests;

/// <summary>Runs layer_change.dll in the built stand-in host, as the app's script does.</summary>
internal static class AcadHost
{
    /// <summary>
    /// Paths resolve against the test output folder, so the plugin, host and server DLLs have to be
    /// copied there by the build.
    /// </summary>
    public static string Bin => AppContext.BaseDirectory;

    public static string Dll => Path.Combine(Bin, "layer_change.dll");

    public static string Host => Path.Combine(Bin, "accoreconsole.dll");

    public static string Run(string dir, params string[] commandAndAnswers)
    {
        var script = Path.Combine(dir, "test.scr");
        // Each element becomes one script line, so answers follow their command in order; the
        // trailing QUIT lets the host exit without further input.
        File.WriteAllLines(script, ["FILEDIA", "0", "NETLOAD", $"\"{Dll}\"", .. commandAndAnswers, "FILEDIA", "1", "QUIT"]);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, ArgumentList = { Host, "/s", script } };
        using var p = Process.Start(psi)!;
        using var bytes = new MemoryStream();
        // Output is read to its end before WaitForExit, so a full pipe cannot stall the child
        // while the test waits on it.
        p.StandardOutput.BaseStream.CopyTo(bytes);
        p.WaitForExit();
        // The bytes are decoded as UTF-16 (Encoding.Unicode).
        return Encoding.Unicode.GetString(bytes.ToArray());
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("lc").FullName;

    public static string Write(string dir, string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    public static JsonNode ReadDwg(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    public static JsonNode Layer(JsonNode dwg, string name) =>
        dwg["layers"]!.AsArray().SingleOrDefault(l => (string)l!["name"]! == name)!;

    /// <summary>
    /// Entity order is kept, so tests compare layers position by position; the block name must
    /// match exactly one block.
    /// </summary>
    public static string[] EntityLayers(JsonNode dwg, string block) =>
        dwg["blocks"]!.AsArray().Single(b => (string)b!["name"]! == block)!["entities"]!.AsArray()
            .Select(e => (string)e!["layer"]!).ToArray();

    /// <summary>A drawing: layers WALL-1 (locked), COL-A, 0; model space, a layout with two
    /// detail viewports (WALL-1 frozen in the first) and a block with entities on 0 and WALL-1.</summary>
    public const string SampleDwg = """
        {
          "layers": [{"name":"WALL-1","locked":true},{"name":"COL-A"}],
          "blocks": [
            {"name":"*Model_Space","entities":[{"layer":"WALL-1"},{"layer":"COL-A"},{"layer":"COL-A"}]},
            {"name":"*Paper_Space","entities":[{"type":"VIEWPORT","layer":"0"},
              {"type":"VIEWPORT","layer":"0","scale":0.5,"viewCenter":[5,5],"frozen":["WALL-1"]},
              {"type":"VIEWPORT","layer":"0","scale":0.25,"viewCenter":[9,9]}]},
            {"name":"BLK","entities":[{"layer":"0"},{"layer":"WALL-1"}]}
          ],
          "layouts": [{"name":"Model","block":"*Model_Space"},{"name":"A1","tabOrder":1,"block":"*Paper_Space"}]
        }
        """;
}
