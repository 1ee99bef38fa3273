/*
 * Draws two thin electric arcs in the staff head's local space and redraws them at random short
 * intervals. Awake collects any existing arc children, hides them and seeds the generator, or
 * disables the component when there is no graphics device. Lines are built only once both a
 * material is present and Start has run, so Initialize may come before or after Start. Update
 * redraws only after ConfigureLines has finished, and both lines reuse one shared point buffer.
 */
using System;
using UnityEngine;

namespace StaffsOfFracturing.VFX;

/// <summary>
/// Adds two flickering local electric arcs around the staff head. The line renderers stay hidden
/// until a material has been assigned and the component has started.
/// </summary>
internal sealed class StaffHeadArcVisuals : MonoBehaviour
{
    /// <summary>
    /// Vertices per arc, endpoints included, so each arc has four jittered interior points.
    /// </summary>
    private const int PointCount = 6;
    private const float MaximumRadius = 0.145f;
    /// <summary>
    /// The lines array takes its length from this list, so adding a name adds an arc.
    /// </summary>
    private static readonly string[] ChildNames = ["sof_head_arc_0", "sof_head_arc_1"];

    [SerializeField] private Material arcMaterial;
    private readonly LineRenderer[] lines = new LineRenderer[ChildNames.Length];
    /// <summary>
    /// One buffer is filled and handed to SetPositions for each visible line in turn.
    /// </summary>
    private readonly Vector3[] points = new Vector3[PointCount];
    private System.Random random;
    /// <summary>
    /// Time.time of the next redraw; zero makes the next Update redraw at once.
    /// </summary>
    private float nextChange;
    private bool started;
    /// <summary>
    /// Set only at the end of ConfigureLines; until then Update does nothing.
    /// </summary>
    private bool ready;

    /// <summary>Adopts the shared material and reconfigures the lines once started.</summary>
    internal void Initialize(Material material)
    {
        arcMaterial = material;
        // Before Start the material is only stored, and Start then configures with it; after Start
        // each call rebuilds the lines with the new material.
        if (started) ConfigureLines();
    }

    private void Awake()
    {
        for (var index = 0; index < lines.Length; ++index)
        {
            // Children found here are reused; ConfigureLines creates any that are missing.
            var child = transform.Find(ChildNames[index]);
            if (child) lines[index] = child.GetComponent<LineRenderer>();
        }
        HideLines();
        // With a Null graphics device the component switches itself off before the generator is
        // created, and ConfigureLines also returns early, so nothing is drawn.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            enabled = false;
            return;
        }
        // Mixing the instance ID with the tick count gives separate staffs different flicker
        // sequences.
        random = new System.Random(GetInstanceID() * 397 ^ Environment.TickCount);
    }

    private void Start()
    {
        started = true;
        ConfigureLines();
    }

    private void OnEnable()
    {
        // Lines stay hidden until the first Update after enabling, which redraws at once because
        // nextChange is zero.
        nextChange = 0f;
        HideLines();
    }

    private void OnDisable()
    {
        nextChange = 0f;
        HideLines();
    }

    private void ConfigureLines()
    {
        // Clearing ready first means an early return below leaves Update idle.
        ready = false;
        HideLines();
        if (!arcMaterial || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        for (var index = 0; index < lines.Length; ++index)
        {
            if (!lines[index])
            {
                var child = transform.Find(ChildNames[index]);
                if (!child)
                {
                    child = new GameObject(ChildNames[index]).transform;
                    child.SetParent(transform, false);
                }
                // A line renderer is added to the child when it has none.
                lines[index] = child.GetComponent<LineRenderer>() ?? child.gameObject.AddComponent<LineRenderer>();
            }
            var line = lines[index];
            // The arc children take the staff's layer.
            line.gameObject.layer = gameObject.layer;
            line.transform.localPosition = Vector3.zero;
            line.transform.localRotation = Quaternion.identity;
            line.transform.localScale = Vector3.one;
            line.sharedMaterial = arcMaterial;
            line.useWorldSpace = false;
            line.loop = false;
            line.positionCount = PointCount;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            // These renderers use local space, so they move with the held model.
            line.startColor = new Color(0.65f, 0.86f, 1f, 0.95f);
            line.endColor = new Color(0.35f, 0.65f, 1f, 0.75f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Each line starts hidden; Update decides visibility on each redraw.
            line.enabled = false;
        }
        nextChange = 0f;
        ready = true;
    }

    private void Update()
    {
        if (!ready || Time.time < nextChange) return;
        // The next redraw comes 0.07 to 0.18 seconds later.
        nextChange = Time.time + Range(0.07f, 0.18f);
        for (var line = 0; line < lines.Length; ++line)
        {
            var renderer = lines[line];
            // The first arc shows on about 85 percent of redraws and the second on about 60
            // percent; a hidden arc keeps its old points.
            renderer.enabled = random.NextDouble() < (line == 0 ? 0.85 : 0.6);
            if (!renderer.enabled) continue;
            // Endpoints lie between 0.085 and 0.125 from the centre; midpoints are clamped to
            // MaximumRadius.
            var first = Direction() * Range(0.085f, 0.125f);
            var second = Direction() * Range(0.085f, 0.125f);
            // Endpoints closer than 0.06 (the square root of 0.0036) are replaced by a pair on
            // opposite sides of the centre, so every arc visibly spans the head.
            if ((second - first).sqrMagnitude < 0.0036f)
                second = -first;
            points[0] = first;
            points[PointCount - 1] = second;
            for (var index = 1; index < PointCount - 1; ++index)
            {
                // Interior points sit at 1/5, 2/5, 3/5 and 4/5 along the chord, then move 0.012 to
                // 0.04 in a random direction before clamping.
                var point = Vector3.Lerp(first, second, index / (float)(PointCount - 1));
                points[index] = Vector3.ClampMagnitude(point + Direction() * Range(0.012f, 0.04f),
                    MaximumRadius);
            }
            // Each arc gets one width for both ends, between 0.004 and 0.007.
            var width = Range(0.004f, 0.007f);
            renderer.startWidth = width;
            renderer.endWidth = width;
            renderer.SetPositions(points);
        }
    }

    /// <summary>Uniform sample on the unit sphere.</summary>
    private Vector3 Direction()
    {
        // A uniform z with a uniform azimuth, scaled by the ring radius sqrt(1 − z²), spreads
        // points evenly over the sphere.
        var z = Range(-1f, 1f);
        var angle = Range(0f, Mathf.PI * 2f);
        var ring = Mathf.Sqrt(1f - z * z);
        return new Vector3(ring * Mathf.Cos(angle), ring * Mathf.Sin(angle), z);
    }

    private float Range(float minimum, float maximum)
    {
        // NextDouble returns a value in [0, 1), so the result lies in [minimum, maximum).
        return minimum + (float)random.NextDouble() * (maximum - minimum);
    }

    private void HideLines()
    {
        // Slots that are still empty are skipped.
        for (var index = 0; index < lines.Length; ++index)
            if (lines[index]) lines[index].enabled = false;
    }
}
