using FistVR;
using UnityEngine;

namespace GarlaTro.Archery
{
    /// <summary>
    /// The crossbow's cocking handle: a grabbable kept on the carriage.
    ///
    /// Grabbing, holding and releasing it are passed on to the crossbow. It can
    /// only be grabbed while the crossbow is held and not locked.
    /// </summary>
    public class CrossbowCockingHandle : FVRInteractiveObject
    {
        [HideInInspector]
        public Crossbow Crossbow;

        public override bool IsInteractable()
        {
            return Crossbow != null && Crossbow.IsHeld && !Crossbow.IsLocked && base.IsInteractable();
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            if (Crossbow != null)
            {
                Crossbow.OnHandleGrabbed(hand);
            }
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (Crossbow != null)
            {
                Crossbow.OnHandleHeld(hand);
            }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            if (Crossbow != null)
            {
                Crossbow.OnHandleReleased(hand);
            }
            base.EndInteraction(hand);
        }
    }
}
