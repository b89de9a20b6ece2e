// Stand-in for the game's API (FistVR): physical objects, firearms, chambers, rounds and the
// game's managers, so the project's components run without the game. There is no ammo
// database and no player body beyond its IFF.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType
    {
    }

    public enum FireArmRoundClass
    {
    }

    /// <summary>An item's entry in the game's object list: the prefab it stands for.</summary>
    public class FVRObject : ScriptableObject
    {
        public GameObject Prefab;

        public GameObject GetGameObject()
        {
            return Prefab;
        }
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public FVRObject ObjectWrapper;

        /// <summary>Stows the object in a slot, or takes it out with null; the stand-in has no belt to move it to.</summary>
        public virtual void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
        }

        public virtual void OnCollisionEnter(Collision col)
        {
        }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public FVRFireArmChamber Chamber;
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public FVRFireArm Firearm;
        public bool IsFull;
        public bool IsSpent;
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        [System.Serializable]
        public class ProxyRound
        {
            public FVRObject ObjectWrapper;
        }

        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public Renderer UnfiredRenderer;
        /// <summary>The rounds palmed with this one, in the same hand.</summary>
        public List<ProxyRound> ProxyRounds = new List<ProxyRound>();

        /// <summary>
        /// Takes one round off a palmed stack: this round becomes the first palmed round (the last
        /// when not forward) and stays in its hand with the rest; with none palmed, destroyIfEmpty
        /// destroys it.
        /// </summary>
        public void CycleToProxy(bool forward, bool destroyIfEmpty)
        {
            if (ProxyRounds.Count == 0)
            {
                if (destroyIfEmpty)
                    Object.Destroy(gameObject);
                return;
            }
            int index = forward ? 0 : ProxyRounds.Count - 1;
            ObjectWrapper = ProxyRounds[index].ObjectWrapper;
            ProxyRounds.RemoveAt(index);
            UpdateProxyDisplay();
        }

        /// <summary>Nothing is drawn in the stand-in, so there is no proxy display to refresh.</summary>
        public void UpdateProxyDisplay()
        {
        }
    }

    /// <summary>The game's ammo manager. The stand-in has no ammo database, so no round has a mesh or material of its own.</summary>
    public static class AM
    {
        public static Mesh GetRoundMesh(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return null;
        }

        public static Material GetRoundMaterial(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return null;
        }
    }

    public class FVRPlayerBody
    {
        public int IFF;

        public int GetPlayerIFF()
        {
            return IFF;
        }
    }

    /// <summary>The game's manager.</summary>
    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody = new FVRPlayerBody();
    }
}
