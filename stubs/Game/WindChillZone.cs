// Stand-in for the game's WindChillZone (climbing game): a box in the level where wind blows on and off.
// Update switches the wind when its phase runs out (phase lengths drawn from windTimeRangeOn/Off) and
// tracks whether the local climber is inside; FixedUpdate counts how long the wind has been blowing.
// No physics: the wind pushes nobody.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WindChillZone : MonoBehaviour
{
    public Bounds windZoneBounds;
    /// <summary>Range (seconds) of a windy phase and of a calm phase.</summary>
    public Vector2 windTimeRangeOn = new Vector2(10f, 20f);
    public Vector2 windTimeRangeOff = new Vector2(15f, 30f);

    public bool windActive;
    public bool localCharacterInsideBounds;
    public bool observedCharacterInsideBounds;

    private Vector3 currentWindDirection;
    /// <summary>Seconds left in the current phase.</summary>
    private float untilSwitch;
    /// <summary>Full length of the current phase.</summary>
    private float timeUntilNextWind;
    /// <summary>Seconds the wind has been blowing in this windy phase (0 when calm).</summary>
    private float hasBeenActiveFor;

    private void Awake()
    {
        StartPhase(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        untilSwitch -= Time.deltaTime;
        if (untilSwitch <= 0f) StartPhase(!windActive);
        Character ch = Character.localCharacter;
        localCharacterInsideBounds = ch != null && windZoneBounds.Contains(ch.Center);
        observedCharacterInsideBounds = localCharacterInsideBounds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        hasBeenActiveFor = windActive ? hasBeenActiveFor + Time.fixedDeltaTime : 0f;
    }

    private void StartPhase(bool active)
    {
        windActive = active;
        Vector2 range = active ? windTimeRangeOn : windTimeRangeOff;
        timeUntilNextWind = Mathf.Max(1f, Random.Range(range.x, range.y));
        untilSwitch = timeUntilNextWind;
        hasBeenActiveFor = 0f;
        if (active)
        {
            float side = Random.Range(0f, 1f) > 0.5f ? 1f : -1f;
            currentWindDirection = new Vector3(side, 0f, 0f);
        }
    }
}
