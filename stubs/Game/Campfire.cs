// Stand-in for the game's Campfire and Segment (climbing game): a campfire stands at the end of each
// biome; lighting it moves the map on to the segment it leads into and hands out its campfire item.
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

/// <summary>Route segments in climbing order; the last one is the summit.</summary>
public enum Segment
{
    First = 0,
    Second = 1,
    Third = 2,
    Fourth = 3,
    Fifth = 4,
    Peak = 5,
}

public class Campfire : MonoBehaviour
{
    /// <summary>The segment the map moves on to when this campfire is lit.</summary>
    public Segment advanceToSegment;
    public bool lit;

    /// <summary>Position of this campfire among the route's campfires (0 = lowest).</summary>
    internal int campfireIndex;
    internal SingleItemSpawner itemSpawner;

    /// <summary>Lights the campfire; with updateSegment the map moves on to advanceToSegment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment)
    {
        if (lit) return;
        lit = true;
        Debug.Log("[Game] campfire " + campfireIndex + " lit (leads to segment " + (int)advanceToSegment + ")");
        if (updateSegment)
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map != null) map.GoToSegment(advanceToSegment);
        }
        if (itemSpawner != null) itemSpawner.TrySpawnItems();
        if (IsMiniRunEndingCampfire())
        {
            // A mini-run that ends at this campfire is won by the living climber who lit it.
            Character ch = Character.localCharacter;
            if (ch != null && !ch.data.dead && ch.refs.stats != null) ch.refs.stats.Win();
        }
    }

    /// <summary>
    /// A mini-run whose route setting is 0..2 ends at the campfire with that index; other mini-runs
    /// and full runs end at the summit.
    /// </summary>
    private bool IsMiniRunEndingCampfire()
    {
        if (!RunSettings.isMiniRun) return false;
        int end = RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRunRoute, false);
        return end >= 0 && end < RunSettings.MiniRunCampfireRoutes && end == campfireIndex;
    }
}

public class MapHandler : Singleton<MapHandler>
{
    private Segment _currentSegment;

    /// <summary>True while the climber is in the under-mountain segment; this plain level has none.</summary>
    public bool inNadir;

    public static Segment CurrentSegmentNumber
    {
        get
        {
            MapHandler map = Instance;
            return map != null ? map._currentSegment : Segment.First;
        }
    }

    internal void GoToSegment(Segment segment)
    {
        if (segment <= _currentSegment) return;
        _currentSegment = segment;
        Debug.Log("[Game] map segment now " + (int)segment);
    }
}
