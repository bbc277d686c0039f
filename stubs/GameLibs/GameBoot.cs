// Stand-in for the game player's start-up and its screen: the boot routine that the game program and the tests share
// (BepInEx's paths, the first scene, the chainloader) and the text screen with its typed commands.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameBoot
{
    /// <summary>Boots the game in gameDir (its working folder): BepInEx's paths, the first scene, then the chainloader.</summary>
    public static void Boot(string gameDir)
    {
        Directory.SetCurrentDirectory(gameDir);
        Paths.SetPaths(gameDir);
        GameScenes.Register();
        Engine.LoadFirstScene("PreInitScene");
        Chainloader.Start();
    }
}

/// <summary>The screen as text, and the typed commands that drive it.</summary>
public static class GameScreen
{
    /// <summary>An object by id or by path; a path starts at a root object's name or at an id.</summary>
    public static GameObject Resolve(string target)
    {
        string[] parts = target.Split(new[] { '/' }, 2);
        var roots = int.TryParse(parts[0], out int id)
            ? Engine.AllObjects().Where(g => g.GetInstanceID() == id)
            : Engine.RootsNow().Where(r => r.name == parts[0]);
        foreach (var root in roots.OrderBy(r => !r.activeInHierarchy))
        {
            Transform found = parts.Length == 1 ? root.transform : root.transform.Find(parts[1]);
            if (found) return found.gameObject;
        }
        return null;
    }

    static string Describe(GameObject go)
    {
        var line = new StringBuilder($"[{go.GetInstanceID()}] {go.name}");
        if (go.GetComponent<Text>() is Text text) line.Append($" \"{text.text}\"");
        if (go.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI tmp) line.Append($" \"{tmp.text}\"");
        if (go.GetComponent<InputField>() is InputField input) line.Append($" input \"{input.text}\"");
        if (go.GetComponent<TMP_InputField>() is TMP_InputField tmpInput) line.Append($" input \"{tmpInput.text}\"");
        if (go.GetComponent<Dropdown>() is Dropdown dropdown)
            line.Append($" dropdown \"{(dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "")}\" of {dropdown.options.Count}");
        if (go.GetComponent<Button>() is Button button) line.Append(button.interactable ? " [button]" : " [button, disabled]");
        return line.ToString();
    }

    static void Print(GameObject go, int depth, StringBuilder output)
    {
        if (!go.activeInHierarchy) return;
        output.Append(new string(' ', depth * 2)).Append(Describe(go)).Append('\n');
        for (int i = 0; i < go.transform.childCount; i++) Print(go.transform.GetChild(i).gameObject, depth + 1, output);
    }

    /// <summary>The active objects as a tree: id, name, and what each shows.</summary>
    public static string Show(string target = null)
    {
        var output = new StringBuilder();
        foreach (var root in target == null ? Engine.RootsNow() : new[] { Resolve(target) }.Where(g => g).ToList()) Print(root, 0, output);
        return output.ToString();
    }

    /// <summary>Runs one typed command, then a frame. Returns false for quit.</summary>
    public static bool Execute(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        GameObject target = words.Length > 1 && words[0] != "wait" ? Resolve(words[1]) : null;
        switch (words[0])
        {
            case "quit":
                return false;
            case "show":
                Console.Write(Show(words.Length > 1 ? words[1] : null));
                break;
            case "wait":
                for (int i = int.Parse(words[1]); i > 1; i--) Engine.RunFrame();
                break;
            case "click" when target && target.GetComponent<Button>() is Button button:
                if (target.activeInHierarchy && button.interactable) button.onClick.Invoke();
                else Console.WriteLine($"{words[1]} can't be clicked now");
                break;
            case "type" when target && target.GetComponent<InputField>() is InputField input:
                input.text = words.Length > 2 ? words[2] : "";
                input.onEndEdit.Invoke(input.text);
                break;
            case "type" when target && target.GetComponent<TMP_InputField>() is TMP_InputField tmpInput:
                tmpInput.text = words.Length > 2 ? words[2] : "";
                break;
            case "select" when target && target.GetComponent<Dropdown>() is Dropdown dropdown:
                dropdown.value = int.Parse(words[2]);
                break;
            default:
                Console.WriteLine($"Can't do: {line}");
                break;
        }
        Engine.RunFrame();
        return true;
    }
}
