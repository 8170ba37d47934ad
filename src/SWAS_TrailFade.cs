using UnityEngine;

/// <summary>
/// Fades a trail out over its duration: alpha/brightness drop quickly at the start of the
/// fade and taper to zero, the trail cools towards dull orange, and its width eases down
/// towards the end. Options are on the prefab.
/// <para>Read the game's real trail, then fade it, over <see cref="Duration"/> seconds,
/// starting the moment it is enabled. The idea is to extend the same trail the projectile
/// is already leaving rather than ending it and spawning a second one.</para>
/// </summary>
public class SWAS_TrailFade : MonoBehaviour
{
    public float Duration = 0.7f;

    [Tooltip("Higher = the brightness drops off faster at the start and has a longer faint tail.")]
    public float Falloff = 1.8f;

    [Tooltip("How much of its width the trail keeps at the very end (0 = thins to nothing).")]
    public float EndWidth = 0.35f;

    [Tooltip("Colour the trail cools towards as it fades.")]
    public Color CoolColor = new Color(1f, 0.42f, 0.08f, 1f);

    private TrailRenderer _trail;
    private GradientColorKey[] _colorKeys;
    private GradientAlphaKey[] _alphaKeys;
    private GradientColorKey[] _workColor;
    private GradientAlphaKey[] _workAlpha;
    private Gradient _work;
    private float _baseWidth;
    private float _t;

    private void Awake()
    {
        _trail = GetComponent<TrailRenderer>();
        // With no TrailRenderer the component switches itself off.
        if (_trail == null) { enabled = false; return; }

        Gradient g = _trail.colorGradient;
        _colorKeys = g.colorKeys;
        _alphaKeys = g.alphaKeys;
        _workColor = new GradientColorKey[_colorKeys.Length];
        _workAlpha = new GradientAlphaKey[_alphaKeys.Length];
        _work = new Gradient();
        _baseWidth = _trail.widthMultiplier;
    }

    private void Update()
    {
        if (_trail == null) return;

        _t += Time.deltaTime;
        // The 0.01 floor avoids dividing by zero when Duration is zero or negative; p then reaches
        // 1 on the first frame.
        float p = Mathf.Clamp01(_t / Mathf.Max(0.01f, Duration));

        // Non-linear brightness: front-loaded decay into a faint, slowly dying tail.
        float intensity = Mathf.Pow(1f - p, Falloff);
        // Multiplies by a blend of a smoothstep of itself and itself. With Falloff 1.8 at p = 0.5:
        // pow gives about 0.287, the factor about 0.49, so alpha is about 14% of the original.
        intensity *= intensity * (3f - 2f * intensity) * 0.5f + 0.5f * intensity;

        // Colour reaches CoolColor at p of about 0.71, before the fade ends.
        float cool = Mathf.Clamp01(p * 1.4f);
        for (int i = 0; i < _colorKeys.Length; i++)
        {
            Color c = Color.Lerp(_colorKeys[i].color, CoolColor, cool);
            _workColor[i] = new GradientColorKey(c, _colorKeys[i].time);
        }
        for (int i = 0; i < _alphaKeys.Length; i++)
        {
            _workAlpha[i] = new GradientAlphaKey(_alphaKeys[i].alpha * intensity, _alphaKeys[i].time);
        }
        // Keys are rebuilt each frame from the ones captured in Awake, so the fade never
        // compounds.
        _work.SetKeys(_workColor, _workAlpha);
        _trail.colorGradient = _work;

        _trail.widthMultiplier = _baseWidth * Mathf.Lerp(1f, EndWidth, p);

        if (p >= 1f) Destroy(gameObject);
    }
}
