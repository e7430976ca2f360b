/*
 * Pins the rules beneath the mod's jobs by driving scenes through the same ModTest helpers as
 * JobTests and reading the log and the head slice's fractured flag. Chances are mostly forced to 0
 * or 1, so each outcome depends on the rule under test and not on a roll. Speeds, step counts and
 * hit counts are chosen to land just on either side of a limit, and some tests loop over both
 * sides with a fresh Level for each.
 */
using System.Text.RegularExpressions;
using Example;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace HeadBreakerMod.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests : ModTest
    {
        private static readonly Vector3 headPos = new Vector3(0.5f, 1.6f, 0.0f);

        [Fact]
        public void SyncCacheClampsTheSettingsAndLetsTheMovedLightHitCountWin()
        {
            // Each value is set past a limit, so the Fast fields that SyncCache fills show its
            // clamping.
            Cfg.WallSmashMaxHits.Value = 0;
            Cfg.WallSmashBaseChance.Value = 1.5f;
            Cfg.WallContactRadius.Value = 5.0f;
            Cfg.WallSmashGrabbedMinSpeed.Value = 9.5f;
            Cfg.WallSmashHardSpeed.Value = 9.0f;
            Cfg.LightHitTraumaMin.Value = 0.4f;
            Cfg.LightHitTraumaMax.Value = 0.3f;
            Cfg.HeadbuttRadius.Value = 1.0f;
            Cfg.ActiveCheckRadius.Value = 1.0f;
            Cfg.LightHitMaxHits.Value = 6;
            Cfg.MaxLightHitsToBreak.Value = 3;
            Cfg.SyncCache();

            // Traced: 0 max hits rises to 1, a chance of 1.5 drops to 1.0, a contact radius of 5
            // is capped at 0.3, a hard speed of 9.0 is lifted to the grabbed minimum of 9.5, a
            // trauma max of 0.3 is lifted to the min of 0.4, the headbutt radius is capped at 0.45
            // and stored squared, and an active radius of 1 becomes 3, stored as 9.
            Assert.Equal(1, Cfg.FastWallMaxHits);
            Assert.Equal(1.0f, Cfg.FastWallBaseChance);
            Assert.Equal(0.3f, Cfg.FastWallContactRadius);
            Assert.Equal(9.5f, Cfg.FastWallHardSpeed);
            Assert.Equal(0.4f, Cfg.FastLightTraumaMax);
            Assert.Equal(0.45f * 0.45f, Cfg.FastHeadbuttRadiusSqr, 5);
            Assert.Equal(9.0f, Cfg.FastActiveRadiusSqr);
            // With 6 and 3 the light-hit count is 6, but with 4 and 2 it is 2, so which key wins
            // depends on the values; 4 is the light-hit total the logs show elsewhere.
            Assert.Equal(6, Cfg.FastLightMaxHits);

            Cfg.LightHitMaxHits.Value = 4;
            Cfg.MaxLightHitsToBreak.Value = 2;
            Cfg.SyncCache();
            Assert.Equal(2, Cfg.FastLightMaxHits);
        }

        [Fact]
        public void KicksFollowTheirCountWithoutGuaranteedKickBreakAndHeadbuttsNeedEnableHeadbutt()
        {
            Set(() =>
            {
                // Without the guarantee and with a zero chance, a kick breaks the head only on the
                // last of its two counted kicks.
                Cfg.GuaranteedKickBreak.Value = false;
                Cfg.KickMaxHits.Value = 2;
                Cfg.KickBaseChance.Value = 0.0f;
                Cfg.EnableHeadbutt.Value = false;
            });
            Level level = Ready();

            Kick(level.FirstEnemy.Head);
            // With EnableHeadbutt off, the headbutt leaves neither a log entry nor damage.
            Headbutt(level);
            Assert.False(level.FirstEnemy.HeadSlice.fractured);
            Assert.DoesNotContain("PlayerHeadbutt", Log);

            level.Step(13);
            Kick(level.FirstEnemy.Head);
            Assert.True(level.FirstEnemy.HeadSlice.fractured);

            // With the guarantee back on, a new enemy breaks on its first kick even though
            // KickMaxHits is still 2.
            Set(() => Cfg.GuaranteedKickBreak.Value = true);
            Enemy second = new Enemy(level, headPos + new Vector3(0.0f, 0.0f, 1.0f));
            Kick(second.Head);
            Assert.True(second.HeadSlice.fractured);
        }

        [Fact]
        public void KicksCountOnTheHeadJawOrNeckBridgeOrNearTheHead()
        {
            Level level = Ready();
            Enemy first = level.FirstEnemy;
            Enemy second = new Enemy(level, headPos + new Vector3(0.0f, 0.0f, 1.0f));

            // A kick on the torso bridge counts for nothing, while a kick on the neck bridge
            // counts as a head kick and breaks the head.
            Kick(first.Health.transform.Find("Torso").gameObject);
            Assert.False(first.HeadSlice.fractured);
            Kick(first.Neck);
            Assert.True(first.HeadSlice.fractured);

            // The same torso bridge does count when the contact point is 0.3 m below the head.
            Kick(second.Health.transform.Find("Torso").gameObject, second.Head.transform.position + new Vector3(0.0f, -0.3f, 0.0f));
            Assert.True(second.HeadSlice.fractured);
        }

        [Fact]
        public void TheChanceTablesFollowTheHitNumberAndTheLastCountedHitAlwaysBreaks()
        {
            // Only a hard first smash, at WallSmashHardSpeed or more, takes the hard chance.
            Set(() =>
            {
                Cfg.WallSmashChance1st.Value = 0.0f;
                Cfg.WallSmashBaseChance.Value = 0.0f;
                Cfg.WallSmashHardBonusChance.Value = 0.0f;
                Cfg.WallSmashChance1stHard.Value = 1.0f;
            });
            foreach (float speed in new[] { 8.0f, 9.5f })
            {
                Level level = Ready();
                level.LeftHand.GrabbedTarget = level.FirstEnemy.HeadGrab;
                Smash(level, speed, 13, level.FirstEnemy.HeadRb, level.LeftHandRb);
                // Only the 9.5 smash reaches the hard speed and takes the certain hard chance; the
                // 8.0 smash meets the zero first-hit chance.
                Assert.Equal(speed >= 9.0f, level.FirstEnemy.HeadSlice.fractured);
            }

            // The dedicated second-hit chance holds only while HeavyWeaponMaxHits is 3.
            foreach (int maxHits in new[] { 3, 4 })
            {
                Set(() =>
                {
                    NoHeavyChance();
                    Cfg.HeavyWeaponMaxHits.Value = maxHits;
                    Cfg.HeavyWeaponChance2nd.Value = 1.0f;
                    Cfg.HeavyWeaponChance3rd.Value = 0.0f;
                    Cfg.HeavyWeaponTraumaBonus.Value = 0.0f;
                });
                Level level = Ready();
                Collider hammer = Held(level, "Hammer", headPos + new Vector3(-0.15f, 0.0f, 0.0f));
                int hits = 0;
                // The five-hit cap ends the loop even if nothing breaks.
                while (!level.FirstEnemy.HeadSlice.fractured && hits < 5)
                {
                    level.Step(13);
                    Hit(level.FirstEnemy, hammer, 10.0f);
                    hits++;
                }
                // With a limit of three, the second-hit chance of 1 breaks the head on hit 2; with
                // a limit of four it is ignored, and the head holds until hit 4, the last counted
                // one.
                Assert.Equal(maxHits == 3 ? 2 : 4, hits);
            }
        }

        [Fact]
        public void HitsWithinTheCooldownAndHeadsStillInTheirSpawnGraceAreIgnored()
        {
            Set(() => Cfg.WallSmashMaxHits.Value = 1);
            Level fresh = new Level(Mod);
            // Two steps after the load the head is still in its spawn grace, so this smash is
            // ignored, while the later one counts and, with one hit allowed, breaks the head.
            Smash(fresh, 12.0f, 2, fresh.FirstEnemy.HeadRb);
            Assert.False(fresh.FirstEnemy.HeadSlice.fractured);
            Smash(fresh, 12.0f, 13, fresh.FirstEnemy.HeadRb);
            Assert.True(fresh.FirstEnemy.HeadSlice.fractured);

            Level level = Ready();
            Collider hammer = Held(level, "Hammer", headPos + new Vector3(-0.15f, 0.0f, 0.0f));
            Hit(level.FirstEnemy, hammer, 5.0f);
            // Five steps fall inside the cooldown, so this light hit is dropped; after seven more,
            // the next one counts as #2/4.
            level.Step(5);
            Hit(level.FirstEnemy, hammer, 5.0f);
            Assert.DoesNotContain("Слабый удар #2/4", Log);
            level.Step(7);
            Hit(level.FirstEnemy, hammer, 5.0f);
            Assert.Contains("Слабый удар #2/4", Log);
        }

        [Fact]
        public void AHeadHitIsDecidedByTheBridgeElseByTheNearestBodyPart()
        {
            Set(NoHeavyChance);
            Level level = Ready();
            Enemy enemy = level.FirstEnemy;
            ColliderBridge torso = enemy.Health.transform.Find("Torso").GetComponent<ColliderBridge>();
            Collider hammer = Held(level, "Hammer", enemy.Neck.transform.position + new Vector3(-0.15f, 0.0f, 0.0f));

            // The torso bridge decides even though the point is at the head, and with no bridge
            // the point at the neck picks the neck, so neither is a head hit.
            Hit(enemy, hammer, 10.0f, StickHealth.DamageType.Blunt, 0.0f, torso, headPos);
            Hit(enemy, hammer, 10.0f, StickHealth.DamageType.Blunt, 0.0f, null, enemy.Neck.transform.position);
            Assert.DoesNotContain("Сильный удар", Log);

            // With no bridge and the point at the head, the nearest part is the head, and the hit
            // counts.
            Hit(enemy, hammer, 10.0f, StickHealth.DamageType.Blunt, 0.0f, null, headPos);
            Assert.Contains("Сильный удар #1/3", Log);
        }

        [Fact]
        public void CollidersAreClassifiedByTheirNamesBodiesAndComponents()
        {
            Set(() =>
            {
                Cfg.WallSmashChance1st.Value = 0.0f;
                Cfg.WallSmashBaseChance.Value = 0.0f;
                NoHeavyChance();
            });
            Level level = Ready();
            Enemy enemy = level.FirstEnemy;

            // A loose knife on the head is a blade: the jolt gives slash immunity, not a hit.
            GameObject knife = Item(level, "Knife", headPos + new Vector3(-0.15f, 0.0f, 0.0f));
            enemy.HeadRb.velocity = new Vector3(4.0f, 0.0f, 0.0f);
            level.Step();
            Assert.True(Track(enemy).slashImmunityUntil > Time.unscaledTime);
            // Destroyed at once, so the knife cannot take part in the later hits.
            Object.Destroy(knife, 0.0f);
            enemy.HeadRb.velocity = Vector3.zero;
            level.Step(20);

            // A blunt name outweighs a sharp weapon's component.
            GameObject bat = Item(level, "Bat", headPos + new Vector3(0.0f, 0.5f, 0.0f));
            bat.AddComponent<SharpWeaponManager>();
            // The bat is put in the right hand before it hits, so it is judged as a held weapon.
            level.RightHand.GrabbedTarget = bat.GetComponent<HVRGrabbable>();
            level.Step();
            Hit(enemy, bat.GetComponent<Collider>(), 10.0f);
            Assert.Contains("HitDetected_BluntHeavy", Log);

            // A kinematic, stationary body is a wall, unless its root is named mahito.
            foreach (string name in new[] { "Pillar", "MahitoPillar" })
            {
                GameObject pillar = Item(level, name, headPos + new Vector3(0.15f, 0.0f, 0.0f));
                pillar.GetComponent<Rigidbody>().isKinematic = true;
                pillar.GetComponent<HVRGrabbable>().Stationary = true;
                // Spaces each pillar hit past the cooldown.
                level.Step(13);
                Hit(enemy, pillar.GetComponent<Collider>(), 12.0f, StickHealth.DamageType.Blunt, 30.0f);
                Object.Destroy(pillar, 0.0f);
            }
            // Exactly one free static-wall entry shows that Pillar counted and MahitoPillar did
            // not.
            Assert.Single(Regex.Matches(Log, "HitDetected_StaticWallFree"));
        }

        [Fact]
        public void AHandleOnABladedWeaponIsAGripNotABlade()
        {
            Level level = Ready();
            // The katana's handle part is swung by the hand that holds the katana.
            SwingPart(level, "Katana", "Handle");

            Assert.Contains("(ButtstockOrGrip)", Log);
        }

        [Fact]
        public void AHeadBreaksOnlyOnce()
        {
            Level level = Ready();
            Enemy enemy = level.FirstEnemy;
            Collider hammer = Held(level, "Hammer", headPos + new Vector3(-0.15f, 0.0f, 0.0f));
            Kick(enemy.Head);
            // Zeroed after the first break, so a second dismemberment would show as nonzero
            // damage.
            enemy.Health.lastDismemberDamage = 0.0f;

            level.Step(13);
            Kick(enemy.Head);
            Hit(enemy, hammer, 10.0f, StickHealth.DamageType.Blunt, 50.0f);

            Assert.Single(Regex.Matches(Log, "ГОЛОВА РАЗДРОБЛЕНА"));
            Assert.Equal(0.0f, enemy.Health.lastDismemberDamage);
        }

        [Fact]
        public void WallClimbModeDecidesWhetherAHandOnAKinematicHeadClimbsOrHolds()
        {
            // Mode 0 detects the wall-climb mod by a registered mod with this name.
            MelonMod wallClimb = new OtherMod { Info = new MelonInfoAttribute(typeof(OtherMod), "WallClimbMod", "1.0.0", "someone") };
            MelonMod.RegisteredMelons.Add(wallClimb);
            try
            {
                // Mode 0 finds the WallClimb mod; 1 and 2 force the mode either way.
                foreach ((int mode, bool held) in new[] { (0, false), (1, false), (2, true) })
                {
                    Set(() =>
                    {
                        Cfg.WallClimbMode.Value = mode;
                        Cfg.WallSmashMaxHits.Value = 1;
                    });
                    Level level = Ready();
                    // A kinematic head held in a hand is where climbing and holding differ: the
                    // smash breaks the head only when the hand counts as holding it.
                    level.FirstEnemy.HeadRb.isKinematic = true;
                    level.LeftHand.GrabbedTarget = level.FirstEnemy.HeadGrab;
                    Smash(level, 8.0f, 13, level.FirstEnemy.HeadRb, level.LeftHandRb);
                    Assert.Equal(held, level.FirstEnemy.HeadSlice.fractured);
                }
            }
            finally
            {
                // Removed in finally, so the registered mod does not leak into other tests even
                // when an assert fails.
                MelonMod.RegisteredMelons.Remove(wallClimb);
            }
        }

        /// <summary>
        /// Exists only to give the registered entry a MelonMod type.
        /// </summary>
        private sealed class OtherMod : MelonMod
        {
        }
    }
}
