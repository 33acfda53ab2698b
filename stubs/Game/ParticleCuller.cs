// Stand-in for the game's ParticleCuller (climbing game): twice a second it scans its particle systems
// and plays them when the main camera is within cullDistance, stopping them otherwise. No rendering.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ParticleCuller : MonoBehaviour
{
    public float cullDistance = 150f;
    public ParticleSystem[] systems;

    private const float ScanInterval = 0.5f;
    private float _untilScan;

    private void Update()
    {
        _untilScan -= Time.deltaTime;
        if (_untilScan > 0f) return;
        _untilScan = ScanInterval;
        Scan();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Scan()
    {
        if (systems == null) return;
        MainCamera cam = MainCamera.instance;
        if (cam == null) return;
        bool near = Vector3.Distance(cam.transform.position, transform.position) < cullDistance;
        for (int i = 0; i < systems.Length; i++)
        {
            ParticleSystem ps = systems[i];
            if (ps == null) continue;
            if (near && !ps.isPlaying) ps.Play();
            else if (!near && ps.isPlaying) ps.Stop();
        }
    }
}
