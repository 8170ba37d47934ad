// Stand-in for the game's attachments and their mounts. Not the game: see README.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
        public List<FVRFireArmAttachment> AttachmentsList = new List<FVRFireArmAttachment>();
        public FVRPhysicalObject Parent;
        public FVRPhysicalObject MyObject;
        public FVRFireArmAttachmentMount[] SubMounts;
        public bool CanRescale = true;

        public bool CanThisRescale() => CanRescale;
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public bool CanScaleToMount = true;
        public FVRFireArmAttachmentMount curMount;
        Dictionary<string, string> _flags = new Dictionary<string, string>();

        /// <summary>Takes the mount's scale.</summary>
        public void ScaleToMount(FVRFireArmAttachmentMount mount) => transform.localScale = mount.transform.lossyScale;

        /// <summary>Parents this to the mount and adds it to the mount's list.</summary>
        public void AttachToMount(FVRFireArmAttachmentMount mount, bool playSound)
        {
            curMount = mount;
            transform.SetParent(mount.transform, true);
            mount.AttachmentsList.Add(this);
        }

        /// <summary>The saved settings, as strings.</summary>
        public Dictionary<string, string> GetFlagDic() => _flags;

        public void ConfigureFromFlagDic(Dictionary<string, string> flags) => _flags = new Dictionary<string, string>(flags);
    }

    public class Suppressor : FVRFireArmAttachment
    {
        /// <summary>Lines the suppressor up on its mount.</summary>
        public void AutoMountWell()
        {
            if (curMount == null) return;
            transform.position = curMount.transform.position;
            transform.rotation = curMount.transform.rotation;
        }
    }
}
