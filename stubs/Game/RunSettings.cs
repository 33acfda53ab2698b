// Stand-in for the game's RunSettings (climbing game): the current run's options. Nothing is set by
// default (a full run); whoever sets up a run (the race add-on) may set isMiniRun and values.
using System.Collections.Generic;

public static class RunSettings
{
    public enum SETTINGTYPE
    {
        /// <summary>The mini-run's route: 0..2 end at that campfire, larger values end at the summit.</summary>
        MiniRunRoute = 10050,
    }

    /// <summary>Mini-run route values below this end at a campfire.</summary>
    internal const int MiniRunCampfireRoutes = 3;

    public static bool isMiniRun;

    private static readonly Dictionary<SETTINGTYPE, int> _values = new Dictionary<SETTINGTYPE, int>();

    /// <summary>The setting's value for this run; with useDefault (or when unset), the default 0.</summary>
    public static int GetValue(SETTINGTYPE type, bool useDefault)
    {
        int value;
        if (!useDefault && _values.TryGetValue(type, out value)) return value;
        return 0;
    }

    public static void SetValue(SETTINGTYPE type, int value)
    {
        _values[type] = value;
    }

    /// <summary>Back to a full run with no values set.</summary>
    public static void Clear()
    {
        isMiniRun = false;
        _values.Clear();
    }
}
