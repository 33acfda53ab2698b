// Stand-in for the game's GhostBallSpawner (climbing game): a level hazard that, while a living local
// climber is in the level, drops a ghost ball near the climber every few seconds. The wait for the
// next ball (currentSpawnTime) is drawn from timeBetweenSpawns when the spawner wakes and after
// each ball; it changes only when a ball spawns.
using System.Runtime.CompilerServices;
using Peak.Network;
using UnityEngine;

public class GhostBallSpawner : MonoBehaviour
{
    /// <summary>Range (seconds) of the wait between two balls.</summary>
    public Vector2 timeBetweenSpawns = new Vector2(20f, 40f);
    /// <summary>How far ahead of the target a ball appears.</summary>
    public float spawnOffset = 10f;
    /// <summary>Radius of the random spread around that point.</summary>
    public float spawnOffsetRandomization = 4f;
    /// <summary>How long a ball stays in the level.</summary>
    public float ballLifetime = 15f;

    private float currentSpawnTime;
    private float _sinceLastSpawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        currentSpawnTime = Random.Range(timeBetweenSpawns.x, timeBetweenSpawns.y);
    }

    private void Update()
    {
        UpdateSpawning();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawning()
    {
        Character target = Character.localCharacter;
        if (target == null || target.data.dead || LoadingScreenHandler.loading) return;
        _sinceLastSpawn += Time.deltaTime;
        if (_sinceLastSpawn < currentSpawnTime) return;
        _sinceLastSpawn = 0f;
        Vector3 at = GetSpawn(target);
        GameObject ball = new GameObject("GhostBall");
        ball.transform.position = at;
        ball.AddComponent<GhostBall>().lifetime = ballLifetime;
        Debug.Log("[Game] ghost ball spawned at " + at);
        currentSpawnTime = Random.Range(timeBetweenSpawns.x, timeBetweenSpawns.y);
    }

    /// <summary>Where the next ball appears for this target: ahead of it, spread at random.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetSpawn(Character target)
    {
        float angle = Random.Range(0f, Mathf.PI * 2f);
        float radius = spawnOffsetRandomization * Mathf.Sqrt(Random.Range(0f, 1f));
        Vector3 spread = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        return target.Center + target.transform.forward * spawnOffset + spread;
    }
}

/// <summary>A spawned ghost ball; it leaves the level after its lifetime.</summary>
public class GhostBall : MonoBehaviour
{
    public float lifetime;
    private float _age;

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= lifetime) Destroy(gameObject);
    }
}
