// Stand-in for the game's AmbienceManager, DayNightManager, MainCamera and SFX_Player (climbing game):
// the level's fog setting, day/night marker, the camera that follows the local climber, and the
// sound-effect player that owns the default audio mixer group. No rendering, no sound of its own.
using UnityEngine;
using UnityEngine.Audio;

public class AmbienceManager : MonoBehaviour
{
    /// <summary>Distance at which the mountain fog is complete.</summary>
    public float maxFog = 4000f;

    private void Update()
    {
        Shader.SetGlobalFloat("MAXFOG", maxFog);
    }
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    /// <summary>Where the camera sits relative to the climber it follows.</summary>
    public Vector3 followOffset = new Vector3(0f, 2f, -6f);

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    private void LateUpdate()
    {
        Character ch = Character.localCharacter;
        if (ch != null) transform.position = ch.Center + followOffset;
    }
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    public AudioMixerGroup defaultMixerGroup;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}
