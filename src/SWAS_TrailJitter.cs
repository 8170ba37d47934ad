/*
 * Moves a trail's transform around a followed transform using Perlin-noise offsets, and varies the
 * trail's width every frame.
 */
using UnityEngine;

public class SWAS_TrailJitter : MonoBehaviour
{
    public TrailRenderer Trail;
    public Transform Follow;

    private float _seed;
    private float _baseWidth;

    public float Amplitude = 0.07f;

    public float Frequency = 14f;

    public float WidthFlutter = 0.35f;

    private void Awake()
    {
        // The random seed gives each instance its own noise path, and the added offsets below
        // sample separate noise rows for x, y and width.
        _seed = Random.value * 100f;
        if (Trail == null) Trail = GetComponent<TrailRenderer>();
        if (Trail != null) _baseWidth = Trail.widthMultiplier;
    }

    // LateUpdate, not Update, so this write lands after other scripts have moved things this frame.
    private void LateUpdate()
    {
        float t = Time.time * Frequency;
        // Noise of about 0 to 1 is recentred and scaled to roughly plus or minus Amplitude on x
        // and y, while z stays 0.
        Vector3 offset = new Vector3(
            (Mathf.PerlinNoise(_seed, t) - 0.5f) * 2f * Amplitude,
            (Mathf.PerlinNoise(_seed + 31.7f, t) - 0.5f) * 2f * Amplitude,
            0f);

        // With Follow set, the offset is in Follow's local space; otherwise it is relative to this
        // object's parent.
        if (Follow != null) transform.position = Follow.TransformPoint(offset);
        else transform.localPosition = offset;

        // Width swings between (1 - WidthFlutter) and (1 + WidthFlutter) times the base, which is
        // 0.65 to 1.35 at the default 0.35.
        if (Trail != null)
            Trail.widthMultiplier = _baseWidth * (1f - WidthFlutter + WidthFlutter * 2f * Mathf.PerlinNoise(_seed + 77.3f, t * 0.8f));
    }
}
