// Stand-in for the game's Il2CppSLZ.Marrow types that Vitals reads by member name: the rig and
// its health, the physics rig's pelvis, hands, inventory slots, NPC brains and controllers.
// The host builds them; controller inputs are plain fields it or a test sets.
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class RigManager : MonoBehaviour
{
    public Health health = new();
    public PhysicsRig physicsRig;
}

public class Health
{
    public float curr_Health = 100f, max_Health = 100f;
}

public class PhysicsRig : MonoBehaviour
{
    public PhysTorso torso = new();
}

public class PhysTorso
{
    public Rigidbody rbPelvis;
}

public class Hand : MonoBehaviour
{
    public GameObject m_CurrentAttachedGO;
}

public class InventorySlotReceiver : MonoBehaviour
{
    public GameObject _weaponHost;
}

public class AIBrain : MonoBehaviour
{
    public bool isDead;
}

public class BaseController : MonoBehaviour
{
    public bool A, B, Stick, Primary, Secondary, Menu, MenuTap;
    public float Trigger, Grip;
    public Vector2 Axis;

    public bool GetAButton() => A;
    public bool GetBButton() => B;
    public bool GetThumbStick() => Stick;
    public bool GetPrimaryInteractionButton() => Primary;
    public float GetTrigger() => Trigger;
    public bool GetSecondaryInteractionButton() => Secondary;
    public float GetGrip() => Grip;
    public bool GetMenuButton() => Menu;
    public bool GetMenuTap() => MenuTap;
    public Vector2 GetThumbStickAxis() => Axis;
}
