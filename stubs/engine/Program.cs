// Stand-in for the engine, electron.exe: it starts no app. It reads package.json in the app folder
// it is given and prints one line of what it was started with.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class Program
{
    private static void Main(string[] args)
    {
        string name = Regex.Match(File.ReadAllText(Path.Combine(args[0], "package.json")), "\"name\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        string[] seen = new[] { "ELECTRON_RUN_AS_NODE", "NODE_OPTIONS", "NODE_PATH" }.Where(key => Environment.GetEnvironmentVariable(key) != null).ToArray();
        Console.WriteLine("app=" + args[0] + "\tname=" + name + "\tcwd=" + Environment.CurrentDirectory
            + "\tprofile=" + Environment.GetEnvironmentVariable("WEBPACKAGER_PROFILE_DIR") + "\tseen=" + string.Join(",", seen));
    }
}
