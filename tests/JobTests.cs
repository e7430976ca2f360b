/*
 * Runs the mod end to end, one test per job, the way the loader and the game would run it. Each
 * test sets the config, builds a Level, stages contacts by placing objects, setting velocities and
 * stepping time, then checks the mod's log text, the head slice's fractured flag and body
 * velocities. Log keeps every entry for the whole test, so checks that count matches or expect an
 * entry to be absent depend on the order of the steps before them. The 13-step pauses keep each
 * counted hit clear of the per-head hit cooldown. The log is in Russian: Сильный удар is a heavy
 * hit, Слабый удар a light hit, Пинок a kick and ГОЛОВА РАЗДРОБЛЕНА a broken head.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using HarmonyLib;
using Il2CppActiveRagdoll;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace HeadBreakerMod.Tests
{
    /// <summary>
    /// One test for each job the mod does, run as the loader and the game run it.
    /// </summary>
    public class JobTests : ModTest
    {
        /// <summary>
        /// The first enemy's head sits here; items placed 0.15 m along -x touch it, and a second
        /// enemy is built 1 m along z from it.
        /// </summary>
        private static readonly Vector3 headPos = new Vector3(0.5f, 1.6f, 0.0f);

        [Fact]
        public void LoadRegistersTheSettingsLogsAndPatchesTheGame()
        {
            // загружен means loaded and Режим стен the wall mode, so one line must report both the
            // version and the wall mode.
            Assert.Contains("HeadBreakerMod v1.5.1 загружен. Режим стен: WithoutWallClimb", LoadLog);
            // Loading writes the config file with its defaults, including KickMaxHits at 1, which
            // is why a single kick breaks a head elsewhere.
            Assert.Contains("KickMaxHits = 1", File.ReadAllText(CfgPath));
            Assert.True(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "HeadBreakerSounds")));

            // Each of these game methods must carry a Harmony patch owned by the mod's id, so a
            // method that lost its patch fails here by name.
            MethodBase[] patched =
            {
                typeof(StickHealth).GetMethod("Start"), typeof(StickHealth).GetMethod("HitDetected"),
                typeof(ColliderBridge).GetMethod("ColBridgeSlashed"), typeof(ColliderBridge).GetMethod("KickedByPlayer")
            };
            foreach (MethodBase method in patched)
                Assert.Contains("HeadBreakerMod.Patches", Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void SettingsEditedInTheFileTakeEffectWhenPreferencesLoad()
        {
            // (?m) lets ^ match at every line start, so only the key named exactly Enabled flips
            // and a key that merely ends in Enabled is left alone.
            File.WriteAllText(CfgPath, Regex.Replace(File.ReadAllText(CfgPath), "(?m)^Enabled = true", "Enabled = false"));
            // Reloading carries the edit into the mod, so the kick that follows must leave the
            // head whole.
            MelonPreferences.Load();

            Level level = Ready();
            Kick(level.FirstEnemy.Head);
            Assert.False(level.FirstEnemy.HeadSlice.fractured);

            File.WriteAllText(CfgPath, Regex.Replace(File.ReadAllText(CfgPath), "(?m)^Enabled = false", "Enabled = true"));
            MelonPreferences.Load();
            // The pause rules out the cooldown as the reason the second kick might not count.
            level.Step(13);
            Kick(level.FirstEnemy.Head);
            Assert.True(level.FirstEnemy.HeadSlice.fractured);
        }

        [Fact]
        public void EnemiesAreTrackedFromTheirStartOrTheLaterScanAndMenusStayInert()
        {
            Set(() => Cfg.WallSmashMaxHits.Value = 1);

            // Each smash lands 0.42 s after the load: past the spawn grace, before the scan.
            Level started = new Level(Mod);
            Smash(started, 12.0f, 17, started.FirstEnemy.HeadRb);
            Assert.True(started.FirstEnemy.HeadSlice.fractured);

            // Without its Start call, this enemy is known only through the later scan, so the same
            // early smash is ignored and only the later one breaks the head.
            Level unstarted = new Level(Mod, startEnemy: false);
            Smash(unstarted, 12.0f, 17, unstarted.FirstEnemy.HeadRb);
            Assert.False(unstarted.FirstEnemy.HeadSlice.fractured);
            Smash(unstarted, 12.0f, 25, unstarted.FirstEnemy.HeadRb);
            Assert.True(unstarted.FirstEnemy.HeadSlice.fractured);

            // Nothing is tracked in a menu scene, so even a late smash breaks nothing.
            Level menu = new Level(Mod, "MainMenuScene");
            Smash(menu, 12.0f, 40, menu.FirstEnemy.HeadRb);
            Assert.False(menu.FirstEnemy.HeadSlice.fractured);
        }

        [Fact]
        public void AKinematicHandsSpeedComesFromItsMotionAndSwingsTheHammerItHolds()
        {
            Level level = Ready();
            // A kinematic body reports zero velocity, so the hand's speed has to come from how far
            // its transform moved between steps.
            level.RightHandRb.isKinematic = true;
            level.RightHand.transform.position = headPos + new Vector3(-0.45f, 0.0f, 0.0f);
            // The hammer sits between the hand and the head, 0.3 m from the hand and 0.15 m short
            // of the head.
            Held(level, "Hammer", headPos + new Vector3(-0.15f, 0.0f, 0.0f));

            // The hand moves 0.2 m in one step while its body reports no velocity.
            level.RightHand.transform.position += new Vector3(0.2f, 0.0f, 0.0f);
            level.FirstEnemy.HeadRb.velocity = new Vector3(4.0f, 0.0f, 0.0f);
            level.Step();

            // HeavyBluntWeapon shows that the hit was credited to the hammer, swung at the speed
            // measured from the hand's motion.
            Assert.Contains("HeavyBluntWeapon", Log);
        }

        [Fact]
        public void AHeldHeadBreaksOnItsSecondWallSmash()
        {
            Set(() =>
            {
                // With both chances at zero, only the last counted smash can break the head, so
                // the break has to land on the second of two.
                Cfg.WallSmashChance1st.Value = 0.0f;
                Cfg.WallSmashBaseChance.Value = 0.0f;
            });
            Level level = Ready();
            Enemy enemy = level.FirstEnemy;
            // With the head held in a hand, the smash counts as the grabbed kind, logged as
            // StaticWallSmash_Grabbed.
            level.LeftHand.GrabbedTarget = enemy.HeadGrab;

            Smash(level, 8.0f, 13, enemy.HeadRb, level.LeftHandRb);
            // Удар об стену is a wall smash and выдержан means withstood: the first of two is
            // counted, but the head holds.
            Assert.Contains("Удар об стену #1/2 выдержан (StaticWallSmash_Grabbed", Log);
            Assert.False(enemy.HeadSlice.fractured);

            Smash(level, 8.0f, 13, enemy.HeadRb, level.LeftHandRb);
            // The break is logged with its cause and the hit count that produced it.
            Assert.Contains("ГОЛОВА РАЗДРОБЛЕНА! Причина: StaticWallSmash_Grabbed (Удар об стену #2/2", Log);
        }

        [Fact]
        public void BluntWeaponsBreakOnTheThirdHeavyHitOrTheFourthLightHit()
        {
            Set(() =>
            {
                NoHeavyChance();
                // Zero trauma and no chance added per hit leave the fourth and last light hit as
                // the only one that can break.
                Cfg.LightHitTraumaMin.Value = 0.0f;
                Cfg.LightHitTraumaMax.Value = 0.0f;
                Cfg.LightHitChanceAddPerHit.Value = 0.0f;
            });
            Level level = Ready();
            Enemy heavy = level.FirstEnemy;
            // A second enemy takes the light hits, so both counts run side by side against the
            // same hammer.
            Enemy light = new Enemy(level, headPos + new Vector3(0.0f, 0.0f, 1.0f));
            // Calling Start registers this enemy from the outset, as the started case in the
            // tracking test shows.
            light.Health.Start();
            Collider hammer = Held(level, "Hammer", headPos + new Vector3(-0.15f, 0.0f, 0.0f));

            for (int hit = 1; hit <= 4; hit++)
            {
                level.Step(13);
                // Strength 10 is a heavy hit and 5 a light one; the heavy enemy stops at three
                // hits, and its head must be fractured from the third one on.
                if (hit <= 3) Hit(heavy, hammer, 10.0f);
                Hit(light, hammer, 5.0f);
                Assert.Equal(hit >= 3, heavy.HeadSlice.fractured);
                Assert.Equal(hit == 4, light.HeadSlice.fractured);
            }
            // накоплено means accumulated: after the third light hit the total stands at 0.15 of
            // the 1.00 needed.
            Assert.Contains("HitDetected_BluntHeavy (Сильный удар #3/3", Log);
            Assert.Contains("Слабый удар #3/4 (HitDetected_BluntLight): накоплено 0.15/1.00", Log);
        }

        [Fact]
        public void AThrownPropCountsAsAHeavyHitFromSevenAndAHalfMetresPerSecond()
        {
            Level level = Ready();
            Enemy enemy = level.FirstEnemy;
            Rigidbody crate = Item(level, "Crate", headPos + new Vector3(-0.15f, 0.0f, 0.0f)).GetComponent<Rigidbody>();
            level.Step();

            // The speeds must rise in this order, because Log keeps everything: 7 must leave no
            // ThrownObject entry before 8 adds one.
            foreach (float speed in new[] { 7.0f, 8.0f })
            {
                crate.velocity = new Vector3(speed, 0.0f, 0.0f);
                enemy.HeadRb.velocity = new Vector3(4.0f, 0.0f, 0.0f);
                level.Step();
                Assert.Equal(speed >= 7.5f, Log.Contains("ThrownObject"));
                // Stilling the head and pausing 13 steps makes the next throw count as a fresh
                // hit.
                enemy.HeadRb.velocity = Vector3.zero;
                level.Step(13);
            }
        }

        [Fact]
        public void AFreeFistPunchesButAHandHoldingABladeGivesSlashImmunity()
        {
            Level level = Ready();
            Enemy enemy = level.FirstEnemy;
            level.RightHand.transform.position = headPos + new Vector3(-0.14f, 0.0f, 0.0f);
            // Each punch drives the fist at 6 m/s into a head moving at 3 m/s, and Log must then
            // hold exactly one FistPunch in total.
            void Punch()
            {
                level.RightHandRb.velocity = new Vector3(6.0f, 0.0f, 0.0f);
                enemy.HeadRb.velocity = new Vector3(3.0f, 0.0f, 0.0f);
                level.Step();
                Assert.Single(Regex.Matches(Log, "FistPunch"));
            }

            Punch();
            enemy.HeadRb.velocity = Vector3.zero;
            level.Step(13);
            // With the right hand now holding a knife, the same punch must give slash immunity and
            // add no second FistPunch.
            Held(level, "Knife", headPos + new Vector3(0.0f, 0.6f, 0.0f));
            Punch();
            Assert.True(Track(enemy).slashImmunityUntil > Time.unscaledTime);
        }

        [Fact]
        public void AStockSwungByTheHandHoldingItIsALightHit()
        {
            Level level = Ready();
            SwingPart(level, "Rifle", "Stock");

            Assert.Contains("Слабый удар #1/4 (ButtstockOrGrip)", Log);
        }

        [Fact]
        public void ThePlayersHeadClosingFastOnAnEnemyHeadIsAHeadbuttThatPushesIt()
        {
            Level level = Ready();
            Headbutt(level);

            Assert.Contains("Слабый удар #1/4 (PlayerHeadbutt)", Log);
            // The headbutt also shoves the head along +x at 1.5 m/s or more.
            Assert.True(level.FirstEnemy.HeadRb.velocity.x >= 1.5f);
        }

        [Fact]
        public void OneKickOnTheHeadBreaksIt()
        {
            Level level = Ready();
            Kick(level.FirstEnemy.Head);

            // Пинок means kick, and one kick is the whole budget at the default KickMaxHits of 1.
            Assert.Contains("KickHeadHit (Пинок #1/1", Log);
            Assert.True(level.FirstEnemy.HeadSlice.fractured);
        }

        [Fact]
        public void SlashesStopBluntCountingForALittleWhileAndBulletsAreIgnored()
        {
            Set(NoHeavyChance);
            Level level = Ready();
            Enemy enemy = level.FirstEnemy;
            Collider hammer = Held(level, "Hammer", headPos + new Vector3(-0.15f, 0.0f, 0.0f));

            // A bullet adds no blunt count: the hammer hit right after it is still the first heavy
            // hit.
            Hit(enemy, hammer, 50.0f, StickHealth.DamageType.Bullet, 80.0f);
            Hit(enemy, hammer, 10.0f);
            Assert.Contains("Сильный удар #1/3", Log);

            level.Step(13);
            // The slash opens a window in which the next blunt hit is ignored.
            enemy.Head.GetComponent<ColliderBridge>().ColBridgeSlashed(20.0f, headPos, Vector3.forward, Vector3.up, null, StickHealth.DamageType.Slash);
            Hit(enemy, hammer, 10.0f);
            level.Step(18);
            // Eighteen steps later, a stab reopens the window, so the hammer hit right after it is
            // ignored as well.
            Hit(enemy, hammer, 10.0f, StickHealth.DamageType.Stab);
            Hit(enemy, hammer, 10.0f);
            Assert.DoesNotContain("Сильный удар #2/3", Log);

            // Another 18 steps with no slash or stab let blunt counting resume at #2/3.
            level.Step(18);
            Hit(enemy, hammer, 10.0f);
            Assert.Contains("Сильный удар #2/3", Log);
        }

        [Fact]
        public void TraumaFromDifferentHitsAddsUpToABreakOnlyWhileCombined()
        {
            foreach (bool combined in new[] { true, false })
            {
                Set(() =>
                {
                    Cfg.EnableCombinedDamage.Value = combined;
                    NoHeavyChance();
                    Cfg.LightHitTraumaMin.Value = 0.3f;
                    Cfg.LightHitTraumaMax.Value = 0.3f;
                    Cfg.LightHitChanceAddPerHit.Value = 0.0f;
                });
                Level level = Ready();
                Collider hammer = Held(level, "Hammer", headPos + new Vector3(-0.15f, 0.0f, 0.0f));

                // 0.45 heavy and 0.3 + 0.3 light come to 1.05.
                Hit(level.FirstEnemy, hammer, 10.0f);
                for (int i = 0; i < 2; i++)
                {
                    level.Step(13);
                    Hit(level.FirstEnemy, hammer, 5.0f);
                }
                // Only when damage is combined do heavy and light trauma add into one total that
                // passes 1.0; kept apart, neither kind breaks the head within these three hits.
                Assert.Equal(combined, level.FirstEnemy.HeadSlice.fractured);
            }
        }

        [Fact]
        public void TheBreakFracturesDismembersSpraysGoreAndThrowsTheChunks()
        {
            Level level = Ready();
            Enemy enemy = level.FirstEnemy;
            // Gore from earlier breaks is gone after 2 s.
            level.Step(105);
            Kick(enemy.Head);

            Assert.True(enemy.HeadSlice.fractured);
            // The jaw fractures together with the head.
            Assert.True(enemy.Jaw.GetComponent<Il2Cpp.SliceOnInputCustom>().fractured);
            // Breaking the head dismembers the head region through StickHealth with 250 damage.
            Assert.Equal(250.0f, enemy.Health.lastDismemberDamage);
            Assert.Equal("head", enemy.Health.lastDismemberRegion);

            // Counting clones by name picks out the sprays from this break: three blood and two
            // flesh.
            string[] gore = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Select(ps => ps.name).ToArray();
            Assert.Equal(3, gore.Count(name => name == "HeadBreaker_SavedBlood(Clone)"));
            Assert.Equal(2, gore.Count(name => name == "HeadBreaker_SavedFlesh(Clone)"));

            // The head and jaw chunks are thrown, while the neck stays still.
            Assert.True(enemy.HeadRb.velocity.magnitude > 0.0f && enemy.Jaw.GetComponent<Rigidbody>().velocity.magnitude > 0.0f);
            Assert.Equal(0.0f, enemy.Neck.GetComponent<Rigidbody>().velocity.magnitude);
        }
    }
}
