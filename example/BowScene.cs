/*
 * Builds a recurve bow rig under an inactive root, fills in every field the Bow reads, switches it
 * on and puts it in the left hand. Play then drives the right hand through a fixed sequence: spawn
 * an arrow at the string line, slide it toward the middle, draw back in four steps, let go, and
 * print what the bow and the launched arrow report. GiveArrow needs the ArrowWrapper that Build
 * sets. DrawTo starts from wherever the draw hand already is, so its distances only mean "behind
 * the string" after BringToString has put the hand on the string line.
 */
using FistVR;
using GarlaTro.Archery;
using GarlaTro.SpecialAmmo;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// A recurve bow built for the left hand and held in it, shooting +Z from the origin, and an
    /// arrow in the right hand. The string rests 0.15 m behind the arrow rest.
    /// </summary>
    public class BowScene
    {
        public Bow Bow;
        public FVRViveHand BowHand;
        public FVRViveHand DrawHand;
        /// <summary>
        /// Object wrapper of the arrow prefab; GiveArrow spawns every arrow from it.
        /// </summary>
        public FVRObject ArrowWrapper;

        public static BowScene Build()
        {
            BowScene scene = new BowScene();
            scene.BowHand = Host.Hand("LeftHand", false);
            scene.DrawHand = Host.Hand("RightHand", true);
            // The root stays inactive while fields are filled, so the Bow wakes only at the
            // SetActive(true) below, with everything already assigned.
            GameObject root = Host.Root("Bow");
            Bow bow = root.AddComponent<Bow>();
            bow.ArrowRest = Host.Child(root, "ArrowRest", Vector3.zero).transform;
            // The string bone and the grip both sit at z -0.15, where the resting string is.
            bow.StringBone = Host.Child(root, "StringBone", new Vector3(0f, 0f, -0.15f)).transform;
            bow.StringNockPoint = Host.Child(bow.StringBone.gameObject, "StringNockPoint", Vector3.zero).transform;
            GameObject grip = Host.Child(root, "StringGrip", new Vector3(0f, 0f, -0.15f));
            grip.AddComponent<SphereCollider>();
            bow.StringGrip = grip.AddComponent<BowNockGrip>();
            Host.Child(root, "Riser", new Vector3(-0.02f, 0f, 0f)).AddComponent<MeshRenderer>();
            bow.PoseOverride = Host.Child(root, "Pose", Vector3.zero).transform;

            bow.Limbs = new BowLimbFlex[] { Limb(root, "UpperLimb", 1f), Limb(root, "LowerLimb", -1f) };
            // GetChild(0) is the "Anchor" child that Limb creates, so each limb's anchor must stay
            // its bone's first child.
            bow.StringUpperAnchor = bow.Limbs[0].Bone.GetChild(0);
            bow.StringLowerAnchor = bow.Limbs[1].Bone.GetChild(0);
            bow.StringLine = Host.Child(root, "StringLine", Vector3.zero).AddComponent<LineRenderer>();

            // The capsule is centred 0.1 m behind the rest. With direction 2 (the Z axis) and
            // height 0.25 it reaches from z -0.225 to +0.025, which takes in the string at -0.15.
            CapsuleCollider zone = Host.Child(root, "NockZone", new Vector3(0f, 0f, -0.1f)).AddComponent<CapsuleCollider>();
            zone.direction = 2;
            zone.radius = 0.04f;
            zone.height = 0.25f;
            bow.NockZone = zone;

            bow.NockClips = Host.Clips("nock");
            bow.WoodTensionClips = Host.Clips("wood creak");
            bow.ReleaseTensionClips = Host.Clips("creak easing");
            bow.ReleaseClips = Host.Clips("twang");
            bow.ReleaseSlapClips = Host.Clips("string slap");
            bow.DryReleaseClips = Host.Clips("dry twang");
            root.SetActive(true);

            scene.Bow = bow;
            // The grab comes after activation, so the bow is awake when its interaction begins.
            scene.BowHand.Grab(bow);
            scene.ArrowWrapper = Host.ArrowPrefab();
            return scene;
        }

        /// <summary>A limb 0.1 m above or below the rest with the string's anchor at its end; it bends 15 degrees back at full draw.</summary>
        private static BowLimbFlex Limb(GameObject root, string name, float side)
        {
            // For the upper limb (side 1) the bone is at y 0.1 and its anchor 0.6 further out and
            // 0.15 back, at (0, 0.7, -0.15) relative to the root. The lower limb mirrors this
            // through the side sign.
            GameObject bone = Host.Child(root, name, new Vector3(0f, 0.1f * side, 0f));
            Host.Child(bone, "Anchor", new Vector3(0f, 0.6f * side, -0.15f));
            BowLimbFlex limb = new BowLimbFlex();
            limb.Bone = bone.transform;
            limb.LocalAxis = Vector3.right;
            // The sign follows the side: the upper limb gets -15 and the lower +15.
            limb.DegreesAtFullDraw = -15f * side;
            return limb;
        }

        /// <summary>Puts a new arrow in the draw hand, held by its nock at the given point.</summary>
        public Arrow GiveArrow(Vector3 nock)
        {
            Arrow arrow = Host.SpawnArrow(ArrowWrapper, nock);
            // The hand's input is set to the nock before Grab, so the hand and the arrow's nock
            // start at the same point.
            DrawHand.Input.Pos = nock;
            DrawHand.Grab(arrow);
            return arrow;
        }

        /// <summary>Brings the held arrow in from the side, at the string's height, until it nocks or reaches the middle.</summary>
        public void BringToString()
        {
            // Each step moves the hand 0.02 m closer to x = 0 along the string line (y 0, z -0.15)
            // and runs one frame for the bow to react. The loop stops as soon as the bow reports a
            // nocked arrow.
            for (float x = 0.3f; x >= 0f && !Bow.HasNockedArrow; x -= 0.02f)
            {
                Host.MoveHand(DrawHand, new Vector3(x, 0f, -0.15f));
                Host.Run(Host.Frame);
            }
        }

        /// <summary>Draws the held string back to the given distance behind its rest over a quarter second.</summary>
        public void DrawTo(float distance)
        {
            Vector3 from = DrawHand.Input.Pos;
            // The target is measured from the string's rest at z -0.15, so a distance of 0.3 gives
            // z -0.45. The hand keeps its x and y.
            Vector3 to = new Vector3(from.x, from.y, -0.15f - distance);
            // Sixteen frames of 1/64 s make a quarter second. i/16f reaches exactly 1 on the last
            // step, so the hand ends on the target.
            for (int i = 1; i <= 16; i++)
            {
                Host.MoveHand(DrawHand, from + (to - from) * (i / 16f));
                Host.Run(Host.Frame);
            }
        }

        public float LimbDegrees()
        {
            // Measured on the upper limb only, as an unsigned angle between its rest rotation and
            // its current rotation.
            return Quaternion.Angle(Bow.Limbs[0].RestLocalRotation, Bow.Limbs[0].Bone.localRotation);
        }

        public static void Play()
        {
            BowScene scene = Build();
            Bow bow = scene.Bow;
            Host.Say("bow held in the left hand; mirrored " + bow.IsMirrored);
            // The arrow starts at x 0.3 on the string line, where BringToString begins.
            scene.GiveArrow(new Vector3(0.3f, 0f, -0.15f));
            Host.Say("right hand holds an arrow (draw length 0.70 m) and brings it to the string");
            scene.BringToString();
            Host.Say("nocked " + bow.HasNockedArrow + " at x=" + scene.DrawHand.Input.Pos.x.ToString("0.00") + "; right hand holds the string " + bow.IsStringHeld + "; effective draw " + bow.EffectiveDraw().ToString("0.00") + " m");
            for (int step = 1; step <= 4; step++)
            {
                // The targets are 0.15, 0.30, 0.45 and 0.60 m behind the string. Each DrawTo
                // starts from the previous end point, so each step adds 0.15 m.
                scene.DrawTo(0.15f * step);
                Host.Say("hand back " + (0.15f * step).ToString("0.00") + " m: Draw01 " + bow.Draw01.ToString("0.00") + ", limb bent " + scene.LimbDegrees().ToString("0.0") + " deg, string nock at " + bow.StringLine.GetPosition(1));
            }
            scene.DrawHand.Release();
            Host.Say("right hand lets go");
            Arrow arrow = Host.Flying();
            Host.Say("arrow launched at " + arrow.Velocity.magnitude.ToString("0.0") + " m/s along " + arrow.Velocity.normalized + ", damage x" + arrow.DamageMult.ToString("0.00"));
            // 0.25 s is 16 frames of flight before the last report.
            Host.Run(0.25f);
            Host.Say("arrow at " + arrow.transform.position + "; limb bent " + scene.LimbDegrees().ToString("0.0") + " deg");
        }
    }
}
