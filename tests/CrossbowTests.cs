/*
 * Exercises the Crossbow component in a scene that CrossbowScene.Build creates anew for each test.
 * Hand holds the crossbow and OtherHand works the cocking handle. Cock, LayArrow and PullTrigger
 * drive the usual steps and Host.Run advances frames. Results are read from the crossbow's cock,
 * lock and loaded-arrow state, the rig's transforms and the log drained by TakeLog.
 */
using Example;
using FistVR;
using GarlaTro.Archery;
using GarlaTro.SpecialAmmo;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CrossbowTests : SceneTest
    {
        private readonly CrossbowScene m_scene;

        public CrossbowTests()
        {
            m_scene = CrossbowScene.Build();
        }

        private Crossbow Crossbow { get { return m_scene.Crossbow; } }

        [Fact]
        public void PullingTheHandleCocksTheRigUntilItCatchesAndLocks()
        {
            // The handle cannot be grabbed while nobody holds the crossbow. The relaxed tip
            // positions are read only after the crossbow is held again and a frame has run.
            m_scene.Hand.Release();
            Assert.False(m_scene.GrabHandle());
            m_scene.Hand.Grab(Crossbow);
            Host.Run(Host.Frame);
            float relaxedTipZ0 = Crossbow.Sides[0].Tip.position.z;
            float relaxedTipZ1 = Crossbow.Sides[1].Tip.position.z;

            Assert.True(m_scene.GrabHandle());
            m_scene.PullHandle(0.16f);
            float cock = Crossbow.Cock01;
            Assert.Equal(0.16f / Crossbow.CockTravel, cock, 3);
            // Cock01 is the pull over CockTravel. The carriage stands at z -0.3 plus the travel
            // still left, so it starts CockTravel ahead of -0.3 and reaches -0.3 when fully
            // cocked.
            Assert.Equal(-0.3f + Crossbow.CockTravel * (1f - cock), Crossbow.Carriage.position.z, 4);
            foreach (CrossbowSide side in Crossbow.Sides)
            {
                // Each limb is RelaxedDegrees from its rest rotation when uncocked and reaches
                // LimbRestLocal at full cock, with its end kept within 1 mm of the carriage.
                Assert.Equal(side.RelaxedDegrees * (1f - cock), Quaternion.Angle(side.LimbRestLocal, side.Limb.localRotation), 1);
                Assert.True(Vector3.Distance(side.End.position, Crossbow.Carriage.position) < 0.001f);
            }
            foreach (CrossbowAimLink link in Crossbow.SpringAims)
                Assert.True(Vector3.Angle(link.Bone.rotation * link.RestDir, link.Target.position - link.Bone.position) < 0.1f);
            Assert.Equal(Crossbow.Carriage.position, Crossbow.StringLine.GetPosition(1));

            m_scene.PullHandle(0.32f);
            // Pulling 0.32 lets the handle go, but the lock and its latch sound come only with the
            // next frame. A locked crossbow refuses the handle, and both tips end behind their
            // relaxed z.
            Assert.False(Crossbow.Handle.IsHeld);
            Assert.False(Crossbow.IsLocked);
            Host.Run(Host.Frame);
            Assert.True(Crossbow.IsLocked);
            Assert.Contains("plays latch", TakeLog());
            Assert.False(m_scene.GrabHandle());
            Assert.True(Crossbow.Sides[0].Tip.position.z < relaxedTipZ0);
            Assert.True(Crossbow.Sides[1].Tip.position.z < relaxedTipZ1);
        }

        [Fact]
        public void ReDetectingLimbDirectionsMeasuresAReAuthoredLimbAndLeavesItThere()
        {
            CrossbowSide side = Crossbow.Sides[1];
            // Side 1 starts with sign -1. After its limb is turned 180 degrees about up,
            // DetectLimbSigns measures sign 1 and leaves the new rotation as authored.
            Assert.Equal(-1f, side.Sign);
            Quaternion mirrored = Quaternion.AngleAxis(180f, Vector3.up);
            side.Limb.localRotation = mirrored;
            Crossbow.DetectLimbSigns();
            Assert.Equal(mirrored, side.Limb.localRotation);
            Assert.Equal(1f, side.Sign);
        }

        [Fact]
        public void LetGoBeforeTheCatchItDriftsBackToRelaxed()
        {
            m_scene.GrabHandle();
            m_scene.PullHandle(0.16f);
            float cock = Crossbow.Cock01;
            m_scene.OtherHand.Release();
            Host.Run(0.09375f);
            // The uncaught cock falls linearly at ReturnSpeed, so after 0.09375 s it is the
            // earlier value less ReturnSpeed x 0.09375.
            Assert.Equal(cock - Crossbow.ReturnSpeed * 0.09375f, Crossbow.Cock01, 3);
        }

        [Fact]
        public void ALockedCrossbowLoadsALooseArrowAtTheRestAndForgetsItWhenTaken()
        {
            Arrow arrow = m_scene.LayArrow();
            Assert.Null(Crossbow.LoadedArrow);
            m_scene.Cock();
            // An arrow laid while uncocked is not loaded; cocking loads it, takes it out of the
            // loose state and plays the slide-in.
            Assert.True(Crossbow.LoadedArrow.Round == arrow);
            Assert.False(arrow.IsLoose);
            Assert.Contains("plays slide in", TakeLog());

            // The arrow is knocked 0.1 sideways and turned 20 degrees. One frame puts its nock
            // back on the rest and its forward along the rest's, and grabbing it clears
            // LoadedArrow.
            arrow.transform.position = arrow.transform.position + new Vector3(0.1f, 0f, 0f);
            arrow.transform.rotation = Quaternion.AngleAxis(20f, Vector3.up);
            Host.Run(Host.Frame);
            Assert.True(Vector3.Distance(arrow.NockPoint.position, Crossbow.ArrowRest.position) < 0.0001f);
            Assert.True(Vector3.Angle(arrow.transform.forward, Crossbow.ArrowRest.forward) < 0.01f);

            m_scene.OtherHand.Grab(arrow);
            Assert.Null(Crossbow.LoadedArrow);
        }

        [Fact]
        public void OnlyANearbyForwardLooseArrowLoads()
        {
            m_scene.Cock();
            // Three arrows fail in turn. One lies 0.07 off the rest, one is turned 35 degrees with
            // its nock shifted exactly onto the rest so only its angle differs, and one is held;
            // once released, the held one loads.
            Arrow far = Host.SpawnArrow(m_scene.ArrowWrapper, Crossbow.ArrowRest.position + new Vector3(0.07f, 0f, 0f));
            Arrow turned = Host.SpawnArrow(m_scene.ArrowWrapper, Crossbow.ArrowRest.position);
            turned.transform.rotation = Quaternion.AngleAxis(35f, Vector3.up);
            turned.transform.position = turned.transform.position + Crossbow.ArrowRest.position - turned.NockPoint.position;
            Arrow held = Host.SpawnArrow(m_scene.ArrowWrapper, Crossbow.ArrowRest.position);
            m_scene.OtherHand.Grab(held);
            Host.Run(Host.Frame);
            Assert.Null(Crossbow.LoadedArrow);

            m_scene.OtherHand.Release();
            Host.Run(Host.Frame);
            Assert.True(Crossbow.LoadedArrow.Round == held);
        }

        [Fact]
        public void TheTriggerLaunchesTheLoadedArrowThenOnlyClicksWhenEmpty()
        {
            // IFF is set only around the shot, yet the arrow keeps 5 afterwards, so the shooter's
            // IFF is taken at launch.
            GM.CurrentPlayerBody.IFF = 5;
            m_scene.Cock();
            Arrow arrow = m_scene.LayArrow();
            TakeLog();
            m_scene.PullTrigger();
            GM.CurrentPlayerBody.IFF = 0;
            Assert.Equal(0f, Vector3.Angle(arrow.Velocity, Crossbow.ArrowRest.forward), 2);
            Assert.Equal(Crossbow.BoltSpeed, arrow.Velocity.magnitude, 3);
            Assert.Equal(5, arrow.ShooterIFF);
            // Firing unlocks, thwacks and buzzes the crossbow hand, and 0.125 s later the cock is
            // back at 0. A locked crossbow triggered with no arrow stays locked and only clicks.
            Assert.False(Crossbow.IsLocked);
            string log = TakeLog();
            Assert.Contains("plays thwack", log);
            Assert.Contains("[buzz] LeftHand: GunShot", log);
            Host.Run(0.125f);
            Assert.Equal(0f, Crossbow.Cock01);

            m_scene.Cock();
            m_scene.PullTrigger();
            Assert.True(Crossbow.IsLocked);
            Assert.Contains("plays click", TakeLog());
        }

        [Fact]
        public void TheTriggerFiresOncePerPullAndAHeldTriggerMustBeLetGoAfterLocking()
        {
            m_scene.Cock();
            // Holding the trigger at 1 for four frames, then dipping to 0.5 before pressing again,
            // gives one click in all, so 0.5 does not count as letting go.
            m_scene.Hand.Input.TriggerFloat = 1f;
            Host.Run(4 * Host.Frame);
            m_scene.Hand.Input.TriggerFloat = 0.5f;
            Host.Run(Host.Frame);
            m_scene.Hand.Input.TriggerFloat = 1f;
            Host.Run(Host.Frame);
            Assert.Equal(1, Count(TakeLog(), "plays click"));

            m_scene.Hand.Input.TriggerFloat = 0f;
            Host.Run(Host.Frame);
            // With AllowDryFire on, the empty pull unlocks; it is turned off again before the
            // late-hand case.
            Crossbow.AllowDryFire = true;
            m_scene.PullTrigger();
            Assert.False(Crossbow.IsLocked);
            Crossbow.AllowDryFire = false;
            Host.Run(0.125f);
            TakeLog();

            // A hand that updates after the crossbow sees the trigger only once it has locked.
            FVRViveHand late = Host.Hand("LateHand", false);
            m_scene.Hand.Release();
            late.Grab(Crossbow);
            m_scene.GrabHandle();
            // The handle is pulled in 0.02 steps until OtherHand no longer holds it, as happens at
            // the catch in the first test.
            for (float pull = 0.02f; m_scene.OtherHand.CurrentInteractable != null; pull += 0.02f)
                m_scene.PullHandle(pull);
            late.Input.TriggerFloat = 1f;
            Arrow arrow = m_scene.LayArrow();
            // The trigger is already at 1 when the lock catches, so this frame neither fires nor
            // clicks; only a release and a new press launch the arrow.
            Host.Run(Host.Frame);
            Assert.True(Crossbow.IsLocked);
            Assert.Equal(0f, arrow.Velocity.magnitude);
            Assert.Equal(0, Count(TakeLog(), "plays click"));
            late.Input.TriggerFloat = 0f;
            Host.Run(Host.Frame);
            late.Input.TriggerFloat = 1f;
            Host.Run(Host.Frame);
            Assert.Equal(Crossbow.BoltSpeed, arrow.Velocity.magnitude, 3);
        }

        [Fact]
        public void LettingGoDropsTheHandleAndStowingReleasesTheArrowLoose()
        {
            m_scene.GrabHandle();
            m_scene.PullHandle(0.1f);
            // Letting go of the crossbow mid-cock also drops the handle from OtherHand, and
            // stowing a loaded crossbow turns its arrow loose.
            m_scene.Hand.Release();
            Assert.False(Crossbow.Handle.IsHeld);
            Assert.Null(m_scene.OtherHand.CurrentInteractable);

            m_scene.Hand.Grab(Crossbow);
            m_scene.Cock();
            Arrow arrow = m_scene.LayArrow();
            Crossbow.SetQuickBeltSlot(new GameObject("Slot").AddComponent<FVRQuickBeltSlot>());
            Assert.Null(Crossbow.LoadedArrow);
            Assert.True(arrow.IsLoose);
        }

        [Fact]
        public void ThePalmingChamberCountsOnlyWhileLockedAndEmpty()
        {
            // Passing true includes the chamber while it is disabled. After a frame it is off; it
            // turns on once the crossbow is locked with no arrow, and off again when an arrow is
            // laid.
            FVRFireArmChamber chamber = Assert.Single(Crossbow.GetComponentsInChildren<FVRFireArmChamber>(true));
            Host.Run(Host.Frame);
            Assert.False(chamber.enabled);
            m_scene.Cock();
            Assert.True(chamber.enabled);
            m_scene.LayArrow();
            Host.Run(Host.Frame);
            Assert.False(chamber.enabled);
        }
    }
}
