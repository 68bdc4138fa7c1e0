// Stand-in for the game's items: a held item is placed each frame at its parent object with its
// item's offsets, as the game does; the item kinds that the plugin names.
using GameNetcodeStuff;
using UnityEngine;

public class Item : Object {
    public string itemName;
    public Vector3 positionOffset, rotationOffset;
    public bool twoHandedAnimation;
}

public class GrabbableObject : MonoBehaviour {
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isPocketed;
    public Item itemProperties;
    public virtual void LateUpdate() {
        if (!parentObject) return;
        transform.SetPositionAndRotation(parentObject.position + parentObject.rotation * itemProperties.positionOffset,
            parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset));
    }
}

public class FlashlightItem : GrabbableObject { }
public class Shovel : GrabbableObject { }
public class JetpackItem : GrabbableObject { }
public class BeltBagItem : GrabbableObject { }
public class PatcherTool : GrabbableObject { }
public class CaveDwellerPhysicsProp : GrabbableObject { }
