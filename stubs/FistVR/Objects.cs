// Stand-in for the game the mod runs in: the interactive objects, hands, quickbelt slots and the spawn-lock
// copy. Plain fields that the mod reads, some by reflection under these names. Not the game: see README.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        /// <summary>The hand holding this object; null when not held.</summary>
        public FVRViveHand m_hand;
        public bool IsHeld => m_hand != null;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public FVRViveHand OtherHand;
        public FVRInteractiveObject CurrentInteractable;
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
    }

    /// <summary>Names a prefab.</summary>
    public class FVRObject : Object
    {
        public GameObject Prefab;
        public GameObject GetGameObject() => Prefab;
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public bool m_isSpawnLock;
        /// <summary>The quickbelt slot holding this object; null when not in one.</summary>
        public FVRQuickBeltSlot m_quickbeltSlot;
        /// <summary>The alternate grip in use, else null.</summary>
        public FVRAlternateGrip AltGrip;
        public List<FVRFireArmAttachmentMount> AttachmentMounts = new List<FVRFireArmAttachmentMount>();
        public FVRObject ObjectWrapper;

        /// <summary>A new object from ObjectWrapper's prefab at this object's pose; attachments are not copied.</summary>
        public virtual GameObject DuplicateFromSpawnLock(FVRViveHand hand) =>
            Instantiate(ObjectWrapper.GetGameObject(), transform.position, transform.rotation);
    }

    public interface IFVRDamageable
    {
    }
}
