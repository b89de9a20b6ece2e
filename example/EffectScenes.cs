/*
 * Builds each effect or audio component in a scene of its own and drives it. The Build methods
 * create a root that stays inactive while fields are set, then switch it on so the component wakes
 * fully configured. The paired play methods advance time with Host.Run in 1/64 s frames, change
 * the inputs the component watches (enabled flags, particle systems, chamber flags, calls on the
 * driver) and print what follows. The Prefabs roots are inactive too, so the objects under them do
 * nothing until they are instantiated.
 */
using FistVR;
using UnityEngine;

namespace Example
{
    /// <summary>The effect and audio helpers, each in a scene of its own.</summary>
    public static class EffectScenes
    {
        /// <summary>A looping source that is not playing, with the component set to stop it.</summary>
        public static AudioStopWhenDone BuildAudioStop(float delay, float duration)
        {
            GameObject root = Host.Root("Hum");
            AudioSource source = root.AddComponent<AudioSource>();
            source.clip = Host.Clip("hum", 2f);
            source.loop = true;
            // Delay and Duration are set before the root is activated, so the component has them
            // when it wakes.
            AudioStopWhenDone stop = root.AddComponent<AudioStopWhenDone>();
            stop.Delay = delay;
            stop.Duration = duration;
            root.SetActive(true);
            return stop;
        }

        public static void AudioStop()
        {
            AudioStopWhenDone stop = BuildAudioStop(0.5f, 1f);
            Host.Say("enabled with Delay 0.5 and Duration 1: playing " + stop.Src.isPlaying);
            // 1.5 s is 96 frames, which equals Delay plus Duration.
            Host.Run(1.5f);
            Host.Say("playing " + stop.Src.isPlaying + ", component enabled " + stop.enabled);
            // Re-enabled for 0.25 s, which is shorter than the 0.5 s Delay, then disabled. The 2 s
            // run that follows shows whether the source was still stopped.
            stop.enabled = true;
            Host.Run(0.25f);
            stop.enabled = false;
            Host.Say("enabled again, then disabled before the stop");
            Host.Run(2f);
            Host.Say("playing " + stop.Src.isPlaying);
        }

        /// <summary>
        /// An effect with sparks, a bang and a smoke system that never ends, switched off; it
        /// starts checking after half a second, every quarter second.
        /// </summary>
        public static AutoDestructWhenDone BuildAutoDestruct()
        {
            GameObject root = Host.Root("Explosion");
            AutoDestructWhenDone destruct = root.AddComponent<AutoDestructWhenDone>();
            // After the 0.5 s grace, checks come every 0.25 s.
            destruct.PollInterval = 0.25f;
            destruct.StartGrace = 0.5f;
            ParticleSystem sparks = Host.Child(root, "Sparks", Vector3.zero).AddComponent<ParticleSystem>();
            sparks.startLifetime = 1f;
            sparks.Play();
            AudioSource bang = Host.Child(root, "Bang", Vector3.zero).AddComponent<AudioSource>();
            bang.clip = Host.Clip("bang", 1.5f);
            GameObject smoke = Host.Child(root, "Smoke", Vector3.zero);
            smoke.AddComponent<ParticleSystem>().Play();
            // The smoke is switched off after Play was called on it.
            smoke.SetActive(false);
            root.SetActive(true);
            bang.Play();
            return destruct;
        }

        public static void AutoDestruct()
        {
            AutoDestructWhenDone destruct = BuildAutoDestruct();
            Host.Say("sparks (1 s lifetime) and a 1.5 s bang start; the smoke child is switched off");
            Host.Run(0.5f);
            // GetComponentsInChildren skips inactive objects by default. The Smoke child is off,
            // so element 0 is Sparks.
            destruct.GetComponentsInChildren<ParticleSystem>()[0].Stop();
            Host.Say("sparks stopped");
            // The loop allows up to eight quarter-seconds (2 s). Unity's == reports a destroyed
            // object as null, so the loop ends once the explosion is gone.
            for (int i = 0; i < 8 && destruct != null; i++)
            {
                Host.Run(0.25f);
                Host.Say(destruct != null ? "Explosion still there" : "Explosion destroyed");
            }
        }

        public static void BloodBond()
        {
            GameObject root = Host.Root("Cartridge");
            root.AddComponent<BloodBondSR>();
            Host.Child(root, "Case", Vector3.zero).AddComponent<BoxCollider>();
            GameObject bullet = Host.Child(root, "Bullet", Vector3.zero);
            bullet.AddComponent<CapsuleCollider>();
            bullet.SetActive(false);
            Host.Child(root, "Label", Vector3.zero);
            root.SetActive(true);
            // includeInactive is true, so the switched-off Bullet is listed as well.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                Host.Say("object named " + t.name);
        }

        /// <summary>
        /// A prop set: a lamp kept half the time, a crate always, and three hats in group 1 with
        /// disjoint windows, so at most one shows.
        /// </summary>
        public static GameObject BuildPropsPrefab()
        {
            // Props sits under an inactive root, so its random components stay asleep. Each
            // Instantiate copy has no parent and is active, so its components run.
            GameObject props = Host.Child(Host.Root("Prefabs"), "Props", Vector3.zero);
            AddRandom(props, "Lamp", 0.5f, 0, 0f);
            AddRandom(props, "Crate", 1f, 0, 0f);
            // The starts 0, 0.35 and 0.7 with a width of 0.3 give the windows 0–0.3, 0.35–0.65 and
            // 0.7–1.0, leaving 0.1 of the range with no hat.
            AddRandom(props, "Red Hat", 0.3f, 1, 0f);
            AddRandom(props, "Green Hat", 0.3f, 1, 0.35f);
            AddRandom(props, "Blue Hat", 0.3f, 1, 0.7f);
            return props;
        }

        private static void AddRandom(GameObject parent, string name, float probability, int group, float selectionStart)
        {
            ComponentActivateRandomRuntime random = Host.Child(parent, name, Vector3.zero).AddComponent<ComponentActivateRandomRuntime>();
            random.Probability = probability;
            random.Group = group;
            random.SelectionStart = selectionStart;
        }

        public static void RandomProps()
        {
            GameObject prefab = BuildPropsPrefab();
            for (int i = 1; i <= 5; i++)
            {
                GameObject copy = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                string shown = "";
                for (int c = 0; c < copy.transform.childCount; c++)
                {
                    GameObject child = copy.transform.GetChild(c).gameObject;
                    // activeSelf reads each child's own flag, so only the children a copy kept are
                    // listed.
                    if (child.activeSelf)
                        shown += (shown.Length > 0 ? ", " : "") + child.name;
                }
                Host.Say("copy " + i + " keeps: " + shown);
            }
        }

        /// <summary>A rifle whose chamber holds an unspent round, with the cooldown sound on it.</summary>
        public static CooldownSound BuildCooldown(int minShots, int maxShots)
        {
            GameObject root = Host.Root("Rifle");
            ClosedBoltWeapon rifle = root.AddComponent<ClosedBoltWeapon>();
            rifle.Chamber = Host.Child(root, "Chamber", Vector3.zero).AddComponent<FVRFireArmChamber>();
            // The chamber starts full and unspent, holding a live round.
            rifle.Chamber.IsFull = true;
            CooldownSound cooldown = root.AddComponent<CooldownSound>();
            cooldown.audioClips = new AudioClip[] { Host.Clip("barrel hiss", 1f), Host.Clip("barrel tick", 1f) };
            cooldown.minShots = minShots;
            cooldown.maxShots = maxShots;
            cooldown.minDelay = 0.25f;
            cooldown.maxDelay = 0.5f;
            cooldown.resetTime = 1f;
            root.SetActive(true);
            // One frame runs after activation, so the component gets an update before the first
            // shot.
            Host.Run(Host.Frame);
            return cooldown;
        }

        /// <summary>One shot: the round is fired (spent), then a fresh one is chambered.</summary>
        public static void Shoot(ClosedBoltWeapon rifle)
        {
            // The spent flag stays set for one frame and is then cleared, so each shot uses two
            // frames.
            rifle.Chamber.IsSpent = true;
            Host.Run(Host.Frame);
            rifle.Chamber.IsSpent = false;
            Host.Run(Host.Frame);
        }

        public static void Cooldown()
        {
            CooldownSound cooldown = BuildCooldown(3, 5);
            for (int burst = 1; burst <= 2; burst++)
            {
                Host.Say("burst " + burst + ": 6 shots an eighth of a second apart");
                for (int i = 0; i < 6; i++)
                {
                    Shoot(cooldown.weapon);
                    // Shoot has already used two frames, so this adds 6 frames (0.09375 s) and
                    // each shot cycle totals 8 frames, an eighth of a second.
                    Host.Run(0.125f - 2 * Host.Frame);
                }
                // The 2 s pause after each burst is longer than the 1 s resetTime.
                Host.Run(2f);
            }
        }

        /// <summary>A statue of two renderers, one already carrying a tint in its property block.</summary>
        public static CryErosionDriver BuildErosion()
        {
            GameObject root = Host.Root("Statue");
            Host.Child(root, "Body", Vector3.zero).AddComponent<MeshRenderer>();
            MeshRenderer plinth = Host.Child(root, "Plinth", Vector3.zero).AddComponent<MeshRenderer>();
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Only the plinth carries _Tint. The reports show whether that value survives the
            // driver.
            block.SetFloat(Shader.PropertyToID("_Tint"), 0.5f);
            plinth.SetPropertyBlock(block);
            CryErosionDriver driver = root.AddComponent<CryErosionDriver>();
            root.SetActive(true);
            return driver;
        }

        public static float Erosion(Renderer renderer, string property)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // MaterialPropertyBlock.GetFloat returns 0 for a property the block lacks, so Body's
            // _Tint reads 0.
            return block.GetFloat(Shader.PropertyToID(property));
        }

        public static void Erosion()
        {
            CryErosionDriver driver = BuildErosion();
            // One frame runs first so the driver has updated before the first report.
            Host.Run(Host.Frame);
            Report(driver);
            driver.BurnOver(1f);
            Host.Say("BurnOver(1)");
            // Four quarter-seconds cover the 1 s passed to BurnOver.
            for (int i = 0; i < 4; i++)
            {
                Host.Run(0.25f);
                Report(driver);
            }
            driver.Restore();
            Host.Say("Restore()");
            Report(driver);
        }

        private static void Report(CryErosionDriver driver)
        {
            // Reports each renderer the driver lists, with both properties and its enabled flag.
            foreach (Renderer r in driver.Renderers)
                Host.Say(r.name + ": _ErosionValue " + Erosion(r, "_ErosionValue").ToString("0.00") + ", _Tint " + Erosion(r, "_Tint") + ", visible " + r.enabled);
        }
    }
}
