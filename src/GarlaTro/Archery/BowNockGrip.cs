using FistVR;
using UnityEngine;

namespace GarlaTro.Archery
{
    /// <summary>
    /// A grab point on the string of a held bow. Its colliders are made triggers,
    /// and grabbing, holding and releasing it are passed on to the bow. It can
    /// only be grabbed while the bow itself is held.
    /// </summary>
    public class BowNockGrip : FVRInteractiveObject
    {
        [HideInInspector]
        public Bow Bow;

        public override void Awake()
        {
            base.Awake();
            // The grip can sit away from the bow body while the string is drawn, so distance must
            // not end the grab.
            EndInteractionIfDistant = false;
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                // As triggers the grip's colliders never push the bow, the arrow or the hand.
                c.isTrigger = true;
            }
        }

        public override bool IsInteractable()
        {
            // Bow is assigned by the bow at runtime; until then, or when the bow is not in a hand,
            // the grip cannot be grabbed.
            return Bow != null && Bow.IsHeld && base.IsInteractable();
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            if (Bow != null)
            {
                Bow.OnStringGrabbed(hand);
            }
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (Bow != null)
            {
                Bow.OnStringHeld(hand);
            }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            // The bow is told first so it can act on the string while this grip still counts as
            // held.
            if (Bow != null)
            {
                Bow.OnStringReleased(hand);
            }
            base.EndInteraction(hand);
        }
    }
}
