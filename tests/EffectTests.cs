/*
 * Exercises the effect components by building small scenes through EffectScenes, advancing
 * simulated time with Host.Run and checking component, renderer and audio state or the captured
 * console log. Each test starts from the empty, seeded scene set up by SceneTest. Host.Run(x -
 * Host.Frame) stops one frame short of a deadline, so that the next single frame shows the exact
 * moment a change happens.
 */
using Example;
using FistVR;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class EffectTests : SceneTest
    {
        [Fact]
        public void AudioStopStartsTheLoopAndStopsItAfterDelayPlusDuration()
        {
            // Delay 0.5 plus duration 1 gives a stop time of 1.5 s. At 1.5 s minus one frame the
            // loop still plays, and the next frame stops it and disables the component.
            AudioStopWhenDone stop = EffectScenes.BuildAudioStop(0.5f, 1f);
            Assert.True(stop.Src.isPlaying);
            Host.Run(1.5f - Host.Frame);
            Assert.True(stop.Src.isPlaying);
            Host.Run(Host.Frame);
            Assert.False(stop.Src.isPlaying);
            Assert.False(stop.enabled);
        }

        [Fact]
        public void AudioStopKeepsTheLoopWithNoDurationOrWhenDisabledFirst()
        {
            // A zero duration never schedules a stop, so this loop keeps playing through the 2.25
            // s run.
            AudioStopWhenDone endless = EffectScenes.BuildAudioStop(0f, 0f);
            AudioStopWhenDone disabled = EffectScenes.BuildAudioStop(0f, 1f);
            Host.Run(0.25f);
            // Disabling at 0.25 s, before the 1 s stop time, keeps the scheduled stop from
            // happening.
            disabled.enabled = false;
            Host.Run(2f);
            Assert.True(endless.Src.isPlaying);
            Assert.True(disabled.Src.isPlaying);
        }

        [Fact]
        public void AutoDestructWaitsForEveryActiveSystemAndSource()
        {
            AutoDestructWhenDone destruct = EffectScenes.BuildAutoDestruct();
            Host.Run(0.5f);
            // Stopping the first system at 0.5 s takes it out of the active set that destruction
            // waits for.
            destruct.GetComponentsInChildren<ParticleSystem>()[0].Stop();
            // Sparks burn off their 1 s lifetime and the bang ends at 1.5 s; the switched-off
            // smoke never ends but does not count.
            Host.Run(1f - Host.Frame);
            // Unity's overloaded equality makes a destroyed object compare equal to null. Here, at
            // 1.5 s minus one frame, the bang has not ended yet.
            Assert.True(destruct != null);
            Host.Run(0.25f);
            // The clock is now at 1.75 s, past the 1.5 s end of the bang, so the object is gone.
            Assert.True(destruct == null);
        }

        [Fact]
        public void AutoDestructChecksNothingBeforeStartGrace()
        {
            GameObject root = Host.Root("Empty");
            // With nothing to wait for, the only thing that delays destruction is the 0.5 s grace.
            root.AddComponent<AutoDestructWhenDone>().StartGrace = 0.5f;
            root.SetActive(true);
            Host.Run(0.5f - Host.Frame);
            Assert.True(root != null);
            Host.Run(Host.Frame);
            Assert.True(root == null);
        }

        [Fact]
        public void BloodBondNamesTheObjectAndEveryColliderHolder()
        {
            GameObject root = Host.Root("Cartridge");
            root.AddComponent<BloodBondSR>();
            // An inactive child that holds a collider is still renamed.
            GameObject hidden = Host.Child(root, "Bullet", Vector3.zero);
            hidden.AddComponent<CapsuleCollider>();
            hidden.SetActive(false);
            // This child holds no collider, so it keeps its own name.
            GameObject label = Host.Child(root, "Label", Vector3.zero);
            root.SetActive(true);
            Assert.Equal("Ammo_69_CashMoney_D100(Clone)", root.name);
            Assert.Equal("Ammo_69_CashMoney_D100(Clone)", hidden.name);
            Assert.Equal("Label", label.name);
        }

        [Fact]
        public void RandomPropsRollAnewForEachCopyAndShowAtMostOneOfAGroup()
        {
            // Child 0 is randomly shown, child 1 is always shown, and children 2 to 4 form one
            // group.
            GameObject prefab = EffectScenes.BuildPropsPrefab();
            int lamps = 0;
            int[] hats = new int[3];
            for (int i = 0; i < 60; i++)
            {
                Transform copy = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).transform;
                Assert.True(copy.GetChild(1).gameObject.activeSelf);
                if (copy.GetChild(0).gameObject.activeSelf)
                    lamps++;
                int shown = 0;
                for (int h = 0; h < 3; h++)
                {
                    if (copy.GetChild(2 + h).gameObject.activeSelf)
                    {
                        hats[h]++;
                        shown++;
                    }
                }
                Assert.True(shown <= 1);
            }
            // Wide bounds over 60 copies, with the seed of 7, check that each copy rolls again
            // without pinning exact counts.
            Assert.InRange(lamps, 15, 45);
            Assert.All(hats, n => Assert.InRange(n, 8, 30));
        }

        [Fact]
        public void RandomGroupMembersShareOneRoll()
        {
            GameObject prefab = Host.Child(Host.Root("Prefabs"), "Pair", Vector3.zero);
            for (int i = 0; i < 2; i++)
            {
                // Both members share group 3 and probability 0.5, so a single roll decides both.
                // They are either both shown or both hidden.
                ComponentActivateRandomRuntime member = Host.Child(prefab, "Member", Vector3.zero).AddComponent<ComponentActivateRandomRuntime>();
                member.Probability = 0.5f;
                member.Group = 3;
            }
            for (int i = 0; i < 20; i++)
            {
                Transform copy = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).transform;
                Assert.Equal(copy.GetChild(0).gameObject.activeSelf, copy.GetChild(1).gameObject.activeSelf);
            }
        }

        [Fact]
        public void CooldownPlaysOneClipAfterTheDrawnNumberOfShots()
        {
            // With equal minimum and maximum the drawn threshold is always 3. Pinning the delay to
            // 0.25 s makes the sound time exact.
            CooldownSound cooldown = EffectScenes.BuildCooldown(3, 3);
            cooldown.minDelay = 0.25f;
            cooldown.maxDelay = 0.25f;
            for (int i = 0; i < 3; i++)
                EffectScenes.Shoot(cooldown.weapon);
            // The threshold is reached, but the sound waits for its delay.
            Assert.Equal(0, Count(TakeLog(), "[audio]"));
            Host.Run(0.25f);
            Assert.Equal(1, Count(TakeLog(), "[audio] Rifle plays barrel"));
        }

        [Fact]
        public void CooldownDropsTriggersWhileASoundWaitsAndStartsABurstAfterAGap()
        {
            // The sound becomes pending at the second shot. The other four shots arrive while it
            // waits and add nothing.
            CooldownSound cooldown = EffectScenes.BuildCooldown(2, 2);
            for (int i = 0; i < 6; i++)
                EffectScenes.Shoot(cooldown.weapon);
            Host.Run(2f);
            Assert.Equal(1, Count(TakeLog(), "[audio]"));

            // The 1.5 s gap makes each lone shot a new burst of one, which is below the threshold
            // of 2.
            EffectScenes.Shoot(cooldown.weapon);
            Host.Run(1.5f);
            EffectScenes.Shoot(cooldown.weapon);
            Host.Run(2f);
            Assert.Equal(0, Count(TakeLog(), "[audio]"));
        }

        [Fact]
        public void CooldownThresholdReachesMaxShots()
        {
            // The threshold is drawn from 1 to 2 for each burst. Asserting between 1 and 19 sounds
            // proves that both values were drawn.
            CooldownSound cooldown = EffectScenes.BuildCooldown(1, 2);
            // Each lone shot after a gap starts a burst; it sounds only when 1 was drawn.
            for (int i = 0; i < 20; i++)
            {
                Host.Run(2f);
                EffectScenes.Shoot(cooldown.weapon);
            }
            Host.Run(2f);
            Assert.InRange(Count(TakeLog(), "[audio]"), 1, 19);
        }

        [Fact]
        public void CooldownWithoutAWeaponLogsAnError()
        {
            GameObject lone = Host.Root("Lone");
            lone.AddComponent<CooldownSound>();
            lone.SetActive(true);
            Host.Run(Host.Frame);
            // The component reports the missing weapon to the console rather than failing
            // silently.
            Assert.Contains("Weapon reference is missing", TakeLog());
        }

        [Fact]
        public void ErosionBurnsOverTimeHidesAndRestores()
        {
            CryErosionDriver driver = EffectScenes.BuildErosion();
            Host.Run(Host.Frame);
            Renderer plinth = driver.Renderers[1];
            // An untouched renderer starts fully shown at an erosion value of 1.
            Assert.Equal(1f, EffectScenes.Erosion(plinth, "_ErosionValue"));
            // Burning from 0 over 1 s moves the erosion value down by 0.5 every half second, and
            // the tint follows the same value.
            driver.BurnOver(1f);
            Host.Run(0.5f);
            Assert.Equal(0.5f, EffectScenes.Erosion(plinth, "_ErosionValue"), 3);
            Assert.Equal(0.5f, EffectScenes.Erosion(plinth, "_Tint"));
            Host.Run(0.5f);
            Assert.Equal(0f, EffectScenes.Erosion(driver.Renderers[0], "_ErosionValue"));
            // At full burn, HideWhenGone, which is on by default here, disables the renderers.
            Assert.False(plinth.enabled);
            driver.Restore();
            Assert.Equal(1f, EffectScenes.Erosion(plinth, "_ErosionValue"));
            Assert.True(plinth.enabled);
        }

        [Fact]
        public void ErosionRateCoversWhatRemainsAndNoTimeBurnsAtOnce()
        {
            CryErosionDriver driver = EffectScenes.BuildErosion();
            driver.Burn = 0.5f;
            // The rate covers only the remaining 0.5 over 1 s, which is 0.5 per second. After 0.5
            // s the burn is therefore 0.75.
            driver.BurnOver(1f);
            Host.Run(0.5f);
            Assert.Equal(0.75f, driver.Burn, 3);
            driver.HideWhenGone = false;
            // A zero time sets the burn to 1 at once. Because HideWhenGone is off, the renderer
            // stays enabled.
            driver.BurnOver(0f);
            Assert.Equal(1f, driver.Burn);
            Host.Run(Host.Frame);
            Assert.True(driver.Renderers[0].enabled);
        }
    }
}
