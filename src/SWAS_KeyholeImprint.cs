using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The keyhole scar the key leaves behind: a small quad lying in the plane where it hit, right at the point where it went
/// in. It starts at the hot colour, cools towards the cool colour and fades out over its lifetime through its vertex
/// colour. At most a fixed number of scars are alive at once; the oldest is removed first.
/// </summary>
public class SWAS_KeyholeImprint : MonoBehaviour
{
    /// <summary>
    /// Lifetime is in seconds. Spawn clamps it to at least 0.1 so the fraction in Update never
    /// divides by zero.
    /// </summary>
    public float Lifetime = 8f;
    [Tooltip("Fraction of the lifetime the imprint stays at full brightness before it starts to fade.")]
    public float HoldFraction = 0.15f;
    public Color HotColor = new Color(1f, 1f, 1f, 1f);
    public Color CoolColor = new Color(1f, 0.35f, 0.08f, 1f);

    /// <summary>
    /// How often the vertex colour is rewritten. The lifetime is seconds, so fifteen times a second is more than enough.
    /// </summary>
    private const float ColorStep = 1f / 15f;

    /// <summary>
    /// Shared by all imprints. Spawn appends, so index 0 is always the oldest. OnDestroy removes an
    /// imprint that dies early.
    /// </summary>
    private static readonly List<SWAS_KeyholeImprint> _live = new List<SWAS_KeyholeImprint>();
    private const int MaxLive = 24;

    private Mesh _mesh;
    private Color[] _colors = new Color[4];
    private float _t;
    private float _nextColor;

    /// <summary>Spawn an imprint lying in the plane through <paramref name="point"/> with <paramref name="normal"/> pointing away from the surface.</summary>
    public static SWAS_KeyholeImprint Spawn(Material material, float size, float lifetime, Vector3 point, Vector3 normal, Vector3 upHint, Transform parent)
    {
        if (material == null) return null;

        // A zero-length normal falls back to world up rather than producing a NaN rotation.
        normal = normal.sqrMagnitude < 0.0001f ? Vector3.up : normal.normalized;
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal);
        // On floors and ceilings world up projects to almost nothing, so the hint (the key's
        // direction) orients the keyhole instead.
        if (up.sqrMagnitude < 0.05f) up = Vector3.ProjectOnPlane(upHint, normal);
        if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(Vector3.forward, normal);
        up.Normalize();

        var go = new GameObject("SWAS_KeyholeImprint");
        // The quad sits 1 cm off the surface so it is not drawn inside it.
        go.transform.position = point + normal * 0.01f;
        // The quad faces its own -Z (the key going in), and its local up is its +Y. LookRotation(forward, up) puts up on up.
        go.transform.rotation = Quaternion.LookRotation(-normal, up);
        // Only uniformly scaled parents are used, because a rotated child under a non-uniform
        // scale would be skewed.
        if (parent != null && IsUniform(parent.lossyScale)) go.transform.SetParent(parent, true);

        var im = go.AddComponent<SWAS_KeyholeImprint>();
        im.Lifetime = Mathf.Max(0.1f, lifetime);
        im.Build(material, size);
        _live.Add(im);
        // Entries already destroyed are null and are only dropped. Destroy is deferred, so the
        // later OnDestroy Remove finds nothing to remove.
        while (_live.Count > MaxLive)
        {
            if (_live[0] != null) Destroy(_live[0].gameObject);
            _live.RemoveAt(0);
        }
        return im;
    }

    private static bool IsUniform(Vector3 s)
    {
        float m = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        if (m <= 0.0001f) return false;
        // The smallest axis must be within 90% of the largest. For example, (1, 1, 0.95) counts as
        // uniform and (1, 1, 0.8) does not.
        return Mathf.Min(s.x, Mathf.Min(s.y, s.z)) / m > 0.9f;
    }

    private static MaterialPropertyBlock _block;

    private void Build(Material material, float size)
    {
        float h = size * 0.5f;
        _mesh = new Mesh();
        _mesh.name = "SWAS_KeyholeImprintQuad";
        _mesh.vertices = new[]
        {
            new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f),
            new Vector3(-h,  h, 0f), new Vector3(h,  h, 0f)
        };
        _mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        _mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        _mesh.normals = new[] { -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward };
        // The bounds are set by hand and kept thin along Z so culling matches the flat quad.
        _mesh.bounds = new Bounds(Vector3.zero, new Vector3(size, size, 0.05f));
        SetColor(HotColor, 1f);

        var mf = gameObject.AddComponent<MeshFilter>();
        mf.sharedMesh = _mesh;
        var mr = gameObject.AddComponent<MeshRenderer>();
        mr.sharedMaterial = material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        // One property block is created on first use and shared by every imprint.
        if (_block == null)
        {
            _block = new MaterialPropertyBlock();
            _block.SetFloat("_InvFade", 1000f);
        }
        mr.SetPropertyBlock(_block);
    }

    private void SetColor(Color c, float alpha)
    {
        c.a = alpha;
        for (int i = 0; i < 4; i++) _colors[i] = c;
        _mesh.colors = _colors;
    }

    private void Update()
    {
        _t += Time.deltaTime;
        float f = Mathf.Clamp01(_t / Lifetime);
        if (f >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        if (_t < _nextColor) return;

        // Everything below is throttled.
        _nextColor = _t + ColorStep;
        // With HoldFraction 0.15 and f = 0.575, cool = 0.5, smooth = 1 - 0.25 * 2 = 0.5 and
        // visible = 0.25. The colour is fully cool once cool reaches 0.625.
        float cool = Mathf.Clamp01((f - HoldFraction) / Mathf.Max(0.01f, 1f - HoldFraction));
        float smooth = 1f - cool * cool * (3f - 2f * cool);
        float visible = smooth * smooth;
        Color c = Color.Lerp(HotColor, CoolColor, Mathf.Clamp01(cool * 1.6f));
        SetColor(c, visible);
    }

    private void OnDestroy()
    {
        _live.Remove(this);
        if (_mesh != null) Destroy(_mesh);
    }
}
