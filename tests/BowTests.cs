/*
 * Exercises the Bow component in a scene that BowScene.Build creates anew for each test, since
 * xUnit makes a new class instance per fact. Each test hands arrows to the draw hand, brings them
 * to the string with BringToString, sets draws with DrawTo and advances time with Host.Run. It
 * then reads the result from the bow's properties, the hands' held interactables, Host.Flying and
 * the text log drained by TakeLog. Because TakeLog empties the log, some tests call it once only
 * to discard earlier lines.
 */
using System.Collections.Generic;
using Example;
using FistVR;
using GarlaTro.Archery;
using GarlaTro.SpecialAmmo;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BowTests : SceneTest
    {
        private readonly BowScene m_scene;

        public BowTests()
        {
            m_scene = BowScene.Build();
        }

        private Bow Bow { get { return m_scene.Bow; } }

        /// <summary>
        /// Puts a fresh arrow in the draw hand at (0.3, 0, -0.15) and brings it to the string. The
        /// returned arrow is the held one, which is destroyed once a frame nocks it, as the first
        /// test shows.
        /// </summary>
        private Arrow Nock()
        {
            Arrow arrow = m_scene.GiveArrow(new Vector3(0.3f, 0f, -0.15f));
            m_scene.BringToString();
            return arrow;
        }

        [Fact]
        public void AHeldArrowInTheZoneIsNockedAndTheHandTakesTheString()
        {
            Arrow arrow = Nock();
            Assert.True(Bow.HasNockedArrow);
            Host.Run(Host.Frame);
            // Uses the == operator because it treats a destroyed object as null; Assert.Null
            // checks only the reference and would fail on the still-existing C# object.
            Assert.True(arrow == null);
            Assert.Empty(Arrow.Instances);
            Assert.Same(Bow.StringGrip, m_scene.DrawHand.CurrentInteractable);
            Assert.True(Bow.IsStringHeld);
            Assert.Contains("plays nock", TakeLog());
        }

        [Fact]
        public void FromAPalmedStackOneArrowIsNockedAndTheRestStayInTheHand()
        {
            Arrow arrow = m_scene.GiveArrow(new Vector3(0.3f, 0f, -0.15f));
            // Two proxy rounds make the held arrow a stack of three. After the nock one proxy
            // remains, so exactly one arrow went to the string and the other two stay in the hand.
            for (int i = 0; i < 2; i++)
            {
                FVRFireArmRound.ProxyRound proxy = new FVRFireArmRound.ProxyRound();
                proxy.ObjectWrapper = m_scene.ArrowWrapper;
                arrow.ProxyRounds.Add(proxy);
            }
            m_scene.BringToString();
            Assert.True(Bow.HasNockedArrow);
            // Unlike a single arrow, a stack does not make the bow take the string; on the next
            // frame the hand gets the rest of the stack back instead.
            Assert.False(Bow.IsStringHeld);
            Host.Run(Host.Frame);
            Assert.Same(arrow, m_scene.DrawHand.CurrentInteractable);
            Assert.Single(arrow.ProxyRounds);
            Assert.True(arrow.IsHeld);
            Assert.Contains("[buzz] RightHand: BeginInteraction", TakeLog());
        }

        [Fact]
        public void NoNockingWithoutAZoneByTheBowHandOrDuringTheShotCooldown()
        {
            CapsuleCollider zone = Bow.NockZone;
            Bow.NockZone = null;
            Nock();
            Host.Run(Host.Frame);
            Assert.False(Bow.HasNockedArrow);
            // A count of 1 checks that the missing zone is reported a single time over the nock
            // attempt and the frame.
            Assert.Equal(1, Count(TakeLog(), "NockZone is not set"));
            Bow.NockZone = zone;

            // With no nock the draw hand still holds the arrow. It is then moved to the bow hand
            // to check that the bow's own hand cannot nock.
            Arrow arrow = (Arrow)m_scene.DrawHand.CurrentInteractable;
            m_scene.DrawHand.Release();
            arrow.BeginInteraction(m_scene.BowHand);
            Host.Run(Host.Frame);
            Assert.False(Bow.HasNockedArrow);

            arrow.EndInteraction(m_scene.BowHand);
            m_scene.DrawHand.Grab(arrow);
            Host.Run(Host.Frame);
            Assert.True(Bow.HasNockedArrow);
            m_scene.DrawTo(0.3f);
            m_scene.DrawHand.Release();
            // The next arrow arrives right after the shot. It is not nocked after 0.0625 s but is
            // after 0.125 s, which bounds the shot cooldown between the two.
            m_scene.GiveArrow(new Vector3(0f, 0f, -0.15f));
            Host.Run(0.0625f);
            Assert.False(Bow.HasNockedArrow);
            Host.Run(0.0625f);
            Assert.True(Bow.HasNockedArrow);
        }

        [Fact]
        public void DrawingBendsTheLimbsAndLettingGoLaunchesTheArrowAtFullSpeed()
        {
            Nock();
            m_scene.DrawTo(0.6f);
            // DrawLength 0.7 less 0.15 from rest to nock caps the draw.
            Assert.Equal(0.55f, Bow.EffectiveDraw(), 3);
            Assert.Equal(1f, Bow.Draw01);
            Assert.Equal(15f, m_scene.LimbDegrees(), 1);
            Assert.Equal(Bow.StringUpperAnchor.position, Bow.StringLine.GetPosition(0));
            // The string's middle point sits at z -0.7, the 0.15 from rest to nock plus the 0.55
            // capped draw.
            Assert.Equal(-0.7f, Bow.StringLine.GetPosition(1).z, 3);
            Assert.Equal(Bow.StringLowerAnchor.position, Bow.StringLine.GetPosition(2));
            TakeLog();

            m_scene.DrawHand.Release();
            Arrow arrow = Host.Flying();
            // The arrow leaves from the drawn string position with 150 along z. Full draw gives it
            // a 1.1 damage multiplier, while the half draw in the next test gets 1.
            Assert.Equal(-0.7f, arrow.NockPoint.position.z, 3);
            Assert.Equal(150f, arrow.Velocity.z, 2);
            Assert.Equal(1.1f, arrow.DamageMult, 3);
            Assert.False(Bow.HasNockedArrow);
            string log = TakeLog();
            Assert.Contains("plays twang", log);
            Assert.Contains("plays string slap", log);
        }

        [Fact]
        public void SpeedFollowsTheChargeCurveAndTheDrawHasAFloor()
        {
            Nock();
            m_scene.DrawTo(0.275f);
            m_scene.DrawHand.Input.TriggerDown = true;
            Host.Run(Host.Frame);
            // Draw01 0.5: charge 0.6, 150 x lerp(0.1, 1, 0.6^1.6).
            Arrow arrow = Host.Flying();
            // 0.6^1.6 is about 0.442, so the expected speed is about 150 x (0.1 + 0.9 x 0.442) =
            // 74.6.
            Assert.Equal(150f * (0.1f + 0.9f * Mathf.Pow(0.6f, 1.6f)), arrow.Velocity.magnitude, 1);
            Assert.Equal(1f, arrow.DamageMult);
            Object.Destroy(arrow.gameObject);

            // Only the prefab's tip is moved back to local z -0.2, so the arrow from the next Nock
            // is built with it and the test expects an effective draw of 0.05. The 0.25 s wait
            // first clears the cooldown, which the nocking test showed passing within 0.125 s.
            m_scene.ArrowWrapper.Prefab.GetComponent<Arrow>().TipPoint.localPosition = new Vector3(0f, 0f, -0.2f);
            m_scene.DrawHand.Input.TriggerDown = false;
            Host.Run(0.25f);
            Nock();
            Assert.Equal(0.05f, Bow.EffectiveDraw(), 3);
        }

        [Fact]
        public void TooShortADrawOnlyPlaysTheDryRelease()
        {
            // A draw of 0.1 is under MinDrawToFire 0.3, so letting go fires nothing and the arrow
            // stays on the string.
            Bow.MinDrawToFire = 0.3f;
            Nock();
            m_scene.DrawTo(0.1f);
            m_scene.DrawHand.Release();
            Assert.Null(Host.Flying());
            Assert.True(Bow.HasNockedArrow);
            Assert.Contains("plays dry twang", TakeLog());
        }

        [Fact]
        public void PullingAwayFromTheNockPutsTheArrowBackInTheHand()
        {
            Nock();
            m_scene.DrawTo(0.2f);
            // A 0.3 sideways jump of the draw hand takes the arrow off the string and back into
            // the hand without a shot.
            Host.MoveHand(m_scene.DrawHand, m_scene.DrawHand.Input.Pos + new Vector3(0.3f, 0f, 0f));
            Host.Run(Host.Frame);
            Assert.False(Bow.HasNockedArrow);
            Assert.IsType<Arrow>(m_scene.DrawHand.CurrentInteractable);
            Assert.Null(Host.Flying());
        }

        [Fact]
        public void ASpeedTearCancelsExceptJustAfterASolidBump()
        {
            // TearOffDistance is zeroed so that the 0.1-per-frame sideways moves below test the
            // speed tear the test names, which the solid BoxCollider bump must hold off.
            Bow.TearOffDistance = 0f;
            Nock();
            m_scene.DrawTo(0.2f);
            Bow.OnCollisionEnter(new Collision(Bow.gameObject.AddComponent<BoxCollider>()));
            Vector3 start = m_scene.DrawHand.Input.Pos;
            for (int i = 1; i <= 8; i++)
            {
                Host.MoveHand(m_scene.DrawHand, start + new Vector3(0.1f * i, 0f, 0f));
                Host.Run(Host.Frame);
            }
            Assert.True(Bow.HasNockedArrow);

            // A trigger contact, such as the nock zone's, is no bump.
            Host.Run(0.4f);
            Bow.OnCollisionEnter(new Collision(Bow.StringGrip.GetComponent<SphereCollider>()));
            for (int i = 9; i <= 16 && Bow.HasNockedArrow; i++)
            {
                Host.MoveHand(m_scene.DrawHand, start + new Vector3(0.1f * i, 0f, 0f));
                Host.Run(Host.Frame);
            }
            Assert.False(Bow.HasNockedArrow);
            Assert.IsType<Arrow>(m_scene.DrawHand.CurrentInteractable);
        }

        [Fact]
        public void LettingGoOfTheBowCancelsAndStowingItDropsTheArrow()
        {
            Nock();
            m_scene.DrawTo(0.5f);
            // Letting go of the bow drops the string and clears the draw hand without a shot, yet
            // the arrow stays nocked. Only stowing it in a quickbelt slot frees the arrow, loose
            // and unheld.
            m_scene.BowHand.Release();
            Assert.Null(Host.Flying());
            Assert.False(Bow.IsStringHeld);
            Assert.Null(m_scene.DrawHand.CurrentInteractable);
            Assert.True(Bow.HasNockedArrow);

            Bow.SetQuickBeltSlot(new GameObject("Slot").AddComponent<FVRQuickBeltSlot>());
            Assert.False(Bow.HasNockedArrow);
            Arrow dropped = Assert.Single(Arrow.Instances);
            Assert.True(dropped.IsLoose);
            Assert.False(dropped.IsHeld);
        }

        [Fact]
        public void TheOtherHandMirrorsTheBowButNotWhileTheStringIsHeld()
        {
            // The guard sits at x 0.03 with its box centered 0.01 further out, so mirroring should
            // negate both.
            GameObject guard = Host.Child(Bow.gameObject, "Guard", new Vector3(0.03f, 0f, 0f));
            guard.AddComponent<BoxCollider>().center = new Vector3(0.01f, 0f, 0f);
            m_scene.DrawHand.Grab(Bow.StringGrip);
            Host.Hand("SecondRightHand", true).Grab(Bow);
            // While the draw hand holds the string, a second hand gripping the bow does not mirror
            // it.
            Assert.False(Bow.IsMirrored);

            m_scene.DrawHand.Release();
            m_scene.BowHand.Release();
            // With the bow let go, the string cannot be grabbed; the draw hand then takes the bow
            // itself and mirrors it.
            Assert.False(m_scene.DrawHand.Grab(Bow.StringGrip));
            m_scene.DrawHand.Grab(Bow);
            Assert.True(Bow.IsMirrored);
            // Child 3 is the riser from BowScene, flipped by an x scale of -1 at x 0.02. The
            // guard, which has a collider, is instead mirrored by negating its position and
            // collider center, and it keeps scale 1.
            Transform riser = Bow.transform.GetChild(3);
            Assert.Equal(new Vector3(0.02f, 0f, 0f), riser.localPosition);
            Assert.Equal(-1f, riser.localScale.x);
            Assert.Equal(-0.03f, guard.transform.localPosition.x);
            Assert.Equal(-0.01f, guard.GetComponent<BoxCollider>().center.x);
            Assert.Equal(1f, guard.transform.localScale.x);
        }

        [Fact]
        public void TwoHandsTurnThePoseTowardTheLineBetweenThem()
        {
            Nock();
            m_scene.DrawTo(0.5f);
            m_scene.BowHand.Input.Pos = new Vector3(0.5f, 0f, 0f);
            Host.Run(0.25f);
            // The aim is world forward seen through the inverse pose rotation. With the bow hand
            // at x 0.5, after 0.25 s it should lean toward +x by 0.4 of the angle between forward
            // and the line from the draw hand to the bow hand.
            Vector3 aim = Quaternion.Inverse(Bow.PoseOverride.localRotation) * Vector3.forward;
            Vector3 between = m_scene.BowHand.Input.Pos - m_scene.DrawHand.Input.Pos;
            Assert.True(aim.x > 0f);
            Assert.Equal(0.4f * Vector3.Angle(between, Vector3.forward), Vector3.Angle(aim, Vector3.forward), 0.1);

            m_scene.DrawHand.Release();
            // With one hand gone, the pose returns to identity within 1 degree after 0.25 s.
            Host.Run(0.25f);
            Assert.Equal(0f, Quaternion.Angle(Bow.PoseOverride.localRotation, Quaternion.identity), 1);
        }

        [Fact]
        public void TensionSoundsAndFullDrawBuzzKeepTheirThresholds()
        {
            Nock();
            m_scene.DrawTo(0.3f);
            // DrawTo values equal the effective draw below the 0.55 cap, so 0.3, 0.27 and 0.5 are
            // Draw01 of about 0.545, 0.491 and 0.909. The drop from 0.545 to 0.491 plays no easing
            // creak, and with FullDrawBuzz off no buzz text appears.
            m_scene.DrawTo(0.27f);
            m_scene.DrawTo(0.5f);
            string log = TakeLog();
            Assert.Equal(1, Count(log, "plays wood creak"));
            Assert.Equal(0, Count(log, "plays creak easing"));
            Assert.DoesNotContain("s at 0.35", log);

            m_scene.DrawTo(0.2f);
            Bow.FullDrawBuzz = true;
            // Here 0.2 to 0.5 rises from Draw01 0.364 to 0.909, and 0.42 is 0.764. The drop to
            // 0.764 plays one easing creak, and the second rise adds neither another wood creak
            // nor a second buzz.
            m_scene.DrawTo(0.5f);
            m_scene.DrawTo(0.42f);
            m_scene.DrawTo(0.5f);
            log = TakeLog();
            Assert.Equal(1, Count(log, "plays creak easing"));
            Assert.Equal(1, Count(log, "plays wood creak"));
            Assert.Equal(1, Count(log, "[buzz] RightHand: 0.06 s at 0.35"));
        }

        [Fact]
        public void AwakeAttachesACountingChamberAndMakesTheGripATrigger()
        {
            // Awake must leave exactly one chamber under the bow, enabled, owned by the bow and
            // empty, and make the string grip's sphere and the nock zone triggers.
            FVRFireArmChamber chamber = Assert.Single(Bow.GetComponentsInChildren<FVRFireArmChamber>());
            Assert.True(chamber.enabled);
            Assert.Same(Bow, chamber.Firearm);
            Assert.False(chamber.IsFull);
            Assert.True(Bow.StringGrip.GetComponent<SphereCollider>().isTrigger);
            Assert.True(Bow.NockZone.isTrigger);
        }

        [Fact]
        public void ArrowRefWrapsOnlyLiveArrows()
        {
            Arrow arrow = m_scene.GiveArrow(new Vector3(0.5f, 0f, 0f));
            // Of returns the same wrapper for the arrow and for its game object, and null for a
            // plain round that is no arrow.
            ArrowRef wrapped = ArrowRef.Of(arrow);
            Assert.Same(wrapped, ArrowRef.Of(arrow.gameObject));
            Assert.Null(ArrowRef.Of(new GameObject("Round").AddComponent<FVRFireArmRound>()));
            List<ArrowRef> all = new List<ArrowRef>();
            ArrowRef.All(all);
            Assert.Equal(wrapped, Assert.Single(all));
            Assert.Equal(0.7f, wrapped.DrawLength(), 3);
            // Once the destroy runs in the next frame, the wrapper compares equal to null. All
            // then leaves the reused list empty, so it does not keep earlier entries.
            Object.Destroy(arrow.gameObject);
            Host.Run(Host.Frame);
            Assert.True(wrapped == null);
            ArrowRef.All(all);
            Assert.Empty(all);
        }
    }
}
