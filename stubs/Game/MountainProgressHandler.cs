// Stand-in for the game's MountainProgressHandler (climbing game): the route's progress points (one per
// biome start plus the summit), built once when the level starts, and the highest point the local
// character has reached, checked every frame against the character's height.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    [System.Serializable]
    public class ProgressPoint
    {
        public string title;
        public Transform transform;
    }

    public ProgressPoint[] progressPoints;
    public int maxProgressPointReached;

    private bool _isInitialized;

    // The route's point markers in climbing order, placed by the level builder.
    internal readonly List<Transform> routeMarkers = new List<Transform>();

    private void Start()
    {
        InitProgressPoints();
    }

    private void Update()
    {
        if (!_isInitialized) return;
        CheckProgress();
    }

    /// <summary>Builds the progress points from the route markers; only the first call does work.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitProgressPoints()
    {
        if (_isInitialized) return;
        List<ProgressPoint> points = new List<ProgressPoint>();
        for (int i = 0; i < routeMarkers.Count; i++)
        {
            Transform marker = routeMarkers[i];
            if (marker == null) continue;
            points.Add(new ProgressPoint { title = marker.gameObject.name, transform = marker });
        }
        progressPoints = points.ToArray();
        maxProgressPointReached = 0;
        _isInitialized = true;
    }

    /// <summary>Advances maxProgressPointReached to the highest point at or below the local character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckProgress()
    {
        Character ch = Character.localCharacter;
        if (ch == null || progressPoints == null) return;
        float y = ch.Center.y;
        for (int i = progressPoints.Length - 1; i > maxProgressPointReached; i--)
        {
            ProgressPoint pt = progressPoints[i];
            if (pt == null || pt.transform == null) continue;
            if (y >= pt.transform.position.y - 0.01f)
            {
                maxProgressPointReached = i;
                Debug.Log("[Game] progress point reached: " + i + " " + pt.title);
                break;
            }
        }
    }

    /// <summary>True once the position has crossed the summit line (the PEAK point's z).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAtPeak(Vector3 position)
    {
        Transform peak = PeakMarker();
        return peak != null && position.z >= peak.position.z - 0.01f;
    }

    internal bool IsInitialized => _isInitialized;

    internal Transform PeakMarker()
    {
        if (progressPoints == null || progressPoints.Length == 0) return null;
        for (int i = 0; i < progressPoints.Length; i++)
        {
            if (progressPoints[i] != null && progressPoints[i].title == "PEAK") return progressPoints[i].transform;
        }
        return progressPoints[progressPoints.Length - 1].transform;
    }
}
