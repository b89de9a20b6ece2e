using System;
using UnityEngine;

namespace GarlaTro.Archery
{
    /// <summary>
    /// One limb bone and how far it bends at full draw: the axis it bends about, the angle at full draw,
    /// and its rest-pose local rotation.
    /// </summary>
    [Serializable]
    public class BowLimbFlex
    {
        public Transform Bone;
        /// <summary>
        /// The bend axis is in the bone's local space.
        /// </summary>
        public Vector3 LocalAxis = Vector3.forward;
        public float DegreesAtFullDraw = 0f;

        /// <summary>
        /// Hidden from the Inspector. It stays identity until assigned.
        /// </summary>
        [HideInInspector] public Quaternion RestLocalRotation = Quaternion.identity;

        public BowLimbFlex() { }
    }
}
