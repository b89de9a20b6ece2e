using System;
using System.Collections.Generic;
using FistVR;
using GarlaTro.SpecialAmmo;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays the host's part, with the engine and game stand-ins in stubs/: each scene is built
    /// as a prefab would be (fields set, then activated), frames are advanced and the hands
    /// moved, and what the components did is printed.
    /// Run one scene by name, or every scene with none.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, Action> scenes = new Dictionary<string, Action>();
            scenes["audiostop"] = EffectScenes.AudioStop;
            scenes["autodestruct"] = EffectScenes.AutoDestruct;
            scenes["bloodbond"] = EffectScenes.BloodBond;
            scenes["random"] = EffectScenes.RandomProps;
            scenes["cooldown"] = EffectScenes.Cooldown;
            scenes["erosion"] = EffectScenes.Erosion;
            scenes["bow"] = BowScene.Play;
            scenes["crossbow"] = CrossbowScene.Play;

            string[] names = args.Length > 0 ? args : new List<string>(scenes.Keys).ToArray();
            foreach (string name in names)
            {
                Action play;
                if (!scenes.TryGetValue(name, out play))
                {
                    Console.WriteLine("Unknown scene '" + name + "'. Scenes: " + string.Join(", ", scenes.Keys));
                    return 1;
                }
                Console.WriteLine("== " + name);
                Engine.Clear();
                UnityEngine.Random.InitState(1);
                play();
                Console.WriteLine();
            }
            Engine.Clear();
            return 0;
        }
    }

    /// <summary>What every scene builds with.</summary>
    public static class Host
    {
        /// <summary>A 64th of a second: exact in floats, so times add up.</summary>
        public const float Frame = 1f / 64f;

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / Frame); i > 0; i--)
                Engine.Step(Frame);
        }

        public static void Say(string text)
        {
            Console.WriteLine("t=" + Time.time.ToString("0.00") + "  " + text);
        }

        /// <summary>A prefab root: inactive until the scene switches it on.</summary>
        public static GameObject Root(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        public static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>A blank clip of the given length; there is no sound to load.</summary>
        public static AudioClip Clip(string name, float seconds)
        {
            return AudioClip.Create(name, (int)(seconds * 1000f), 1, 1000, false);
        }

        public static AudioClip[] Clips(string name)
        {
            return new AudioClip[] { Clip(name, 0.5f) };
        }

        public static FVRViveHand Hand(string name, bool right)
        {
            FVRViveHand hand = new GameObject(name).AddComponent<FVRViveHand>();
            hand.IsThisTheRightHand = right;
            return hand;
        }

        /// <summary>
        /// The ammo mod's arrow as a prefab with its object wrapper: 0.7 m from nock to tip, with a
        /// blank mesh. Prefabs lie under an inactive root, so they never wake themselves.
        /// </summary>
        public static FVRObject ArrowPrefab()
        {
            GameObject arrow = Child(Root("Prefabs"), "Arrow", Vector3.zero);
            Arrow round = arrow.AddComponent<Arrow>();
            round.NockPoint = Child(arrow, "Nock", new Vector3(0f, 0f, -0.35f)).transform;
            round.TipPoint = Child(arrow, "Tip", new Vector3(0f, 0f, 0.35f)).transform;
            GameObject shaft = Child(arrow, "Shaft", Vector3.zero);
            shaft.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            round.UnfiredRenderer = shaft.AddComponent<MeshRenderer>();
            round.UnfiredRenderer.sharedMaterial = new Material();
            round.ObjectWrapper = ScriptableObject.CreateInstance<FVRObject>();
            round.ObjectWrapper.Prefab = arrow;
            return round.ObjectWrapper;
        }

        /// <summary>An arrow from the prefab, pointing along +Z, its nock at the given point.</summary>
        public static Arrow SpawnArrow(FVRObject wrapper, Vector3 nock)
        {
            GameObject go = UnityEngine.Object.Instantiate(wrapper.GetGameObject(), nock + new Vector3(0f, 0f, 0.35f), Quaternion.identity);
            return go.GetComponent<Arrow>();
        }

        /// <summary>Moves a hand, and what it holds by the nock with it.</summary>
        public static void MoveHand(FVRViveHand hand, Vector3 position)
        {
            hand.Input.Pos = position;
            Arrow held = hand.CurrentInteractable as Arrow;
            if (held != null)
                held.transform.position = position + held.transform.position - held.NockPoint.position;
        }

        /// <summary>The launched arrow, if one is in flight.</summary>
        public static Arrow Flying()
        {
            foreach (Arrow arrow in Arrow.Instances)
            {
                if (arrow.Velocity.sqrMagnitude > 0f)
                    return arrow;
            }
            return null;
        }
    }
}
