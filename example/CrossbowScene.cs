using FistVR;
using GarlaTro.Archery;
using GarlaTro.SpecialAmmo;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// A crossbow held in the left hand, shooting +Z. The carriage is authored at full cock on the
    /// arrow rest; relaxed, it sits CockTravel ahead. The right hand works the cocking handle.
    /// </summary>
    public class CrossbowScene
    {
        public Crossbow Crossbow;
        public FVRViveHand Hand;
        public FVRViveHand OtherHand;
        public FVRObject ArrowWrapper;
        private Vector3 m_handleStart;

        public static CrossbowScene Build()
        {
            CrossbowScene scene = new CrossbowScene();
            scene.Hand = Host.Hand("LeftHand", false);
            scene.OtherHand = Host.Hand("RightHand", true);
            GameObject root = Host.Root("Crossbow");
            Crossbow crossbow = root.AddComponent<Crossbow>();
            crossbow.Audio = root.AddComponent<AudioSource>();
            crossbow.ArrowRest = Host.Child(root, "ArrowRest", new Vector3(0f, 0.05f, -0.3f)).transform;
            crossbow.Carriage = Host.Child(root, "Carriage", new Vector3(0f, 0.05f, -0.3f)).transform;
            GameObject handle = Host.Child(root, "Handle", new Vector3(0f, 0.05f, -0.3f));
            handle.AddComponent<BoxCollider>();
            crossbow.Handle = handle.AddComponent<CrossbowCockingHandle>();
            crossbow.Sides = new CrossbowSide[] { Side(root, crossbow.Carriage, -1f), Side(root, crossbow.Carriage, 1f) };
            crossbow.SpringAims = new CrossbowAimLink[] { Spring(root, crossbow.Sides[0]), Spring(root, crossbow.Sides[1]) };
            crossbow.StringLine = Host.Child(root, "String", Vector3.zero).AddComponent<LineRenderer>();
            crossbow.LockClip = Host.Clip("latch", 0.3f);
            crossbow.LoadSound = Host.Clip("slide in", 0.3f);
            crossbow.FireClip = Host.Clip("thwack", 0.5f);
            crossbow.DryClick = Host.Clip("click", 0.1f);
            root.SetActive(true);

            scene.Crossbow = crossbow;
            scene.Hand.Grab(crossbow);
            scene.ArrowWrapper = Host.ArrowPrefab();
            return scene;
        }

        /// <summary>A limb ahead of the rest on one side, its tip 0.3 m out, the string's end on the carriage.</summary>
        private static CrossbowSide Side(GameObject root, Transform carriage, float side)
        {
            CrossbowSide s = new CrossbowSide();
            s.Limb = Host.Child(root, side < 0f ? "LimbL" : "LimbR", new Vector3(0.04f * side, 0.05f, 0.35f)).transform;
            s.Tip = Host.Child(s.Limb.gameObject, "Tip", new Vector3(0.3f * side, 0f, -0.08f)).transform;
            s.End = Host.Child(s.Tip.gameObject, "End", Vector3.zero).transform;
            s.End.position = carriage.position;
            return s;
        }

        private static CrossbowAimLink Spring(GameObject root, CrossbowSide side)
        {
            CrossbowAimLink link = new CrossbowAimLink();
            link.Bone = Host.Child(root, "Spring" + side.Limb.name.Substring(4), new Vector3(side.Limb.localPosition.x * 0.5f, 0f, 0.2f)).transform;
            link.Target = side.Tip;
            return link;
        }

        /// <summary>The other hand takes the cocking handle where it is; false when it cannot.</summary>
        public bool GrabHandle()
        {
            m_handleStart = Crossbow.Handle.transform.position;
            OtherHand.Input.Pos = m_handleStart;
            return OtherHand.Grab(Crossbow.Handle);
        }

        /// <summary>Moves the other hand the given distance behind where it took the handle, for a frame.</summary>
        public void PullHandle(float metres)
        {
            OtherHand.Input.Pos = m_handleStart - Crossbow.ArrowRest.forward * metres;
            Host.Run(Host.Frame);
        }

        /// <summary>Cocks it all the way and waits for it to lock.</summary>
        public void Cock()
        {
            GrabHandle();
            for (int i = 1; i <= 20; i++)
                PullHandle(0.02f * i);
            OtherHand.Release();
            Host.Run(4 * Host.Frame);
        }

        /// <summary>Lays an arrow on the rest, nock on the rest, pointing forward.</summary>
        public Arrow LayArrow()
        {
            Arrow arrow = Host.SpawnArrow(ArrowWrapper, Crossbow.ArrowRest.position);
            Host.Run(Host.Frame);
            return arrow;
        }

        /// <summary>Squeezes the trigger fully for a frame, then lets it go.</summary>
        public void PullTrigger()
        {
            Hand.Input.TriggerFloat = 1f;
            Host.Run(Host.Frame);
            Hand.Input.TriggerFloat = 0f;
            Host.Run(Host.Frame);
        }

        public static void Play()
        {
            CrossbowScene scene = Build();
            Crossbow crossbow = scene.Crossbow;
            Host.Say("crossbow held in the left hand, relaxed: cock " + crossbow.Cock01.ToString("0.00"));
            scene.GrabHandle();
            for (int i = 1; i <= 20 && !crossbow.IsLocked; i++)
            {
                scene.PullHandle(0.02f * i);
                Host.Say("handle back " + (0.02f * i).ToString("0.00") + " m: cock " + crossbow.Cock01.ToString("0.00") + ", handle held " + crossbow.Handle.IsHeld + ", locked " + crossbow.IsLocked);
            }
            Host.Say("carriage at " + crossbow.Carriage.position + ", limb tip at " + crossbow.Sides[0].Tip.position);
            Arrow arrow = scene.LayArrow();
            Host.Say("arrow laid on the rest: loaded " + (crossbow.LoadedArrow != null) + ", loose " + arrow.IsLoose);
            scene.PullTrigger();
            Host.Say("trigger pulled: arrow velocity " + arrow.Velocity + " (" + arrow.Velocity.magnitude.ToString("0.0") + " m/s), IFF " + arrow.ShooterIFF + ", locked " + crossbow.IsLocked);
            Host.Run(0.125f);
            Host.Say("string forward again: cock " + crossbow.Cock01.ToString("0.00") + ", carriage at " + crossbow.Carriage.position);
            scene.Cock();
            Host.Say("cocked again, no arrow: locked " + crossbow.IsLocked);
            scene.PullTrigger();
            Host.Say("trigger pulled on the empty crossbow: locked " + crossbow.IsLocked + ", cock " + crossbow.Cock01.ToString("0.00"));
        }
    }
}
