/*
 * Places an arc object between two points and replicates both points through the object's ZDO. The
 * owner applies them at once, and other peers apply them once the values arrive. The transform is
 * set at most once per instance.
 */
using UnityEngine;

namespace StaffsOfFracturing.Networking;

internal sealed class NetworkArcBehaviour : MonoBehaviour
{
    private static readonly int StartHash = "sof_arc_start".GetStableHashCode();
    private static readonly int EndHash = "sof_arc_end".GetStableHashCode();
    private ZNetView networkView;
    private bool applied;

    private void Awake()
    {
        networkView = GetComponent<ZNetView>();
    }

    internal void Initialize(Vector3 start, Vector3 end)
    {
        // Only the owner writes the endpoints. On other peers this call does nothing, and Update
        // reads the endpoints instead.
        if (!networkView || !networkView.IsValid() || !networkView.IsOwner())
        {
            return;
        }

        networkView.GetZDO().Set(StartHash, start);
        networkView.GetZDO().Set(EndHash, end);
        Apply(start, end);
    }

    private void Update()
    {
        if (applied || !networkView || !networkView.IsValid())
        {
            return;
        }

        ZDO zdo = networkView.GetZDO();
        // Both vectors must be present. Until they replicate, the check repeats every frame.
        if (zdo.GetVec3(StartHash, out Vector3 start) &&
            zdo.GetVec3(EndHash, out Vector3 end))
        {
            Apply(start, end);
        }
    }

    private void Apply(Vector3 start, Vector3 end)
    {
        Vector3 delta = end - start;
        float length = delta.magnitude;
        // Segments shorter than 0.05 units leave applied false, so Update keeps retrying the same
        // stored values.
        if (length < 0.05f)
        {
            return;
        }

        transform.position = start;
        transform.rotation = Quaternion.LookRotation(delta / length);
        // Scale equals the length on every axis, e.g. endpoints 4 units apart give a scale of 4.
        transform.localScale = Vector3.one * length;
        applied = true;
    }
}
