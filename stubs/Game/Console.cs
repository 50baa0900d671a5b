// Stand-in for the game's own types (global namespace), as src/ uses them: console and localization. Not the game: plain state, no simulation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public List<string> m_chatBuffer = new List<string>();
    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
    // Runs the console command the line's first word names, with the other words as its arguments.
    public void TryRunCommand(string text, bool silentFail = false)
    {
        string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string[] args = words.Skip(1).ToArray();
        if (words[0].Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            foreach (ConsoleCommand listed in CommandManager.Instance.CustomCommands.Where(c => !c.IsSecret)) AddString(listed.Name + " - " + listed.Help);
            return;
        }
        ConsoleCommand command = CommandManager.Instance.CustomCommands.FirstOrDefault(c => string.Equals(c.Name, words[0], StringComparison.OrdinalIgnoreCase));
        if (command == null) { if (!silentFail) AddString("Unknown command " + words[0]); return; }
        command.Run(args, this);
    }
}
public partial class Console : Terminal
{
    public static Console instance;
    protected virtual void Awake() { instance = this; }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}
public partial class Localization
{
    public static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());
    public string m_language = "English";
    public string GetSelectedLanguage() => m_language;
    // "$word" tokens take the translation a plug-in added; a word with none reads "[word]", as the game shows it.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([\w.]+)", m => LocalizationManager.Instance.TryTranslate(m.Groups[1].Value) ?? "[" + m.Groups[1].Value + "]");
    }
    public void RemoveTextFromCache(TMPro.TMP_Text text) { }
}
