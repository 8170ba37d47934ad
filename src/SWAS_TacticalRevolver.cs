/*
 * Copies the attachments on a spawn-locked revolver onto the duplicate that the base call returns.
 * DuplicateFromSpawnLock passes the source and the duplicate to CopyAttachments. CopyAttachments
 * collects each object's mounts, pairs them by transform path, and hands each attachment to
 * CopyOneAttachment. That method spawns the attachment's prefab at the matching pose, applies its
 * saved flags and attaches it to the paired mount. It then calls CopyAttachments again with the
 * original and its copy, so attachments on attachments are copied too, with depth counted against
 * MaxDepthGuard.
 */
using UnityEngine;
using FistVR;
using System.Collections.Generic;

public class SWAS_TacticalRevolver : SingleActionRevolver
{
    /// <summary>
    /// Recursion stops once depth exceeds this, so at most 101 nested levels (depth 0 to 100) are
    /// copied.
    /// </summary>
    private const int MaxDepthGuard = 100;

    /// <summary>
    /// Flag keys removed before the copied settings are applied, so the duplicate does not take
    /// these entries from the original.
    /// </summary>
    private static readonly string[] SkipFlags = { "GUID", "QuickBeltSpecialStateEngaged" };

    public override GameObject DuplicateFromSpawnLock(FVRViveHand hand)
    {
        GameObject dup = base.DuplicateFromSpawnLock(hand);
        if (dup == null) return dup;

        FVRPhysicalObject dupPO = dup.GetComponent<FVRPhysicalObject>();
        // There is nothing to copy onto when the duplicate has no physical object or is this same
        // object.
        if (dupPO == null || dupPO == this) return dup;

        // Any exception from copying is logged and swallowed, so the duplicate is still returned,
        // possibly with some attachments missing.
        try
        {
            CopyAttachments(this, dupPO, 0);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SWAS] Could not copy attachments onto the duplicate: " + e);
        }

        return dup;
    }

    private static void CopyAttachments(FVRPhysicalObject src, FVRPhysicalObject dst, int depth)
    {
        if (src == null || dst == null || depth > MaxDepthGuard) return;

        List<FVRFireArmAttachmentMount> srcMounts = CollectMounts(src);
        List<FVRFireArmAttachmentMount> dstMounts = CollectMounts(dst);

        // Pair mounts by their path relative to the root, so sub-mounts line up even
        // when the root object has more than one mount.
        Dictionary<string, Queue<FVRFireArmAttachmentMount>> dstByPath = new Dictionary<string, Queue<FVRFireArmAttachmentMount>>();
        foreach (FVRFireArmAttachmentMount dstMount in dstMounts)
        {
            // Mounts that share a path are queued in the order CollectMounts returned them, which
            // is the order source mounts with that path will dequeue them.
            string path = PathOf(dstMount.transform, dst.transform);
            Queue<FVRFireArmAttachmentMount> queue;
            if (!dstByPath.TryGetValue(path, out queue))
            {
                queue = new Queue<FVRFireArmAttachmentMount>();
                dstByPath[path] = queue;
            }
            queue.Enqueue(dstMount);
        }

        foreach (FVRFireArmAttachmentMount srcMount in srcMounts)
        {
            // Every mount takes its partner first, an empty one too, so mounts that share a path
            // stay paired in order.
            FVRFireArmAttachmentMount dstMount = null;
            Queue<FVRFireArmAttachmentMount> candidates;
            if (dstByPath.TryGetValue(PathOf(srcMount.transform, src.transform), out candidates) && candidates.Count > 0)
            {
                dstMount = candidates.Dequeue();
            }

            if (srcMount == null || srcMount.AttachmentsList == null || srcMount.AttachmentsList.Count == 0)
            {
                continue;
            }

            // This happens when the copy has no mount at this path, or fewer mounts share the path
            // than on the source.
            if (dstMount == null)
            {
                Debug.LogWarning("[SWAS] No matching mount on the copy for '" + srcMount.name + "'; its attachments were not copied.");
                continue;
            }

            // Snapshot the list, skipping destroyed entries.
            List<FVRPhysicalObject> originals = new List<FVRPhysicalObject>();
            foreach (FVRPhysicalObject original in srcMount.AttachmentsList)
            {
                if (original != null) originals.Add(original);
            }

            // Each attachment is copied inside its own try, so one failure only skips that
            // attachment and the loop goes on.
            foreach (FVRPhysicalObject original in originals)
            {
                try
                {
                    CopyOneAttachment(original, srcMount, dstMount, src, dst, depth);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[SWAS] Could not copy attachment '" + (original != null ? original.name : "null") + "': " + e);
                }
            }
        }
    }

    private static void CopyOneAttachment(
        FVRPhysicalObject original,
        FVRFireArmAttachmentMount srcMount,
        FVRFireArmAttachmentMount dstMount,
        FVRPhysicalObject src,
        FVRPhysicalObject dst,
        int depth)
    {
        FVRFireArmAttachment originalAttachment = original as FVRFireArmAttachment;
        // Only FVRFireArmAttachment objects with an ObjectWrapper can be respawned; anything else
        // on the mount is skipped with a warning.
        if (originalAttachment == null || originalAttachment.ObjectWrapper == null)
        {
            Debug.LogWarning("[SWAS] Skipped '" + original.name + "': it has no object wrapper to spawn a copy from.");
            return;
        }

        GameObject prefab = originalAttachment.ObjectWrapper.GetGameObject();
        if (prefab == null)
        {
            Debug.LogWarning("[SWAS] Skipped '" + original.name + "': its prefab could not be loaded.");
            return;
        }

        // Maps the original's world position into src's local space and back out through dst. For
        // example, if dst is src moved 1 m along x with the same rotation, the copy lands 1 m
        // along x from the original.
        Vector3 position = dst.transform.TransformPoint(
            src.transform.InverseTransformPoint(originalAttachment.transform.position));
        // Same mapping for rotation: the original's rotation relative to src is applied on top of
        // dst's rotation.
        Quaternion rotation = dst.transform.rotation * Quaternion.Inverse(src.transform.rotation) * originalAttachment.transform.rotation;

        GameObject instance = Object.Instantiate(prefab, position, rotation);
        FVRFireArmAttachment copy = instance.GetComponent<FVRFireArmAttachment>();
        // A prefab without an attachment component is destroyed rather than left in the scene.
        if (copy == null)
        {
            Object.Destroy(instance);
            return;
        }

        // Carry over the original's saved settings.
        try
        {
            Dictionary<string, string> flags = originalAttachment.GetFlagDic();
            if (flags != null)
            {
                // Copy before filtering, so the original's dictionary isn't mutated.
                Dictionary<string, string> clean = new Dictionary<string, string>(flags);
                foreach (string bad in SkipFlags) clean.Remove(bad);
                copy.ConfigureFromFlagDic(clean);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SWAS] Could not copy the settings of '" + original.name + "': " + e);
        }

        // The computed pose is set again after the flags are applied, before scaling and
        // attaching.
        instance.transform.rotation = rotation;
        instance.transform.position = position;

        try
        {
            // Scaling is tried only when both the copy and the destination mount allow it; a
            // failure is logged and attaching still goes ahead.
            if (copy.CanScaleToMount && dstMount.CanThisRescale())
            {
                copy.ScaleToMount(dstMount);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SWAS] Could not scale '" + original.name + "' to its mount: " + e);
        }

        copy.AttachToMount(dstMount, false);

        // A freshly spawned suppressor may need its well situated; failure here is harmless.
        try
        {
            Suppressor suppressor = copy as Suppressor;
            if (suppressor != null) suppressor.AutoMountWell();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[SWAS] Suppressor setup failed for '" + original.name + "': " + e);
        }

        // Recurses with the original and its copy as the new source and destination pair, so
        // mounts on the attachment get filled in; depth + 1 counts toward MaxDepthGuard.
        CopyAttachments(originalAttachment, copy, depth + 1);
    }

    // All mounts owned by an object: those it declares in AttachmentMounts, plus any nested
    // further down whose Parent or MyObject is the owner, each with its sub-mounts.
    private static List<FVRFireArmAttachmentMount> CollectMounts(FVRPhysicalObject owner)
    {
        List<FVRFireArmAttachmentMount> result = new List<FVRFireArmAttachmentMount>();

        if (owner.AttachmentMounts != null)
        {
            foreach (FVRFireArmAttachmentMount mount in owner.AttachmentMounts)
            {
                AddMount(mount, result);
            }
        }

        // The search includes inactive children, and only mounts whose Parent or MyObject is the
        // owner are kept, so mounts owned by other objects in the hierarchy are skipped.
        foreach (FVRFireArmAttachmentMount mount in owner.GetComponentsInChildren<FVRFireArmAttachmentMount>(true))
        {
            if (mount == null) continue;

            bool ownedByOwner = mount.Parent == owner || mount.MyObject == owner;
            if (!ownedByOwner) continue;

            AddMount(mount, result);
        }

        return result;
    }

    private static void AddMount(FVRFireArmAttachmentMount mount, List<FVRFireArmAttachmentMount> result)
    {
        // The Contains check stops a mount listed in both AttachmentMounts and the child search
        // from appearing twice. It also stops a SubMounts chain that loops back from recursing
        // without end.
        if (mount == null || result.Contains(mount)) return;

        result.Add(mount);

        if (mount.SubMounts != null)
        {
            foreach (FVRFireArmAttachmentMount subMount in mount.SubMounts)
            {
                AddMount(subMount, result);
            }
        }
    }

    /// <summary>
    /// Builds a slash-separated name path from t up to root. A mount named TopRail under Frame
    /// under root gives "/Frame/TopRail", and root itself gives "". A transform outside root's
    /// hierarchy yields its path up to the scene root.
    /// </summary>
    private static string PathOf(Transform t, Transform root)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        while (t != null && t != root)
        {
            sb.Insert(0, "/" + t.name);
            t = t.parent;
        }
        return sb.ToString();
    }
}
