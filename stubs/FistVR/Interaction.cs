// Stand-in for the game's API (FistVR): grabbable objects and the player's hands, so the
// project's components run without the game. The host (example/) moves the hands and calls
// Grab and Release where the player would.
using System;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public Transform PoseOverride;
        public bool EndInteractionIfDistant = true;

        /// <summary>The hand holding this, or null.</summary>
        [NonSerialized]
        public FVRViveHand m_hand;

        public bool IsHeld { get { return m_hand != null; } }

        /// <summary>The holding hand's rotation.</summary>
        protected Quaternion m_handRot { get { return m_hand != null ? m_hand.Input.Rot : Quaternion.identity; } }

        public virtual void Awake()
        {
        }

        public virtual void OnDestroy()
        {
        }

        private void Update()
        {
            FVRUpdate();
        }

        private void FixedUpdate()
        {
            FVRFixedUpdate();
        }

        public virtual void FVRUpdate()
        {
        }

        public virtual void FVRFixedUpdate()
        {
        }

        public virtual bool IsInteractable()
        {
            return true;
        }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
        }

        public virtual void UpdateInteraction(FVRViveHand hand)
        {
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_hand = null;
        }

        /// <summary>Ends the interaction with its hand and takes it out of that hand.</summary>
        public void ForceBreakInteraction()
        {
            if (m_hand == null)
                return;
            FVRViveHand hand = m_hand;
            if (hand.CurrentInteractable == this)
                hand.CurrentInteractable = null;
            EndInteraction(hand);
        }
    }

    /// <summary>What the hand's controller reads this frame; the host sets it.</summary>
    public class HandInput
    {
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.identity;
        public bool TriggerDown;
        public float TriggerFloat;
    }

    public class FVRHapticBuzzProfile : ScriptableObject
    {
        public AnimationCurve BuzzCurve;
        public float BuzzLength;
        public int Freq;
        public float AmpMult;
    }

    public class FVRHapticBuzzer
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = Profile("BeginInteraction");
        public FVRHapticBuzzProfile Buzz_GunShot = Profile("GunShot");

        private static FVRHapticBuzzProfile Profile(string name)
        {
            FVRHapticBuzzProfile profile = ScriptableObject.CreateInstance<FVRHapticBuzzProfile>();
            profile.name = name;
            return profile;
        }
    }

    /// <summary>The player's hand: it holds one object and updates it each frame.</summary>
    public class FVRViveHand : MonoBehaviour
    {
        public bool IsThisTheRightHand;
        public HandInput Input = new HandInput();
        public FVRHapticBuzzer Buzzer = new FVRHapticBuzzer();

        [NonSerialized]
        public FVRInteractiveObject CurrentInteractable;

        /// <summary>Takes hold of an object that allows it; false when it does not.</summary>
        public bool Grab(FVRInteractiveObject obj)
        {
            if (CurrentInteractable != null || !obj.IsInteractable())
                return false;
            CurrentInteractable = obj;
            obj.BeginInteraction(this);
            return true;
        }

        public void Release()
        {
            FVRInteractiveObject held = CurrentInteractable;
            CurrentInteractable = null;
            if (held != null)
                held.EndInteraction(this);
        }

        public void ForceSetInteractable(FVRInteractiveObject obj)
        {
            CurrentInteractable = obj;
        }

        public void Buzz(FVRHapticBuzzProfile profile)
        {
            string what = profile.name.Length > 0 ? profile.name : profile.BuzzLength + " s at " + profile.AmpMult;
            Debug.Log("[buzz] " + name + ": " + what);
        }

        private void Update()
        {
            if (CurrentInteractable != null)
                CurrentInteractable.UpdateInteraction(this);
        }
    }
}
