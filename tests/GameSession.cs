/*
 * Runs the start script under bash as a child, merges its standard output and error into one
 * locked buffer, and drives it by writing commands to its standard input. Callers note the buffer
 * length, send a command, then WaitFor polls from that mark; IdOf builds on both with the "show"
 * tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>The start command (stubs/start.sh) run as a child, typed to line by line; it survives quick reloads.</summary>
public sealed class GameSession : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();

    public GameSession(string dir, string lobbies = null)
    {
        var start = new ProcessStartInfo("bash", $"\"{Path.Combine(GameFixture.Repo, "stubs", "start.sh")}\" \"{dir}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // With no lobbies folder given, a sibling is used: "/tmp/g" gives "/tmp/g-lobbies".
        start.Environment["STEAM_LOBBY_DIR"] = lobbies ?? dir + "-lobbies";
        process = Process.Start(start);
        // These handlers run on reader threads, so appends take the same lock that Output takes.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// <summary>Waits until the output after position from holds text; returns where it ends.</summary>
    public int WaitFor(string text, int from = 0, int seconds = 90)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
        {
            string now = Output;
            // A from past the end is clamped, so IndexOf gets a valid start.
            int at = now.IndexOf(text, Math.Min(from, now.Length), StringComparison.Ordinal);
            if (at >= 0) return at + text.Length;
        }
        Assert.Fail($"'{text}' not shown:\n{Output[Math.Min(from, Output.Length)..]}");
        return -1;
    }

    /// <summary>Shows the screen and returns the id of the line that holds text, or of its ancestor levels up.</summary>
    public string IdOf(string text, int levels = 0)
    {
        int mark = Output.Length;
        Send("show");
        WaitFor(text, mark);
        string[] lines = Output[mark..].Split('\n');
        int line = Array.FindIndex(lines, l => l.Contains(text));
        // Walks up to the nearest earlier line indented 2*levels spaces less, matching show's two
        // spaces per depth; with levels 1 and a match at 6 spaces, it stops at the first line
        // above with 4.
        for (int indent = lines[line].TakeWhile(c => c == ' ').Count() - 2 * levels; lines[line].TakeWhile(c => c == ' ').Count() != indent; line--) { }
        return Regex.Match(lines[line], @"\[(\d+)\]").Groups[1].Value;
    }

    public void Dispose()
    {
        try { Send("quit"); process.StandardInput.Close(); } catch (IOException) { }
        // Kill(true) ends the whole process tree, including what the script started.
        if (!process.WaitForExit(20000)) process.Kill(true);
    }
}
