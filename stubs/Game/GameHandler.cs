// Stand-in for the game's GameHandler and SceneSwitchingStatus (climbing game): a static set of
// status objects, one per type. The level loader adds a SceneSwitchingStatus while a level scene is
// loading and clears it once the level is ready; a load cut short leaves it behind.
using System;
using System.Collections.Generic;

public static class GameHandler
{
    private static readonly Dictionary<Type, object> _statuses = new Dictionary<Type, object>();

    public static void AddStatus<T>(T status) where T : class
    {
        if (status == null) return;
        _statuses[typeof(T)] = status;
    }

    public static bool TryGetStatus<T>(out T status) where T : class
    {
        object value;
        if (_statuses.TryGetValue(typeof(T), out value) && value is T typed)
        {
            status = typed;
            return true;
        }
        status = null;
        return false;
    }

    public static void ClearStatus<T>() where T : class
    {
        _statuses.Remove(typeof(T));
    }
}

/// <summary>Present while a scene switch into a level is in progress.</summary>
public class SceneSwitchingStatus
{
    public string targetScene;

    public SceneSwitchingStatus(string targetScene)
    {
        this.targetScene = targetScene;
    }
}
