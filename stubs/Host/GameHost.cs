// Stand-in for the game process (host program): lays out a game folder, plays the mod loader
// (BepInEx chainloader) and Unity's player loop for one player, and answers typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Builds one player's game process and drives it by text commands. HostOptions reads flag and
    /// value pairs, and GameHost.Boot uses them in order: it resets the player loop, copies the
    /// built plug-in files into the game folder, points BepInEx at that folder, signs the player
    /// in, writes any server overrides to the plug-in's config, loads the plug-ins and then runs
    /// the first frame of the Title scene. Execute turns a command into UI clicks, typing, a dump
    /// or a StandInGame move, and reports an exception as an error line.
    /// </summary>
    public sealed class HostOptions
    {
        public string Dir;
        public string SteamId = "76561190000000001";
        public string Name = "Player";
        public string CloudUrl;   // written to Cloud.CloudApiUrl when given
        public string RelayUrl;   // written to Ranked.RelayUrl when given
        public bool? RelayEnabled;

        public static HostOptions Parse(string[] args)
        {
            var o = new HostOptions();
            // A flag in the last position has no value after it and is skipped; an unknown flag is
            // passed over, so its value is then read as a flag.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir": o.Dir = args[++i]; break;
                    case "--steam-id": o.SteamId = args[++i]; break;
                    case "--name": o.Name = args[++i]; break;
                    case "--cloud": o.CloudUrl = args[++i]; break;
                    case "--relay": o.RelayUrl = args[++i]; break;
                    case "--relay-enabled": o.RelayEnabled = bool.Parse(args[++i]); break;
                }
            }
            if (string.IsNullOrEmpty(o.Dir)) o.Dir = Path.Combine(Path.GetTempPath(), "peakcsr-game-" + o.SteamId);
            return o;
        }
    }

    /// <summary>One player's game process: boot, frames and the typed commands.</summary>
    public sealed class GameHost
    {
        public const string PluginGuid = "com.peakcsr.ranked1v1";
        public const string PluginFolder = "ALDERA-CR-PeakCSR";

        public HostOptions Options { get; private set; }
        public List<PluginInfo> Plugins { get; private set; }

        public static GameHost Boot(HostOptions options)
        {
            var host = new GameHost { Options = options };
            StandInPlayerLoop.Reset();
            host.LayOutGameFolder();
            Paths.SetGameRoot(options.Dir);
            StandInSteam.SignIn(options.SteamId, options.Name);
            host.WriteSettings();
            StandInGame.Install();
            host.Plugins = Chainloader.LoadPlugins(Paths.PluginPath);
            SceneManager.LoadScene("Title");
            StandInPlayerLoop.Frame(0f);
            return host;
        }

        /// <summary>BepInEx/config and BepInEx/plugins with the race add-on and the plug-in (and its audio/).</summary>
        private void LayOutGameFolder()
        {
            string here = AppContext.BaseDirectory;
            string source = Directory.Exists(Path.Combine(here, "plugin-files")) ? Path.Combine(here, "plugin-files") : here;
            string plugins = Path.Combine(Options.Dir, "BepInEx", "plugins");
            Directory.CreateDirectory(Path.Combine(Options.Dir, "BepInEx", "config"));
            Copy(Path.Combine(source, "RankedPeak.dll"), Path.Combine(plugins, "RankedPeak", "RankedPeak.dll"));
            Copy(Path.Combine(source, "PeakCSR.dll"), Path.Combine(plugins, PluginFolder, "PeakCSR.dll"));
            // The sound files come with a fresh install only: an installed audio folder stays as the player left it.
            string audio = Path.Combine(source, "audio");
            if (Directory.Exists(audio) && !Directory.Exists(Path.Combine(plugins, PluginFolder, "audio")))
                foreach (string f in Directory.GetFiles(audio))
                    Copy(f, Path.Combine(plugins, PluginFolder, "audio", Path.GetFileName(f)));
        }

        private static void Copy(string from, string to)
        {
            if (!File.Exists(from)) throw new FileNotFoundException("plug-in file not built: " + from);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(from, to, true);
        }

        /// <summary>Points the plug-in's own .cfg entries at this machine's servers when asked to.</summary>
        private void WriteSettings()
        {
            if (Options.CloudUrl == null && Options.RelayUrl == null && Options.RelayEnabled == null) return;
            var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg"), true);
            if (Options.CloudUrl != null) cfg.Bind("Cloud", "CloudApiUrl", "", "").Value = Options.CloudUrl;
            if (Options.RelayUrl != null) cfg.Bind("Ranked", "RelayUrl", "", "").Value = Options.RelayUrl;
            if (Options.RelayEnabled != null) cfg.Bind("Ranked", "RelayEnabled", true, "").Value = Options.RelayEnabled.Value;
        }

        /// <summary>
        /// Runs one command. "wait" is left to the caller (real time in the host program, stepped time
        /// in tests). Returns the answer lines.
        /// </summary>
        public List<string> Execute(string line)
        {
            var answer = new List<string>();
            // The split stops at three parts, so "type Field hello world" gives the name "Field"
            // and keeps the spaces in the text "hello world".
            string[] parts = (line ?? "").Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return answer;
            string arg = parts.Length > 1 ? (parts.Length > 2 ? parts[1] + " " + parts[2] : parts[1]) : "";
            try
            {
                switch (parts[0].ToLowerInvariant())
                {
                    case "key":
                        Input.StandInPressKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true));
                        answer.Add("[host] ok key " + arg);
                        break;
                    case "click":
                        answer.Add(Click(arg));
                        break;
                    case "type":
                        answer.Add(Type(parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : ""));
                        break;
                    case "dump":
                        answer.AddRange(Dump());
                        break;
                    case "climb":
                        StandInGame.Climb(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        answer.Add("[host] ok " + StandInGame.Describe());
                        break;
                    case "campfire": StandInGame.LightCampfire(); answer.Add("[host] ok " + StandInGame.Describe()); break;
                    case "summit": StandInGame.Summit(); answer.Add("[host] ok " + StandInGame.Describe()); break;
                    case "die": StandInGame.Die(); answer.Add("[host] ok " + StandInGame.Describe()); break;
                    case "playdead": StandInGame.PlayDead(); answer.Add("[host] ok " + StandInGame.Describe()); break;
                    case "spawn": StandInGame.SpawnItem(arg); answer.Add("[host] ok spawn " + arg); break;
                    case "state": answer.Add("[host] ok " + StandInGame.Describe()); break;
                    default: answer.Add("[host] error unknown command " + parts[0]); break;
                }
            }
            catch (Exception e)
            {
                answer.Add("[host] error " + parts[0] + ": " + e.Message);
            }
            return answer;
        }

        public static string PathOf(Transform t)
        {
            var names = new List<string>();
            for (; t != null; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names);
        }

        private static bool Matches(Transform t, string name)
        {
            // Matching on the end of the path lets a command name a parent as well, e.g.
            // "Canvas/Play".
            return t.name == name || PathOf(t).EndsWith(name, StringComparison.Ordinal);
        }

        private static string Click(string name)
        {
            Button button = UnityEngine.Object.FindObjectsOfType<Button>()
                .Where(b => b.gameObject.activeInHierarchy && b.IsInteractable() && Matches(b.transform, name))
                .OrderBy(b => b.transform.name == name ? 0 : 1)
                .FirstOrDefault();
            if (button == null) return "[host] error no active button " + name;
            button.OnPointerClick(new PointerEventData(EventSystem.current));
            return "[host] ok clicked " + PathOf(button.transform);
        }

        private static string Type(string name, string text)
        {
            TMP_InputField field = UnityEngine.Object.FindObjectsOfType<TMP_InputField>()
                .FirstOrDefault(f => f.gameObject.activeInHierarchy && Matches(f.transform, name));
            if (field == null) return "[host] error no active input field " + name;
            field.text = text;
            field.onEndEdit.Invoke(text);
            return "[host] ok typed into " + PathOf(field.transform);
        }

        /// <summary>The active UI: every visible text, button and input field, by path.</summary>
        private static List<string> Dump()
        {
            var lines = new List<string>();
            var roots = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)
                .OrderBy(t => t.GetInstanceID());
            foreach (Transform root in roots) DumpTree(root, lines);
            lines.Add("[host] ok dump " + lines.Count + " lines, scene " + SceneManager.GetActiveScene().name);
            return lines;
        }

        private static void DumpTree(Transform t, List<string> lines)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var sb = new StringBuilder();
            var text = t.GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(text.text)) sb.Append(" text=\"").Append(text.text.Replace("\n", "\\n")).Append('"');
            var button = t.GetComponent<Button>();
            if (button != null) sb.Append(button.IsInteractable() ? " [button]" : " [button disabled]");
            var input = t.GetComponent<TMP_InputField>();
            if (input != null) sb.Append(" [input] value=\"").Append(input.text).Append('"');
            if (sb.Length > 0) lines.Add("[ui] " + PathOf(t) + sb);
            for (int i = 0; i < t.childCount; i++) DumpTree(t.GetChild(i), lines);
        }
    }
}
