using FistVR;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarlaTro.Archery
{
    /// <summary>
    /// One string side and the limb it pulls. The rest poses and the bend
    /// direction are captured when the crossbow wakes.
    /// </summary>
    [Serializable]
    public class CrossbowSide
    {
        public Transform Limb;
        public Transform Tip;
        public Transform End;

        public Transform Hook;

        public float RelaxedDegrees = 13f;

        [HideInInspector]
        public Quaternion LimbRestLocal = Quaternion.identity;
        [HideInInspector]
        public Quaternion TipRestLocal = Quaternion.identity;
        /// <summary>The direction FROM tip TO hook at rest, tip-local.</summary>
        [HideInInspector]
        public Vector3 TipRestDir = Vector3.right;
        [HideInInspector]
        public Vector3 EndRestLocal = Vector3.zero;

        /// <summary>+1 if a positive turn about ArrowRest.up moves this limb's tip along ArrowRest.forward.</summary>
        [HideInInspector]
        public float Sign = 1f;
    }

    /// <summary>
    /// A bone kept aimed at a target, e.g. a spring at a limb tip.
    /// </summary>
    [Serializable]
    public class CrossbowAimLink
    {
        public Transform Bone;
        public Transform Target;
        [HideInInspector]
        public Quaternion RestLocal = Quaternion.identity;
        [HideInInspector]
        public Vector3 RestDir = Vector3.right;
    }

    /// <summary>
    /// Crossbow: a cocking handle and a carriage that pulls the string. The
    /// player pulls the handle back, the carriage catches and locks, and the
    /// trigger releases it.
    /// </summary>
    public class Crossbow : FVRFireArm
    {
        [Header("Rig")]
        public Transform ArrowRest;

        public Transform Carriage;

        public CrossbowSide[] Sides;
        public CrossbowAimLink[] SpringAims;

        [Header("Stretching string")]
        public LineRenderer StringLine;

        [Header("Cocking (the player pulls the string itself back)")]
        public CrossbowCockingHandle Handle;

        [Header("Audio (optional)")]
        public AudioSource Audio;
        public AudioClip LoadSound;
        public AudioClip LockClip;
        public AudioClip FireClip;
        public AudioClip DryClick;

        public float CockTravel = 0.3166f;

        public float StringWidth = 0.002f;

        public float LockAt = 0.95f;
        public float CatchSnapSpeed = 10f;

        public float ReturnSpeed = 2.5f;

        public float FireSnapSpeed = 14f;

        [Header("Shot")]
        public float BoltSpeed = 70f;

        public bool AllowDryFire = false;

        public float LoadRadius = 0.06f;
        public float MaxLoadAngle = 30f;
        public float TriggerBreakThreshold = 0.8f;
        public float TriggerResetThreshold = 0.2f;

        private Vector3 m_carriageCockedLocal;
        private Collider[] m_ownColliders;
        private ArrowRef m_loaded;
        private FVRFireArmChamber m_needChamber;

        private float m_cock;        // 0 relaxed, 1 cocked
        private float m_cockTarget;
        private float m_grabOffset;
        private bool m_handleHeld;
        private bool m_locked;
        private bool m_firing;
        private bool m_catching;
        private bool m_hasTriggerCycled;

        private readonly List<ArrowRef> m_arrowBuf = new List<ArrowRef>();

        public bool IsLocked { get { return m_locked; } }
        public float Cock01 { get { return m_cock; } }
        public ArrowRef LoadedArrow { get { return m_loaded; } }

        /// <summary>
        /// Sets up the rig from the prefab's saved pose; the cocked carriage spot and the rest
        /// poses must be captured before anything is moved.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            if (ArrowRest == null)
            {
                Debug.LogWarning("Crossbow: ArrowRest is not set; using the root (+Z = shot direction).", this);
                ArrowRest = transform;
            }

            m_ownColliders = GetComponentsInChildren<Collider>();
            m_needChamber = GarlaTro.Palming.PalmingNeedChamber.Attach(this);
            GarlaTro.Palming.PalmingNeedChamber.SetCounting(m_needChamber, false);
            if (Handle != null)
            {
                Handle.Crossbow = this;
            }

            if (Carriage != null)
            {
                // The carriage is authored at full cock, so its saved position is the cocked spot;
                // the relaxed spot is derived by RelaxedPoint.
                m_carriageCockedLocal = ArrowRest.InverseTransformPoint(Carriage.position);
            }

            CacheRestPose();
            // DetectLimbSigns turns the limbs from their current pose, here the rest pose just cached.
            DetectLimbSigns();

            // Starts relaxed, whatever pose the prefab was saved in.
            m_cock = 0f;
            m_locked = false;

            if (StringLine != null)
            {
                StringLine.useWorldSpace = true;
                StringLine.positionCount = 4;
                StringLine.startWidth = StringWidth;
                StringLine.endWidth = StringWidth;
            }
        }

        /// <summary>
        /// Snapshots the rest pose of the limbs, tips, string ends and springs
        /// that the Apply methods drive later, as the prefab was saved.
        /// </summary>
        private void CacheRestPose()
        {
            if (Sides != null)
            {
                for (int i = 0; i < Sides.Length; i++)
                {
                    CrossbowSide side = Sides[i];
                    if (side == null)
                    {
                        continue;
                    }

                    if (side.Hook == null)
                    {
                        // A side with no hook of its own pulls on the carriage.
                        side.Hook = Carriage;
                    }

                    if (side.Limb != null)
                    {
                        side.LimbRestLocal = side.Limb.localRotation;
                    }
                    if (side.Tip != null && side.Hook != null)
                    {
                        side.TipRestLocal = side.Tip.localRotation;
                        // Stored as a tip-local direction so ApplyStrings can turn the tip from
                        // its rest pose toward wherever the hook is now.
                        side.TipRestDir = side.Tip.InverseTransformPoint(side.Hook.position).normalized;
                    }
                    if (side.End != null)
                    {
                        side.EndRestLocal = side.End.localPosition;
                    }
                }
            }

            if (SpringAims != null)
            {
                for (int i = 0; i < SpringAims.Length; i++)
                {
                    CrossbowAimLink link = SpringAims[i];
                    if (link == null || link.Bone == null || link.Target == null)
                    {
                        continue;
                    }
                    link.RestLocal = link.Bone.localRotation;
                    link.RestDir = link.Bone.InverseTransformPoint(link.Target.position).normalized;
                }
            }
        }

        /// <summary>
        /// Works out which way each limb bends from the rig itself.
        /// Tries a small rotation about ArrowRest.up and keeps whichever carries
        /// the tip along ArrowRest.forward, i.e. toward the relaxed pose.
        /// Run again from the component's context menu if the limbs are
        /// re-authored: it writes only the Sign fields.
        /// </summary>
        [ContextMenu("Re-Detect Limb Directions")]
        public void DetectLimbSigns()
        {
            if (Sides == null)
            {
                return;
            }

            for (int i = 0; i < Sides.Length; i++)
            {
                CrossbowSide side = Sides[i];
                if (side == null || side.Limb == null || side.Tip == null || side.Limb.parent == null)
                {
                    continue;
                }

                Vector3 axis = side.Limb.parent.InverseTransformDirection(ArrowRest.up);
                Vector3 before = side.Tip.position;
                Quaternion pose = side.Limb.localRotation;
                // A 5 degree test turn from the limb's current pose; the limb is put back straight
                // after, so only Sign changes.
                side.Limb.localRotation = Quaternion.AngleAxis(5f, axis) * pose;
                float gain = Vector3.Dot(side.Tip.position - before, ArrowRest.forward);
                side.Limb.localRotation = pose;

                side.Sign = gain >= 0f ? 1f : -1f;
            }
        }

        /// <summary>
        /// Where the carriage sits when relaxed: the carriage's cocked spot pushed
        /// forward along the rail by CockTravel.
        /// </summary>
        private Vector3 RelaxedPoint()
        {
            // Example: with CockTravel 0.3166 the relaxed carriage sits 0.3166 m ahead of the
            // cocked spot along ArrowRest.forward.
            return ArrowRest.TransformPoint(m_carriageCockedLocal) + ArrowRest.forward * CockTravel;
        }

        // ---------------- cocking ----------------

        public void OnHandleGrabbed(FVRViveHand hand)
        {
            m_handleHeld = true;
            m_cockTarget = m_cock;
            // Offset keeps the current cock when grabbed: if the hand is 0.05 m behind the cock
            // position, later pulls subtract those 0.05 m so the handle does not jump.
            m_grabOffset = Vector3.Dot(hand.Input.Pos - RelaxedPoint(), -ArrowRest.forward) - (CockTravel * m_cock);
        }

        public void OnHandleHeld(FVRViveHand hand)
        {
            float pull = Vector3.Dot(hand.Input.Pos - RelaxedPoint(), -ArrowRest.forward) - m_grabOffset;
            // Pull in metres over CockTravel gives 0..1; a near-zero travel gives 0 instead of a
            // divide by zero.
            m_cockTarget = Mathf.Clamp01(CockTravel > 0.0001f ? pull / CockTravel : 0f);
        }

        public void OnHandleReleased(FVRViveHand hand)
        {
            m_handleHeld = false;
        }

        // ---------------- arrow ----------------

        /// <summary>Called when an arrow comes off the string.</summary>
        public void ArrowUnnocked(Component arrow)
        {
            ArrowRef a = ArrowRef.Of(arrow);
            if (a != null)
            {
                Unnock(a);
            }
        }

        /// <summary>Forgets the loaded arrow if it is this one.</summary>
        public void Unnock(ArrowRef arrow)
        {
            if (m_loaded == arrow)
            {
                m_loaded = null;
            }
        }

        /// <summary>Loads a loose arrow lying at the rest, only while locked.</summary>
        private void TryLoad()
        {
            // Only a locked crossbow takes an arrow, and only one at a time.
            if (m_loaded != null || !m_locked)
            {
                return;
            }

            ArrowRef.All(m_arrowBuf);
            for (int i = 0; i < m_arrowBuf.Count; i++)
            {
                ArrowRef a = m_arrowBuf[i];
                if (a == null || !a.IsLoose || a.IsHeld || a.NockPoint == null)
                {
                    continue;
                }
                // Squared distances avoid a square root; LoadRadius 0.06 compares against 0.0036.
                if ((a.NockPoint.position - ArrowRest.position).sqrMagnitude > LoadRadius * LoadRadius)
                {
                    continue;
                }
                if (Vector3.Angle(a.transform.forward, ArrowRest.forward) > MaxLoadAngle)
                {
                    continue;
                }

                // The first arrow that qualifies wins; break stops a second one being nocked.
                m_loaded = a;
                a.OnNocked(this, m_ownColliders);
                Play(LoadSound);
                break;
            }
        }

        // ---------------- trigger ----------------

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            m_hasTriggerCycled = false;
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);

            float trigger = hand.Input.TriggerFloat;
            // Fires once per pull: the trigger must drop to TriggerResetThreshold before another
            // break above TriggerBreakThreshold counts.
            if (!m_hasTriggerCycled)
            {
                if (trigger >= TriggerBreakThreshold)
                {
                    m_hasTriggerCycled = true;
                    if (m_locked)
                    {
                        TryFire(hand);
                    }
                }
            }
            else
            {
                if (trigger <= TriggerResetThreshold)
                {
                    m_hasTriggerCycled = false;
                }
            }
        }

        private void TryFire(FVRViveHand hand)
        {
            if (!m_locked || m_firing)
            {
                return;
            }

            // Unloaded with dry fire off only clicks and stays locked.
            if (m_loaded == null && !AllowDryFire)
            {
                Play(DryClick);
                return;
            }

            // Unlocking with m_firing set makes UpdateCock snap the string forward instead of
            // following the handle.
            m_locked = false;
            m_firing = true;

            if (m_loaded != null)
            {
                ArrowRef arrow = m_loaded;
                m_loaded = null;
                arrow.Launch(ArrowRest.forward * BoltSpeed, m_ownColliders,
                    GM.CurrentPlayerBody.GetPlayerIFF(), 1f);
                Play(FireClip);
                hand.Buzz(hand.Buzzer.Buzz_GunShot);
            }
            else
            {
                Play(DryClick);
            }
        }

        // ---------------- per-frame ----------------

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            // The chamber counts as needing a round only while cocked and empty.
            GarlaTro.Palming.PalmingNeedChamber.SetCounting(m_needChamber, m_locked && m_loaded == null);
            // Order matters: loading and cocking set state, then the carriage, limbs, strings,
            // springs and line are placed, and the arrow is pinned last to the new pose.
            TryLoad();
            UpdateCock();
            ApplyCarriage();
            ApplyLimbs();
            ApplyStrings();
            ApplySprings();
            ApplyStringLine();
            FollowLoadedArrow();
        }

        private void UpdateCock()
        {
            if (m_firing)
            {
                // Snap back to relaxed after the shot.
                m_cock = Mathf.MoveTowards(m_cock, 0f, FireSnapSpeed * Time.deltaTime);
                // MoveTowards stops exactly at 0, so this ends the firing state.
                if (m_cock <= 0f)
                {
                    m_firing = false;
                }
                return;
            }

            if (m_locked)
            {
                return;
            }

            // After passing LockAt the handle is out of play; the string finishes on its own at
            // CatchSnapSpeed per second.
            if (m_catching)
            {
                // Snaps to full cock and locks on its own.
                m_cock = Mathf.MoveTowards(m_cock, 1f, CatchSnapSpeed * Time.deltaTime);
                if (m_cock >= 1f)
                {
                    Lock();
                }
                return;
            }

            if (m_handleHeld)
            {
                m_cock = m_cockTarget;
            }
            else
            {
                // Released before the catch, the string drifts back to relaxed at ReturnSpeed per
                // second.
                m_cock = Mathf.MoveTowards(m_cock, 0f, ReturnSpeed * Time.deltaTime);
            }

            if (m_cock >= LockAt)
            {
                BeginCatch();
            }
        }

        /// <summary>
        /// The final click of a text-book crossbow: the carriage releases the
        /// handle and snaps the last of the way into the notch by itself. If the
        /// handle is held at that instant it is knocked out of the player's hand,
        /// same as a firearm's slide.
        /// </summary>
        private void BeginCatch()
        {
            m_catching = true;
            if (Handle != null && Handle.IsHeld)
            {
                Handle.ForceBreakInteraction();
            }
        }

        /// <summary>
        /// Only called from UpdateCock's catching branch, once the snap reaches
        /// full cock.
        /// </summary>
        private void Lock()
        {
            m_locked = true;
            m_catching = false;
            m_cock = 1f;
            // A trigger already squeezed at lock must be let go first, or the crossbow would fire
            // the moment it locks.
            m_hasTriggerCycled = m_hand != null && m_hand.Input.TriggerFloat >= TriggerBreakThreshold;
            Play(LockClip);

            if (Handle != null && Handle.IsHeld)
            {
                FVRViveHand heldBy = Handle.m_hand;
                Handle.ForceBreakInteraction();
                if (heldBy != null)
                {
                    heldBy.Buzz(heldBy.Buzzer.Buzz_GunShot);
                }
            }
        }

        // ---------------- applying ----------------

        private void ApplyCarriage()
        {
            if (Carriage == null)
            {
                return;
            }

            Carriage.position = ArrowRest.TransformPoint(m_carriageCockedLocal)
                                + (ArrowRest.forward * (CockTravel * (1f - m_cock)));

            if (Handle != null)
            {
                // The handle rides on the carriage, so it follows wherever the cock puts it.
                Handle.transform.position = Carriage.position;
            }
        }

        private void ApplyLimbs()
        {
            if (Sides == null)
            {
                return;
            }

            for (int i = 0; i < Sides.Length; i++)
            {
                CrossbowSide side = Sides[i];
                if (side == null || side.Limb == null || side.Limb.parent == null)
                {
                    continue;
                }

                Vector3 axis = side.Limb.parent.InverseTransformDirection(ArrowRest.up);
                // Example: RelaxedDegrees 13 at cock 0.5 turns the limb 6.5 degrees from its
                // cocked rest, toward relaxed via Sign.
                side.Limb.localRotation = Quaternion.AngleAxis(side.Sign * side.RelaxedDegrees * (1f - m_cock), axis)
                                          * side.LimbRestLocal;
            }
        }

        /// <summary>
        /// Aims each limb's string end at its hook, from the current pose, so the
        /// bend follows the actual string: the direction tip to hook is whatever
        /// it is right now.
        /// </summary>
        private void ApplyStrings()
        {
            if (Sides == null)
            {
                return;
            }

            for (int i = 0; i < Sides.Length; i++)
            {
                CrossbowSide side = Sides[i];
                if (side == null || side.Tip == null || side.Hook == null || side.Tip.parent == null)
                {
                    continue;
                }

                Vector3 end = side.Hook.position - side.Tip.position;
                float stringLength = end.magnitude;
                // Tip and hook on top of each other give no direction, so that side is left as is.
                if (stringLength < 0.00001f)
                {
                    continue;
                }

                Vector3 limbDir = side.TipRestLocal * side.TipRestDir;
                Vector3 endDir = side.Tip.parent.InverseTransformDirection(end / stringLength);
                side.Tip.localRotation = Quaternion.FromToRotation(limbDir, endDir) * side.TipRestLocal;

                // Keep the length the string actually has.
                if (side.End != null && side.EndRestLocal.sqrMagnitude > 1e-10f)
                {
                    // The end offset is in the tip's local space, so world length is divided by
                    // its scale; the floor avoids a divide by zero.
                    float scale = Mathf.Max(0.00001f, side.Tip.lossyScale.x);
                    side.End.localPosition = side.EndRestLocal.normalized * (stringLength / scale);
                }
            }
        }

        /// <summary>
        /// Keeps each spring bone swung round to its target, so it always
        /// reaches the limb tip no matter how far the limb has been drawn.
        /// </summary>
        private void ApplySprings()
        {
            if (SpringAims == null)
            {
                return;
            }

            for (int i = 0; i < SpringAims.Length; i++)
            {
                CrossbowAimLink link = SpringAims[i];
                if (link == null || link.Bone == null || link.Target == null || link.Bone.parent == null)
                {
                    continue;
                }

                Vector3 to = link.Target.position - link.Bone.position;
                if (to.sqrMagnitude < 1e-10f)
                {
                    continue;
                }

                Vector3 restDir = link.RestLocal * link.RestDir;
                Vector3 toDir = link.Bone.parent.InverseTransformDirection(to.normalized);
                link.Bone.localRotation = Quaternion.FromToRotation(restDir, toDir) * link.RestLocal;
            }
        }

        /// <summary>
        /// tip0 -> hook0 -> hook1 -> tip1: exactly where the string is.
        /// </summary>
        private void ApplyStringLine()
        {
            // The line needs both sides; a bow with more uses only the first two.
            if (StringLine == null || Sides == null || Sides.Length < 2)
            {
                return;
            }

            CrossbowSide a = Sides[0];
            CrossbowSide b = Sides[1];
            if (a == null || b == null || a.Tip == null || b.Tip == null || a.Hook == null || b.Hook == null)
            {
                return;
            }

            StringLine.SetPosition(0, a.Tip.position);
            StringLine.SetPosition(1, a.Hook.position);
            StringLine.SetPosition(2, b.Hook.position);
            StringLine.SetPosition(3, b.Tip.position);
        }

        /// <summary>While loaded the arrow is pinned to the rest, pointing along
        /// the shot with its nock on ArrowRest.</summary>
        private void FollowLoadedArrow()
        {
            if (m_loaded == null)
            {
                return;
            }

            Transform arrow = m_loaded.transform;
            arrow.rotation = Quaternion.LookRotation(ArrowRest.forward, ArrowRest.up);
            // Rotation is set first so the nock offset is measured in the final orientation.
            arrow.position += ArrowRest.position - m_loaded.NockPoint.position;
        }

        // ---------------- interaction ----------------

        public override void EndInteraction(FVRViveHand hand)
        {
            // Letting go of the crossbow also drops the cocking handle, which cannot be held
            // without it.
            if (Handle != null && Handle.IsHeld)
            {
                Handle.ForceBreakInteraction();
            }
            m_hasTriggerCycled = false;

            base.EndInteraction(hand);
        }

        public override void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            // A loaded arrow is released loose before the weapon goes onto a belt slot.
            if (slot != null && m_loaded != null)
            {
                // Putting it on the belt drops the loaded arrow loose.
                ArrowRef released = m_loaded;
                m_loaded = null;
                released.ReleaseToLoose();
            }

            base.SetQuickBeltSlot(slot);
        }

        private void Play(AudioClip clip)
        {
            if (Audio != null && clip != null)
            {
                Audio.PlayOneShot(clip);
            }
        }
    }
}
