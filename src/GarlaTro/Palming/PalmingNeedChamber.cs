using FistVR;
using UnityEngine;

namespace GarlaTro.Palming
{
    /// <summary>
    /// An empty chamber kept on a weapon that takes no magazine, so the game counts the weapon as
    /// needing a round while the chamber is enabled.
    /// </summary>
    public static class PalmingNeedChamber
    {
        /// <summary>Puts an empty chamber of the firearm's round type on a new child of the firearm.</summary>
        public static FVRFireArmChamber Attach(FVRFireArm firearm)
        {
            GameObject holder = new GameObject("PalmingNeedChamber");
            holder.transform.SetParent(firearm.transform, false);
            FVRFireArmChamber chamber = holder.AddComponent<FVRFireArmChamber>();
            chamber.RoundType = firearm.RoundType;
            chamber.Firearm = firearm;
            return chamber;
        }

        /// <summary>Switches whether the chamber counts as needing a round.</summary>
        public static void SetCounting(FVRFireArmChamber chamber, bool counting)
        {
            chamber.enabled = counting;
        }
    }
}
