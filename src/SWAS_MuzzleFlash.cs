using UnityEngine;

/// <summary>
/// The flash at the key's muzzle: a flickering light for a fraction of a second, then nothing. The light is turned off
/// the moment it has faded, and the object is destroyed at the end of its lifetime.
/// </summary>
public class SWAS_MuzzleFlash : MonoBehaviour
{
    public float LightPeak = 4.5f;
    public float LightDuration = 0.4f;
    public float Lifetime = 2.2f;

    public Light FlashLight;

    private float _t;
    private float _seed;

    private void Awake()
    {
        // A random seed keeps flashes that overlap from flickering in step.
        _seed = Random.value * 100f;
        Destroy(gameObject, Lifetime);
    }

    private void Update()
    {
        _t += Time.deltaTime;
        if (FlashLight == null) return;
        if (_t >= LightDuration)
        {
            FlashLight.enabled = false;
            return;
        }
        // k falls from 1 to 0 and is squared, so halfway through the intensity is a quarter of the
        // peak times a flicker of 0.65 to 1.
        float k = 1f - _t / LightDuration;
        // Flicker with the flash.
        float flicker = 0.65f + 0.35f * Mathf.PerlinNoise(_seed, _t * 38f);
        FlashLight.intensity = LightPeak * k * k * flicker;
    }
}
