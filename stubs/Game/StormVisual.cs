// Stand-in for the game's StormVisual (climbing game): the storm effect of one wind zone. LateUpdate
// keeps it on the local climber and fades the effect in while that climber stands in the blowing
// wind (particles play, the overlay quad shows) and out otherwise. No rendering.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StormVisual : MonoBehaviour
{
    public bool observedPlayerInWindZone;
    public ParticleSystem[] part;
    public Renderer quadRend;

    private WindChillZone zone;
    /// <summary>How strong this storm gets at full effect (0..1).</summary>
    private float windIntensity = 0.8f;
    /// <summary>The effect's current strength (0..1).</summary>
    private float windFactor;

    internal void Bind(WindChillZone windZone)
    {
        zone = windZone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (zone == null) return;
        observedPlayerInWindZone = zone.localCharacterInsideBounds && zone.windActive;
        Character ch = Character.localCharacter;
        if (ch != null) transform.position = ch.Center;

        float target = observedPlayerInWindZone ? windIntensity : 0f;
        windFactor = Mathf.MoveTowards(windFactor, target, Time.deltaTime);

        if (part != null)
        {
            for (int i = 0; i < part.Length; i++)
            {
                if (part[i] == null) continue;
                bool play = windFactor > 0.1f;
                if (play && !part[i].isPlaying) part[i].Play();
                else if (!play && part[i].isPlaying) part[i].Stop();
            }
        }
        if (quadRend != null) quadRend.enabled = windFactor > 0.01f;
    }
}
