// Stand-in for the game's Marrow classes (a plain stand-in of the game, see README): the player's rig as
// the host builds it, her health, hands and controllers, guns, blades and breakable props. The rig's
// calls only set its state; TAKEDAMAGE and TakeDamage lower a health, the player's no lower than 0.
using UnityEngine;
using Il2CppSLZ.Marrow.Data;

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Slicing, Blunt }
}

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public Health health;
    }

    public class PhysTorso
    {
        public Rigidbody rbPelvis, rbChest, rbHead;
    }

    public class PhysLeg
    {
        public Rigidbody _lowerRb;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public PhysTorso torso;
        public PhysLeg legLf, legRt;
        public Hand leftHand, rightHand;
        public bool _legsKinematic = true;
        public bool shutdown, ragdolled;

        public void ShutdownRig() { shutdown = true; }
        public void TurnOnRig() { shutdown = false; }
        public void RagdollRig() { ragdolled = true; }
        public void UnRagdollRig() { ragdolled = false; }
        public void PhysicalLegs() { _legsKinematic = false; }
    }

    public class ControllerRig : MonoBehaviour
    {
        public Transform vrRoot, headset;
        public BaseController leftController, rightController;
    }

    public class BaseController : MonoBehaviour { }

    public class Hand : MonoBehaviour
    {
        public Rigidbody rb;
        public GameObject attached;   // what the hand holds
    }

    public class Health : MonoBehaviour
    {
        public float max_Health = 100f, curr_Health = 100f;
    }

    public class Player_Health : Health
    {
        public void TAKEDAMAGE(float damage) { curr_Health = Mathf.Max(curr_Health - damage, 0f); }
    }

    public class Gun : MonoBehaviour
    {
        public Transform firePointTransform;
    }

    public class StabSlash : MonoBehaviour { }

    public class ObjectDestructible : MonoBehaviour
    {
        public float health = 100f;

        public void TakeDamage(Vector3 normal, float damage, bool critical, AttackType attackType) { health -= damage; }
    }
}
