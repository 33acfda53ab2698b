// Stand-in for the race add-on's localisation (the race add-on the plug-in builds on): the language
// the add-on shows, read from its config file, and an event when it changes.
using System;
using System.IO;

namespace RankedPeak.Localization
{
    public enum ModLanguage
    {
        En,
        ZhCn,
        ZhTw,
    }

    public static class Loc
    {
        private static bool _loaded;
        private static ModLanguage _current = ModLanguage.En;

        public static event Action LanguageChanged;

        /// <summary>The add-on's language (from <config>/RankedPeak/language.txt, English when unset).</summary>
        public static ModLanguage Current
        {
            get
            {
                if (!_loaded) Load();
                return _current;
            }
        }

        private static void Load()
        {
            _loaded = true;
            try
            {
                string path = FilePath();
                if (!File.Exists(path)) return;
                ModLanguage parsed;
                if (Enum.TryParse(File.ReadAllText(path).Trim(), true, out parsed)) _current = parsed;
            }
            catch { }
        }

        private static string FilePath()
        {
            return Path.Combine(BepInEx.Paths.ConfigPath ?? ".", "RankedPeak", "language.txt");
        }
    }
}
