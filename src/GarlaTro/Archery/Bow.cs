/*
 * Simulates a drawn bow on a held firearm. While the bow is held, each frame looks for a loose
 * arrow, held in the other hand, whose shaft lies inside a capsule nock zone, and swaps it for a
 * mesh-only copy that rides the string. The string grip's grab, hold and release callbacks turn
 * hand position into a clamped draw distance and lateral offset, and tear the arrow back off on a
 * fast or long pull. On release, the draw fraction sets a speed, and the real round is recreated
 * from its wrapper and launched. The shared draw, lateral and nocked-round state drives the string
 * bone, limbs, line renderer and arrow copy, both in FVRUpdate and once more before the first
 * camera cull of each frame.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace GarlaTro.Archery
{
    // Recurve bow. An arrow held into the nock zone nocks itself; the string is drawn
    // through a separate grip, and on release the real round is spawned and launched
    // with a speed matched to the draw.
    public class Bow : FVRFireArm
    {
        /// <summary>
        /// StringBone is moved to the computed nock every update. Its rest position relative to
        /// ArrowRest is captured in Awake, so it must sit undrawn when the bow wakes.
        /// </summary>
        [Header("Rig")]
        public Transform StringBone;
        /// <summary>
        /// When set, its offset from StringBone at wake defines where the arrow's nock attaches;
        /// otherwise the computed nock position is used.
        /// </summary>
        public Transform StringNockPoint;
        public Transform ArrowRest;
        /// <summary>
        /// Awake points this grip back at the bow, and ApplyString moves it along with the string
        /// so the hand keeps hold of it.
        /// </summary>
        public BowNockGrip StringGrip;
        /// <summary>
        /// Each limb's rest rotation is recorded in Awake, then turned about its local axis by its
        /// full-draw angle times Draw01.
        /// </summary>
        public BowLimbFlex[] Limbs;

        [Header("Optional drawn string (leave empty for the Hunt bows)")]
        public LineRenderer StringLine;
        public Transform StringUpperAnchor;
        public Transform StringLowerAnchor;
        public float StringWidth = 0.002f;

        [Header("Nocking")]
        public CapsuleCollider NockZone;

        /// <summary>
        /// Null or empty arrays, and null entries, play nothing.
        /// </summary>
        [Header("Audio (optional; one clip is picked at random each time)")]
        public AudioSource Audio;
        public AudioClip[] NockClips;
        public AudioClip[] WoodTensionClips;
        public AudioClip[] ReleaseTensionClips;
        public AudioClip[] ReleaseClips;
        public AudioClip[] ReleaseSlapClips;
        public AudioClip[] DryReleaseClips;
        public float AudioVolume = 1f;

        [Header("Draw")]
        public float DrawDistance = 0.6f;
        /// <summary>
        /// Compared with Draw01 on release; below it a nocked arrow is not fired.
        /// </summary>
        public float MinDrawToFire = 0.05f;
        public float MaxArrowSpeed = 150f;
        /// <summary>
        /// Speed is MaxArrowSpeed times Lerp(MinSpeedFraction, 1, charge^exponent), with charge =
        /// InverseLerp(ChargeMinDraw, ChargeFullDraw, draw01). With defaults at draw01 0.5: charge
        /// 0.45/0.75 = 0.6, 0.6^1.6 ≈ 0.442, Lerp gives ≈ 0.497, so the speed is about 74.6.
        /// </summary>
        public float ChargeMinDraw = 0.05f;
        public float ChargeFullDraw = 0.8f;
        public float MinSpeedFraction = 0.1f;
        public float ChargeCurveExponent = 1.6f;
        /// <summary>
        /// Damage share added between ChargeFullDraw and full draw. With defaults at draw01 0.9,
        /// InverseLerp(0.8, 1, 0.9) = 0.5, so the launch multiplier is 1.05.
        /// </summary>
        public float OverchargeDamageBonus = 0.1f;
        /// <summary>
        /// Metres per second at which a released string returns to rest; the lateral offset returns
        /// at a fifth of this rate.
        /// </summary>
        public float StringReturnSpeed = 15f;
        /// <summary>
        /// The tension clip plays once the fraction reaches DrawSoundAt with an arrow nocked. It
        /// rearms, playing the release-tension clip, at ReleaseSoundAt minus SoundDeadBand (0.47
        /// with defaults), so jitter around 0.5 does not repeat it.
        /// </summary>
        public float DrawSoundAt = 0.5f;
        public float ReleaseSoundAt = 0.5f;
        public float SoundDeadBand = 0.03f;

        [Header("Aim")]
        public bool TwoHandAimBlend = true;
        public float TwoHandAimWeight = 0.4f;
        public float TwoHandAimFade = 6f;
        /// <summary>
        /// Soft-limits the lateral nock offset to a box that shrinks with draw. At 0.5 m the
        /// defaults give half width 0.09 - 0.03 = 0.06 and half height 0.15 - 0.06 = 0.09, floored
        /// at 0.02 and 0.03.
        /// </summary>
        public bool StringBox = false;
        public float BoxHalfWidth = 0.09f;
        public float BoxShrinkWidth = 0.06f;
        public float BoxHalfHeight = 0.15f;
        public float BoxShrinkHeight = 0.12f;
        /// <summary>
        /// A nocked arrow tears off into the hand when the hand-to-nock gap reaches
        /// TearOffDistance, or when the smoothed gap growth exceeds TearOffSpeed while the gap is
        /// above TearMinGap. A non-trigger collision within TearBumpGrace seconds suppresses both
        /// tests.
        /// </summary>
        public float TearOffDistance = 0.25f;
        public bool TearOffByVelocity = true;
        public float TearOffSpeed = 2.5f;
        public float TearMinGap = 0.08f;
        public float TearRateTau = 0.05f;
        public float TearMaxFrame = 0.04f;
        public float TearBumpGrace = 0.4f;
        /// <summary>
        /// When set, string, limbs, line and arrow copy are reapplied once per frame from the first
        /// camera pre-cull.
        /// </summary>
        public bool RefreshBeforeRender = true;
        public bool TriggerReleasesString = true;

        [Header("Haptics (kept brief on purpose)")]
        public bool FullDrawBuzz = false;
        public float FullDrawThreshold = 0.8f;
        public float FullPowerOff = 0.7f;
        /// <summary>
        /// Seconds after a shot before TryAutoNock accepts another arrow.
        /// </summary>
        public float ShotCooldown = 0.1f;
        public float FullDrawBuzzAmp = 0.35f;
        public float FullDrawBuzzLength = 0.06f;
        public int FullDrawBuzzFrequency = 150;
        public bool NockBuzz = true;
        public bool ReleaseBuzz = false;
        /// <summary>
        /// When false, TryAutoNock skips every arrow, so nothing nocks.
        /// </summary>
        public bool NockFromHand = true;

        [Header("Handedness")]
        public bool MirrorForOtherHand = true;
        public bool BuiltForLeftHand = true;

        /// <summary>
        /// Both offsets are in ArrowRest space, captured in Awake, and have x negated on each
        /// mirror.
        /// </summary>
        private Vector3 m_stringRestLocal;
        private Vector3 m_nockOffsetLocal;
        private Collider[] m_bowColliders;
        /// <summary>
        /// Non-null while an arrow is nocked; holds what is needed to recreate the real round.
        /// </summary>
        private NockedRound m_round;
        private bool m_stringHeld;
        /// <summary>
        /// Blocks the next release from firing; set on tear-off, or when the bow is dropped with
        /// the string held.
        /// </summary>
        private bool m_cancelShot;
        /// <summary>
        /// Rendered draw in metres. While the string is held it copies m_drawTarget (from the hand)
        /// each update; otherwise it eases to zero.
        /// </summary>
        private float m_drawDistance;
        private float m_drawTarget;
        /// <summary>
        /// Hand position along the axis at grab, minus the draw then, so grabbing does not snap the
        /// string.
        /// </summary>
        private float m_grabAxisOffset;
        private bool m_playedDrawSound;
        private FVRHapticBuzzProfile m_fullDrawBuzz;
        private bool m_fullDrawBuzzed;
        private float m_nextNockTime;
        private FVRFireArmChamber m_needChamber;
        /// <summary>
        /// Nock offset in ArrowRest X/Y, in metres.
        /// </summary>
        private Vector2 m_lateral;
        private Vector2 m_grabLateral;
        /// <summary>
        /// Gap state for tear-off: the previous gap, its smoothed rate of change, and whether a
        /// previous sample exists.
        /// </summary>
        private float m_lastGap;
        private float m_gapRate;
        private bool m_gapValid;
        private float m_aimBlend;
        private bool m_aimActive;
        private bool m_mirrored;
        private bool m_warnedNoZone;
        /// <summary>
        /// Reused list filled by ArrowRef.All on every nock scan.
        /// </summary>
        private readonly List<ArrowRef> m_arrowBuf = new List<ArrowRef>();
        /// <summary>
        /// Starts well in the past so the bump grace is not active at load.
        /// </summary>
        private float m_lastBumpTime = -10f;
        private Quaternion m_poseBaseLocalRot = Quaternion.identity;
        private Quaternion m_smoothRot = Quaternion.identity;
        /// <summary>
        /// Frame of the last pre-cull refresh; -1 lets the first frame run.
        /// </summary>
        private int m_lastRefreshFrame = -1;

        public bool IsStringHeld
        {
            get { return m_stringHeld; }
        }

        public bool HasNockedArrow
        {
            get { return m_round != null; }
        }

        public bool IsMirrored
        {
            get { return m_mirrored; }
        }

        public float Draw01
        {
            get
            {
                // Example: DrawDistance 0.6 with no arrow and m_drawDistance 0.3 gives 0.5. The
                // guard returns 0 for a zero draw.
                float draw = EffectiveDraw();
                return draw > 0.0001f ? Mathf.Clamp01(m_drawDistance / draw) : 0f;
            }
        }

        /// <summary>
        /// With an arrow nocked, travel is limited to the arrow's draw length minus the
        /// rest-to-nock distance at zero draw, floored at 0.05. Example: DrawLength 0.7 and
        /// restToNock 0.15 give room 0.55, so min(0.6, 0.55) = 0.55.
        /// </summary>
        public float EffectiveDraw()
        {
            float draw = DrawDistance;
            if (m_round != null && ArrowRest != null)
            {
                float restToNock = Vector3.Dot(ArrowRest.position - NockAttachRestWorld(), ArrowRest.forward);
                float arrowRoom = m_round.DrawLength - restToNock;
                draw = Mathf.Min(draw, Mathf.Max(0.05f, arrowRoom));
            }
            return draw;
        }

        public override void Awake()
        {
            base.Awake();
            // Removed in OnDestroy; BeforeRender also checks this == null in case it fires for a
            // destroyed bow.
            Camera.onPreCull += BeforeRender;

            if (NockZone != null)
                NockZone.isTrigger = true;

            if (ArrowRest == null)
            {
                Debug.LogWarning("Bow: ArrowRest is not set; using the bow root (+Z = shot direction).", this);
                ArrowRest = transform;
            }

            // Rest points are stored relative to ArrowRest so they follow the bow and can be
            // mirrored by negating x.
            if (StringBone != null)
            {
                m_stringRestLocal = ArrowRest.InverseTransformPoint(StringBone.position);
                if (StringNockPoint != null)
                    m_nockOffsetLocal = ArrowRest.InverseTransformVector(StringNockPoint.position - StringBone.position);
            }

            if (Limbs != null)
            {
                for (int i = 0; i < Limbs.Length; i++)
                {
                    if (Limbs[i] != null && Limbs[i].Bone != null)
                        Limbs[i].RestLocalRotation = Limbs[i].Bone.localRotation;
                }
            }

            // Collected once and handed to every launched arrow.
            m_bowColliders = GetComponentsInChildren<Collider>();

            if (StringGrip != null)
                StringGrip.Bow = this;

            m_needChamber = GarlaTro.Palming.PalmingNeedChamber.Attach(this);
            GarlaTro.Palming.PalmingNeedChamber.SetCounting(m_needChamber, true);

            // A haptic profile built at runtime with a flat curve. The FullDrawBuzz settings are
            // read only here, and the profile is destroyed in OnDestroy.
            m_fullDrawBuzz = ScriptableObject.CreateInstance<FVRHapticBuzzProfile>();
            m_fullDrawBuzz.BuzzCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            m_fullDrawBuzz.BuzzLength = FullDrawBuzzLength;
            m_fullDrawBuzz.Freq = FullDrawBuzzFrequency;
            m_fullDrawBuzz.AmpMult = FullDrawBuzzAmp;

            // A missing source is added; all audio is fully 3D and fades between 1 and 25 m.
            if (Audio == null)
                Audio = gameObject.AddComponent<AudioSource>();
            Audio.playOnAwake = false;
            Audio.spatialBlend = 1f;
            Audio.minDistance = 1f;
            Audio.maxDistance = 25f;

            if (StringLine != null)
            {
                StringLine.useWorldSpace = true;
                StringLine.positionCount = 3;
                StringLine.startWidth = StringWidth;
                StringLine.endWidth = StringWidth;
            }
        }

        /// <summary>
        /// Points backward from the rest, so a positive draw distance moves the string toward the
        /// archer.
        /// </summary>
        private Vector3 DrawAxis()
        {
            return -ArrowRest.forward;
        }

        private Vector3 StringRestWorld()
        {
            return ArrowRest.TransformPoint(m_stringRestLocal);
        }

        /// <summary>
        /// Rest point, plus draw along the axis, plus lateral offset in the rest's X/Y.
        /// TransformVector applies the rest's scale to both offsets.
        /// </summary>
        private Vector3 NockWorld()
        {
            return StringRestWorld()
                + DrawAxis() * m_drawDistance
                + ArrowRest.TransformVector(new Vector3(m_lateral.x, m_lateral.y, 0f));
        }

        private Vector3 NockAttachWorld()
        {
            return StringNockPoint != null ? StringNockPoint.position : NockWorld();
        }

        /// <summary>
        /// Where the nock attaches at zero draw and no lateral offset; EffectiveDraw measures the
        /// arrow's room from here.
        /// </summary>
        private Vector3 NockAttachRestWorld()
        {
            return StringRestWorld() + ArrowRest.TransformVector(m_nockOffsetLocal);
        }

        /// <summary>
        /// Stores the hand's offset so the first hold frame reproduces the current draw. Example:
        /// hand 0.12 along the axis with draw 0.02 gives offset 0.10; a hand later at 0.40 gives
        /// pulled 0.30.
        /// </summary>
        public void OnStringGrabbed(FVRViveHand hand)
        {
            m_stringHeld = true;
            m_cancelShot = false;
            m_playedDrawSound = false;
            m_fullDrawBuzzed = false;
            m_grabAxisOffset = Vector3.Dot(hand.Input.Pos - StringRestWorld(), DrawAxis()) - m_drawDistance;
            Vector3 handLocal = ArrowRest.InverseTransformPoint(hand.Input.Pos);
            m_grabLateral = new Vector2(handLocal.x, handLocal.y) - m_lateral;
            // Invalidates the gap history so the first hold frame does not compute a rate from a
            // stale gap.
            m_gapValid = false;
            m_gapRate = 0f;
        }

        public void OnStringHeld(FVRViveHand hand)
        {
            // A trigger press ends the hold at once, skipping the draw, tear and sound steps for
            // this frame.
            if (TriggerReleasesString && hand.Input.TriggerDown && StringGrip != null)
            {
                StringGrip.ForceBreakInteraction();
                return;
            }

            float pulled = Vector3.Dot(hand.Input.Pos - StringRestWorld(), DrawAxis()) - m_grabAxisOffset;
            // Pushing the hand forward past rest clamps to 0; pulling past the effective draw
            // clamps to it.
            m_drawTarget = Mathf.Clamp(pulled, 0f, EffectiveDraw());

            Vector3 handLocal = ArrowRest.InverseTransformPoint(hand.Input.Pos);
            Vector2 wantedLateral = new Vector2(handLocal.x, handLocal.y) - m_grabLateral;

            // Measured to the rendered nock, which still uses last update's draw and lateral, not
            // the new target.
            float gap = (hand.Input.Pos - NockWorld()).magnitude;
            if (m_gapValid)
            {
                // The floor avoids division by zero. Frames longer than TearMaxFrame zero the
                // rate, so a hitch does not look like a fast pull.
                float dt = Mathf.Max(Time.deltaTime, 0.0005f);
                if (dt <= TearMaxFrame)
                {
                    float rate = (gap - m_lastGap) / dt;
                    // Exponential smoothing with weight 1 - exp(-dt/tau). At dt ≈ 0.0111 and tau
                    // 0.05 the weight is about 0.20.
                    m_gapRate = Mathf.Lerp(m_gapRate, rate, 1f - Mathf.Exp(-dt / Mathf.Max(0.001f, TearRateTau)));
                }
                else
                {
                    m_gapRate = 0f;
                }
            }
            m_lastGap = gap;
            m_gapValid = true;

            bool recentlyBumped = Time.time - m_lastBumpTime < TearBumpGrace;
            bool tornBySpeed = TearOffByVelocity && gap > TearMinGap && m_gapRate > TearOffSpeed;
            bool tornByDistance = TearOffDistance > 0f && gap >= TearOffDistance;
            // Tear-off needs a nocked arrow; without one, the hand simply keeps drawing the empty
            // string.
            if (m_round != null && !recentlyBumped && (tornBySpeed || tornByDistance))
            {
                CancelNock(hand);
                return;
            }

            // The lateral offset follows the hand only with StringBox on; otherwise it keeps its
            // value, which the released-string easing brings to zero.
            if (StringBox)
            {
                float halfWidth = Mathf.Max(0.02f, BoxHalfWidth - BoxShrinkWidth * m_drawTarget);
                float halfHeight = Mathf.Max(0.03f, BoxHalfHeight - BoxShrinkHeight * m_drawTarget);
                m_lateral = new Vector2(
                    SoftClamp(wantedLateral.x, -halfWidth, halfWidth),
                    SoftClamp(wantedLateral.y, -halfHeight, halfHeight));
            }

            CheckFullDraw(hand);

            float draw = EffectiveDraw();
            float fraction = draw > 0.0001f ? m_drawTarget / draw : 0f;
            // Hysteresis between the tension and release-tension clips, as configured by
            // DrawSoundAt, ReleaseSoundAt and SoundDeadBand.
            if (!m_playedDrawSound)
            {
                if (m_round != null && fraction >= DrawSoundAt)
                {
                    m_playedDrawSound = true;
                    Play(WoodTensionClips);
                }
            }
            else if (fraction <= ReleaseSoundAt - SoundDeadBand)
            {
                m_playedDrawSound = false;
                Play(ReleaseTensionClips);
            }
        }

        /// <summary>
        /// Beyond a bound, the excess e is mapped to e/(1 + 30e), which never exceeds 1/30 m.
        /// Example: e = 0.1 becomes 0.1/4 = 0.025.
        /// </summary>
        private static float SoftClamp(float v, float min, float max)
        {
            if (v < min)
                return min - (min - v) / (1f + 30f * (min - v));
            if (v > max)
                return max + (v - max) / (1f + 30f * (v - max));
            return v;
        }

        /// <summary>
        /// m_cancelShot is set before the grip is broken because m_round is still assigned then,
        /// and OnStringReleased fires only when the flag is clear. The 0.2 s lockout keeps the
        /// arrow now in hand from renocking at once.
        /// </summary>
        private void CancelNock(FVRViveHand hand)
        {
            NockedRound round = m_round;
            m_cancelShot = true;
            if (StringGrip != null)
                StringGrip.ForceBreakInteraction();
            m_nextNockTime = Time.time + 0.2f;
            if (round == null)
                return;

            m_round = null;
            ArrowRef arrow = SpawnReal(round);
            if (arrow == null)
                return;

            // The recreated arrow is put straight into the drawing hand.
            hand.ForceSetInteractable(arrow.Round);
            arrow.BeginInteraction(hand);
        }

        /// <summary>
        /// With defaults, the latch sets at 0.8 and clears below 0.7. It latches even when
        /// FullDrawBuzz is off, so the flag still gives hysteresis.
        /// </summary>
        private void CheckFullDraw(FVRViveHand hand)
        {
            if (hand == null)
                return;

            float draw = EffectiveDraw();
            float fraction = draw > 0.0001f ? m_drawTarget / draw : 0f;
            if (!m_fullDrawBuzzed && fraction >= FullDrawThreshold)
            {
                m_fullDrawBuzzed = true;
                if (FullDrawBuzz && m_fullDrawBuzz != null)
                    hand.Buzz(m_fullDrawBuzz);
            }
            else if (m_fullDrawBuzzed && fraction < FullPowerOff)
            {
                m_fullDrawBuzzed = false;
            }
        }

        public void OnStringReleased(FVRViveHand hand)
        {
            // Draw01 and aim are read before the reset. Draw01 comes from m_drawDistance, last set
            // in FVRUpdate, so it can trail the final hand position by a frame.
            bool shoot = !m_cancelShot && m_round != null && Draw01 >= MinDrawToFire;
            float draw01 = Draw01;
            Vector3 aim = AimDir();

            m_stringHeld = false;
            m_cancelShot = false;
            // Clearing the target lets FVRUpdate's easing carry the string back to rest.
            m_drawTarget = 0f;

            if (shoot)
            {
                Fire(draw01, aim);
                if (ReleaseBuzz)
                {
                    if (hand != null)
                        hand.Buzz(hand.Buzzer.Buzz_GunShot);
                    if (m_hand != null)
                        m_hand.Buzz(m_hand.Buzzer.Buzz_GunShot);
                }
            }
            else if (draw01 > 0.05f)
            {
                Play(DryReleaseClips);
            }
        }

        /// <summary>
        /// Aims from the nock centre through the rest. It falls back to the rest's forward when the
        /// two are within 2 cm (sqrt 0.0004), or when the direction is more than about 37 degrees
        /// off forward (dot below 0.8).
        /// </summary>
        private Vector3 AimDir()
        {
            Vector3 forward = ArrowRest.forward;
            // Takes the lateral string offset back out of the attach point before measuring
            // direction.
            Vector3 nockCentre = NockAttachWorld() - ArrowRest.TransformVector(new Vector3(m_lateral.x, m_lateral.y, 0f));
            Vector3 dir = ArrowRest.position - nockCentre;
            if (dir.sqrMagnitude < 0.0004f)
                return forward;

            dir.Normalize();
            if (Vector3.Dot(dir, forward) < 0.8f)
                return forward;
            return dir;
        }

        /// <summary>
        /// m_round is cleared before spawning. If SpawnReal returns null, nothing launches and no
        /// cooldown is set.
        /// </summary>
        private void Fire(float draw01, Vector3 aim)
        {
            NockedRound round = m_round;
            m_round = null;
            ArrowRef arrow = SpawnReal(round);
            if (arrow == null)
                return;

            // Max keeps the range at least 0.01 wide, so InverseLerp never divides by zero.
            float charge = Mathf.InverseLerp(ChargeMinDraw, Mathf.Max(ChargeMinDraw + 0.01f, ChargeFullDraw), draw01);
            float speed = MaxArrowSpeed * Mathf.Lerp(MinSpeedFraction, 1f, Mathf.Pow(charge, Mathf.Max(0.1f, ChargeCurveExponent)));
            float bonus = Mathf.InverseLerp(ChargeFullDraw, 1f, draw01) * OverchargeDamageBonus;

            m_nextNockTime = Time.time + ShotCooldown;
            arrow.Launch(aim * speed, m_bowColliders, GM.CurrentPlayerBody.GetPlayerIFF(), 1f + bonus);
            m_fullDrawBuzzed = false;
            Play(ReleaseClips);
            Play(ReleaseSlapClips);
        }

        /// <summary>
        /// Any non-trigger contact restarts the tear-off grace window.
        /// </summary>
        public override void OnCollisionEnter(Collision col)
        {
            base.OnCollisionEnter(col);
            if (!col.collider.isTrigger)
                m_lastBumpTime = Time.time;
        }

        private void OnCollisionStay(Collision col)
        {
            if (!col.collider.isTrigger)
                m_lastBumpTime = Time.time;
        }

        public void ArrowUnnocked(Component arrow)
        {
        }

        public void Unnock(ArrowRef arrow)
        {
        }

        /// <summary>
        /// Builds the nocked record and a render-only object copying the arrow's pose. It uses the
        /// ammo manager's round mesh and material, falling back to the UnfiredRenderer's, and
        /// swallows lookup exceptions so the fallback can run. It returns null when there is no
        /// wrapper prefab or no mesh/material, and the caller then skips that arrow.
        /// </summary>
        private NockedRound MakeRound(ArrowRef arrow)
        {
            FVRObject wrapper = arrow.Round.ObjectWrapper;
            if (wrapper == null || wrapper.GetGameObject() == null)
                return null;

            NockedRound round = new NockedRound();
            round.Wrapper = wrapper;
            // The nock point in arrow space; FollowNockedArrow uses it to put the copy's nock on
            // the string.
            round.NockLocal = arrow.transform.InverseTransformPoint(arrow.NockPoint.position);
            round.DrawLength = arrow.DrawLength();

            Mesh mesh = null;
            Material material = null;
            try
            {
                mesh = AM.GetRoundMesh(arrow.Round.RoundType, arrow.Round.RoundClass);
                material = AM.GetRoundMaterial(arrow.Round.RoundType, arrow.Round.RoundClass);
            }
            catch (System.Exception)
            {
            }

            if (mesh == null || material == null)
            {
                Renderer unfired = arrow.Round.UnfiredRenderer;
                MeshFilter filter = unfired != null ? unfired.GetComponent<MeshFilter>() : null;
                if (filter != null)
                    mesh = filter.sharedMesh;
                if (unfired != null)
                    material = unfired.sharedMaterial;
            }

            if (mesh == null || material == null)
                return null;

            GameObject visual = new GameObject("NockedArrow");
            visual.transform.position = arrow.transform.position;
            visual.transform.rotation = arrow.transform.rotation;
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = material;
            round.Visual = visual;
            return round;
        }

        /// <summary>
        /// Recreates the real object from the wrapper prefab at the copy's pose, or at the bow root
        /// if there is none, then destroys the copy.
        /// </summary>
        private ArrowRef SpawnReal(NockedRound round)
        {
            if (round == null)
                return null;

            Transform at = round.Visual != null ? round.Visual.transform : transform;
            GameObject spawned = Object.Instantiate(round.Wrapper.GetGameObject(), at.position, at.rotation);
            if (round.Visual != null)
                Object.Destroy(round.Visual);
            return ArrowRef.Of(spawned);
        }

        /// <summary>
        /// Drops the nocked arrow as a real object where its copy was, without launching it.
        /// </summary>
        private void ReleaseRoundToWorld()
        {
            NockedRound round = m_round;
            m_round = null;
            SpawnReal(round);
        }

        /// <summary>
        /// Builds the capsule's world core segment. The axis follows direction 0/1/2 = X/Y/Z, the
        /// radius scales by the larger other axis, and the half segment is half the height minus
        /// the radius, floored at 0. Example: radius 0.05, height 0.3, unit scale gives a 0.2 m
        /// core, and the shaft hits within 0.06 of it.
        /// </summary>
        private static bool ShaftInCapsule(Vector3 tail, Vector3 head, CapsuleCollider cap)
        {
            Transform capTransform = cap.transform;
            Vector3 scale = capTransform.lossyScale;
            Vector3 axis;
            float axisScale;
            float radiusScale;
            if (cap.direction == 0)
            {
                axis = capTransform.right;
                axisScale = Mathf.Abs(scale.x);
                radiusScale = Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            }
            else if (cap.direction == 1)
            {
                axis = capTransform.up;
                axisScale = Mathf.Abs(scale.y);
                radiusScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            }
            else
            {
                axis = capTransform.forward;
                axisScale = Mathf.Abs(scale.z);
                radiusScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            }

            float radius = cap.radius * radiusScale;
            float halfSegment = Mathf.Max(0f, cap.height * axisScale * 0.5f - radius);
            Vector3 centre = capTransform.TransformPoint(cap.center);
            Vector3 bottom = centre - axis * halfSegment;
            Vector3 top = centre + axis * halfSegment;
            return SegmentDistance(tail, head, bottom, top) <= radius + 0.01f;
        }

        /// <summary>
        /// Closest distance between segments p1-q1 and p2-q2, via parameters s and t clamped to
        /// [0,1], with zero-length segments treated as points. Example: (0,0,0)-(1,0,0) against
        /// (0.5,1,0)-(0.5,1,1) gives s = 0.5, t = 0, distance 1.
        /// </summary>
        private static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float len1 = Vector3.Dot(d1, d1);
            float len2 = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);

            if (len1 <= 1e-08f && len2 <= 1e-08f)
                return r.magnitude;

            float s;
            float t;
            if (len1 <= 1e-08f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / len2);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (len2 <= 1e-08f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / len1);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = len1 * len2 - b * b;
                    // Near-parallel segments give a denominator near zero, so s starts at 0 and t
                    // is solved from it.
                    s = denom > 1e-08f ? Mathf.Clamp01((b * f - c * len2) / denom) : 0f;
                    t = (b * s + f) / len2;
                    // When t leaves [0,1] it is clamped, and s is recomputed for that fixed end.
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / len1);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / len1);
                    }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }

        private void TryAutoNock()
        {
            // No scan while an arrow is nocked, the string is held, there is no string bone, or
            // the cooldown is running.
            if (m_round != null || m_stringHeld || StringBone == null || Time.time < m_nextNockTime)
                return;

            if (NockZone == null)
            {
                if (!m_warnedNoZone)
                {
                    m_warnedNoZone = true;
                    Debug.LogWarning("Bow: NockZone is not set, so arrows cannot nock. Assign a CapsuleCollider.", this);
                }
                return;
            }

            ArrowRef.All(m_arrowBuf);
            for (int i = 0; i < m_arrowBuf.Count; i++)
            {
                ArrowRef arrow = m_arrowBuf[i];
                // Only loose, held arrows with a nock point count, held by a hand other than the
                // one holding the bow.
                if (arrow == null || !arrow.IsLoose || arrow.NockPoint == null || !arrow.IsHeld)
                    continue;
                if (!NockFromHand || arrow.m_hand == null || arrow.m_hand == m_hand)
                    continue;

                bool takeWholeArrow = true;
                Vector3 tail = arrow.NockPoint.position;
                // Without a tip point, the shaft is assumed to run 0.5 m along the arrow's
                // forward.
                Vector3 head = arrow.TipPoint != null
                    ? arrow.TipPoint.position
                    : arrow.transform.position + arrow.transform.forward * 0.5f;
                if (!ShaftInCapsule(tail, head, NockZone))
                    continue;

                NockedRound round = MakeRound(arrow);
                if (round == null)
                    continue;

                FVRViveHand stackHand = null;
                // An arrow with proxy rounds is treated as a stack: CycleToProxy is called and the
                // object stays in hand. If the holder or the first proxy's wrapper is missing, the
                // copy is destroyed and the arrow skipped.
                if (arrow.ProxyRounds != null && arrow.ProxyRounds.Count > 0)
                {
                    FVRViveHand holder = arrow.m_hand;
                    if (holder == null || arrow.ProxyRounds[0].ObjectWrapper == null)
                    {
                        Object.Destroy(round.Visual);
                        continue;
                    }
                    arrow.Round.CycleToProxy(true, false);
                    stackHand = holder;
                    takeWholeArrow = false;
                }

                FVRViveHand drawHand = null;
                if (takeWholeArrow)
                {
                    drawHand = arrow.m_hand;
                    arrow.ForceBreakInteraction();
                }

                m_round = round;
                // A single held arrow is destroyed; a stack stays in hand. The NockedRound keeps
                // its wrapper so SpawnReal can recreate it.
                if (takeWholeArrow)
                    Object.Destroy(arrow.gameObject);
                m_fullDrawBuzzed = false;

                if (drawHand != null && StringGrip != null)
                {
                    drawHand.ForceSetInteractable(StringGrip);
                    StringGrip.BeginInteraction(drawHand);
                }

                Play(NockClips);
                if (NockBuzz)
                {
                    // Buzzes the drawing hand first, then the stack holder, then the bow hand.
                    FVRViveHand buzzHand = drawHand != null ? drawHand : (stackHand != null ? stackHand : m_hand);
                    if (buzzHand != null)
                        buzzHand.Buzz(buzzHand.Buzzer.Buzz_BeginInteraction);
                }
                break;
            }
        }

        /// <summary>
        /// Runs in fixed update. When the bow is not held, it restores the saved PoseOverride
        /// rotation. While the blend is zero, it keeps recording that rotation as the base. While
        /// active, it aims from the hand rotation without the base, turned toward the line from the
        /// string hand to the bow hand.
        /// </summary>
        private void UpdateAimTarget()
        {
            if (PoseOverride == null)
                return;

            if (!IsHeld || m_hand == null)
            {
                if (m_aimActive)
                {
                    PoseOverride.localRotation = m_poseBaseLocalRot;
                    m_aimActive = false;
                }
                m_aimBlend = 0f;
                return;
            }

            bool twoHanded = TwoHandAimBlend && m_stringHeld && StringGrip != null
                && StringGrip.m_hand != null && StringGrip.m_hand != m_hand;
            // With defaults, the blend goes from 0 to 1 over one sixth of a second.
            m_aimBlend = Mathf.MoveTowards(m_aimBlend, twoHanded ? 1f : 0f, TwoHandAimFade * Time.fixedDeltaTime);

            // Written as "not greater" so that NaN also takes the restore path.
            if (!(m_aimBlend > 0f))
            {
                if (m_aimActive)
                {
                    PoseOverride.localRotation = m_poseBaseLocalRot;
                    m_aimActive = false;
                }
                else
                {
                    m_poseBaseLocalRot = PoseOverride.localRotation;
                }
                return;
            }

            Quaternion handRot = m_handRot;
            Quaternion target = handRot * Quaternion.Inverse(m_poseBaseLocalRot);
            if (twoHanded)
            {
                Vector3 between = m_hand.Input.Pos - StringGrip.m_hand.Input.Pos;
                // Hands closer than 10 cm (sqrt 0.01) skip the look blend, since their direction
                // would be unstable.
                if (between.sqrMagnitude > 0.01f)
                {
                    Quaternion look = Quaternion.LookRotation(between.normalized, target * Vector3.up);
                    target = Quaternion.Slerp(target, look, Mathf.Clamp01(TwoHandAimWeight) * m_aimBlend);
                }
            }

            if (!m_aimActive)
            {
                m_smoothRot = transform.rotation;
                m_aimActive = true;
            }
            m_smoothRot = target;
            // The pose is set so that the hand rotation, with this local rotation, yields the
            // target rotation.
            PoseOverride.localRotation = Quaternion.Inverse(m_smoothRot) * handRot;
        }

        public override void FVRFixedUpdate()
        {
            UpdateAimTarget();
            base.FVRFixedUpdate();
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            // Nocking is only attempted while the bow itself is held.
            if (IsHeld)
                TryAutoNock();

            if (m_stringHeld)
            {
                m_drawDistance = m_drawTarget;
            }
            else
            {
                // Example: at 15 m/s, a 0.6 m draw returns in 0.04 s, while the lateral offset
                // returns at 3 m/s.
                m_drawDistance = Mathf.MoveTowards(m_drawDistance, 0f, StringReturnSpeed * Time.deltaTime);
                m_lateral = Vector2.MoveTowards(m_lateral, Vector2.zero, StringReturnSpeed * 0.2f * Time.deltaTime);
            }

            ApplyString();
            ApplyLimbs();
            ApplyStringLine();
            FollowNockedArrow();
        }

        /// <summary>
        /// Camera.onPreCull fires for every camera; the frame check limits this to one refresh per
        /// frame. It is skipped when the bow is neither held nor carrying an arrow.
        /// </summary>
        private void BeforeRender(Camera cam)
        {
            if (!RefreshBeforeRender || this == null || !isActiveAndEnabled)
                return;
            if (m_lastRefreshFrame == Time.frameCount)
                return;
            m_lastRefreshFrame = Time.frameCount;
            if (!IsHeld && m_round == null)
                return;

            ApplyString();
            ApplyLimbs();
            ApplyStringLine();
            FollowNockedArrow();
        }

        private void ApplyString()
        {
            // The bone and the string grip both sit on the nock, so the hand keeps hold of the
            // moving string.
            Vector3 nock = NockWorld();
            if (StringBone != null)
                StringBone.position = nock;
            if (StringGrip != null)
                StringGrip.transform.position = nock;
        }

        private void ApplyStringLine()
        {
            if (StringLine == null || StringUpperAnchor == null || StringLowerAnchor == null)
                return;

            StringLine.SetPosition(0, StringUpperAnchor.position);
            StringLine.SetPosition(1, NockWorld());
            StringLine.SetPosition(2, StringLowerAnchor.position);
        }

        private void ApplyLimbs()
        {
            if (Limbs == null)
                return;

            // Each limb is rebuilt from its rest rotation, so rotations do not accumulate across
            // frames.
            float draw01 = Draw01;
            for (int i = 0; i < Limbs.Length; i++)
            {
                BowLimbFlex limb = Limbs[i];
                if (limb == null || limb.Bone == null)
                    continue;
                limb.Bone.localRotation = limb.RestLocalRotation * Quaternion.AngleAxis(limb.DegreesAtFullDraw * draw01, limb.LocalAxis);
            }
        }

        /// <summary>
        /// Points the copy along AimDir with the rest's up, then offsets it so its recorded nock
        /// point lands on the attach point.
        /// </summary>
        private void FollowNockedArrow()
        {
            if (m_round == null || m_round.Visual == null)
                return;

            Transform visual = m_round.Visual.transform;
            visual.rotation = Quaternion.LookRotation(AimDir(), ArrowRest.up);
            visual.position = NockAttachWorld() - visual.rotation * m_round.NockLocal;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            // The mirror is applied before the base grab so the hold uses the mirrored rig.
            if (MirrorForOtherHand && hand != null)
                SetMirrored(hand.IsThisTheRightHand == BuiltForLeftHand);
            base.BeginInteraction(hand);
        }

        /// <summary>
        /// Refuses while the string is held or when ArrowRest has no parent. It walks that parent's
        /// direct children: branches containing meshes are flipped with negative x scale, others
        /// have positions, rotations and collider centres mirrored. The cached x offsets are then
        /// negated to match.
        /// </summary>
        private void SetMirrored(bool want)
        {
            if (want == m_mirrored)
                return;
            if (m_stringHeld)
                return;
            if (ArrowRest == null || ArrowRest.parent == null)
                return;

            Transform root = ArrowRest.parent;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (HoldsMesh(child))
                    MirrorVisual(child);
                else
                    MirrorRigid(child);
            }

            m_stringRestLocal.x = -m_stringRestLocal.x;
            m_nockOffsetLocal.x = -m_nockOffsetLocal.x;
            m_lateral.x = -m_lateral.x;
            m_mirrored = want;
        }

        private static bool HoldsMesh(Transform t)
        {
            // Includes inactive children, so hidden meshes still route a branch to the visual
            // mirror.
            Renderer[] renderers = t.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] is MeshRenderer || renderers[i] is SkinnedMeshRenderer)
                    return true;
            }
            return false;
        }

        private static void MirrorVisual(Transform t)
        {
            Vector3 pos = t.localPosition;
            t.localPosition = new Vector3(-pos.x, pos.y, pos.z);
            Quaternion rot = t.localRotation;
            // Negating y and z reflects the rotation across the local YZ plane, matching the
            // negated x position.
            t.localRotation = new Quaternion(rot.x, -rot.y, -rot.z, rot.w);
            Vector3 scale = t.localScale;
            t.localScale = new Vector3(-scale.x, scale.y, scale.z);
        }

        /// <summary>
        /// Recurses without negative scale, so colliders are mirrored by their centres; only box,
        /// sphere and capsule centres are adjusted.
        /// </summary>
        private static void MirrorRigid(Transform t)
        {
            Vector3 pos = t.localPosition;
            t.localPosition = new Vector3(-pos.x, pos.y, pos.z);
            Quaternion rot = t.localRotation;
            t.localRotation = new Quaternion(rot.x, -rot.y, -rot.z, rot.w);

            BoxCollider box = t.GetComponent<BoxCollider>();
            if (box != null)
                box.center = new Vector3(-box.center.x, box.center.y, box.center.z);
            SphereCollider sphere = t.GetComponent<SphereCollider>();
            if (sphere != null)
                sphere.center = new Vector3(-sphere.center.x, sphere.center.y, sphere.center.z);
            CapsuleCollider capsule = t.GetComponent<CapsuleCollider>();
            if (capsule != null)
                capsule.center = new Vector3(-capsule.center.x, capsule.center.y, capsule.center.z);

            for (int i = 0; i < t.childCount; i++)
                MirrorRigid(t.GetChild(i));
        }

        /// <summary>
        /// Letting go of the bow while the string is held cancels the shot and frees the string
        /// grip before the base release.
        /// </summary>
        public override void EndInteraction(FVRViveHand hand)
        {
            if (StringGrip != null && StringGrip.IsHeld)
            {
                m_cancelShot = true;
                StringGrip.ForceBreakInteraction();
            }
            base.EndInteraction(hand);
        }

        /// <summary>
        /// Unsubscribes the pre-cull handler and destroys the haptic profile and any nocked copy;
        /// the nocked round is not recreated.
        /// </summary>
        public override void OnDestroy()
        {
            Camera.onPreCull -= BeforeRender;
            if (m_fullDrawBuzz != null)
                Object.Destroy(m_fullDrawBuzz);
            if (m_round != null && m_round.Visual != null)
                Object.Destroy(m_round.Visual);
            base.OnDestroy();
        }

        /// <summary>
        /// Putting the bow in a slot first drops any nocked arrow into the world as a real object.
        /// </summary>
        public override void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            if (slot != null && m_round != null)
                ReleaseRoundToWorld();
            base.SetQuickBeltSlot(slot);
        }

        private void Play(AudioClip[] clips)
        {
            if (Audio == null || clips == null || clips.Length == 0)
                return;

            // Integer Random.Range excludes the upper bound, so every index is equally likely.
            AudioClip clip = clips[Random.Range(0, clips.Length)];
            if (clip != null)
                Audio.PlayOneShot(clip, AudioVolume);
        }

        /// <summary>
        /// What remains of a nocked arrow: the wrapper to recreate it, the render-only copy, the
        /// nock point in arrow space, and its draw length.
        /// </summary>
        private class NockedRound
        {
            public FVRObject Wrapper;
            public GameObject Visual;
            public Vector3 NockLocal;
            public float DrawLength;
        }
    }
}
