/*
 * Defines the mod's settings as MelonLoader preference entries in one category, and keeps a second
 * set of plain static fields that hold checked copies of those values for the rest of the mod to
 * read. Register creates the category and every entry, fills the copies through SyncCache, then
 * tries to save the preferences. SyncCache reads every entry, so it works only after Register has
 * assigned them; calling it again later refreshes the copies from the entries' current values.
 * Before Register runs, the copies hold initializers equal to the entry defaults, so code that
 * reads them early sees the same numbers.
 */
using MelonLoader;
using UnityEngine;

namespace HeadBreakerMod
{
    /// <summary>
    /// The class has two halves: MelonPreferences entries, which store the settings, and
    /// Fast-prefixed fields, which hold the values after the limits in SyncCache are applied.
    /// </summary>
    public static class Cfg
    {
        /// <summary>
        /// Holds every entry below; assigned only in Register.
        /// </summary>
        private static MelonPreferences_Category category;
        public static MelonPreferences_Entry<bool> Enabled;
        /// <summary>
        /// Described as 0, 1 or 2, but SyncCache copies it without a range check, so any stored
        /// integer reaches FastWallClimbMode unchanged.
        /// </summary>
        public static MelonPreferences_Entry<int> WallClimbMode;
        public static MelonPreferences_Entry<bool> EnableCombinedDamage;
        public static MelonPreferences_Entry<bool> VerboseLogging;

        /// <summary>
        /// Each per-source toggle is copied into a matching Fast flag. The headbutt toggle is the
        /// only one combined with another entry.
        /// </summary>
        public static MelonPreferences_Entry<bool> EnableWallSmash;
        public static MelonPreferences_Entry<bool> EnableHeavyWeaponBreak;
        public static MelonPreferences_Entry<bool> EnableLightWeaponBreak;
        public static MelonPreferences_Entry<bool> EnableThrownObjectBreak;
        public static MelonPreferences_Entry<bool> EnableFistBreak;
        public static MelonPreferences_Entry<bool> EnableButtstockGripBreak;
        public static MelonPreferences_Entry<bool> EnableHeadbuttBreak;
        public static MelonPreferences_Entry<bool> EnableKickBreak;

        /// <summary>
        /// These four feed the base-plus-step wall settings; SyncCache raises the hit count to at
        /// least 1 and clamps the three chances to 0..1.
        /// </summary>
        public static MelonPreferences_Entry<int> WallSmashMaxHits;
        public static MelonPreferences_Entry<float> WallSmashBaseChance;
        public static MelonPreferences_Entry<float> WallSmashChanceAddPerHit;
        public static MelonPreferences_Entry<float> WallSmashHardBonusChance;

        /// <summary>
        /// This per-hit chance table and the WallSmash base-plus-step entries above are separate
        /// settings, and both are copied into the cache.
        /// </summary>
        public static MelonPreferences_Entry<float> WallSmashChance1st;
        public static MelonPreferences_Entry<float> WallSmashChance1stHard;
        public static MelonPreferences_Entry<float> WallSmashChance2nd;
        public static MelonPreferences_Entry<float> WallSmashTraumaBonus;
        /// <summary>
        /// Its cached copy has a floor of 0.5 and is also the lower limit for the cached hard-hit
        /// speed.
        /// </summary>
        public static MelonPreferences_Entry<float> WallSmashGrabbedMinSpeed;
        /// <summary>
        /// The cached copy is never below the cached grabbed minimum: a stored 5.0 with a grabbed
        /// minimum of 6.8 is cached as 6.8.
        /// </summary>
        public static MelonPreferences_Entry<float> WallSmashHardSpeed;
        public static MelonPreferences_Entry<float> WallSmashGrabbedMinDelta;
        public static MelonPreferences_Entry<float> WallSmashFreeMinSpeed;
        public static MelonPreferences_Entry<float> WallSmashFreeMinDelta;
        /// <summary>
        /// Cached within 0.08 to 0.3; for example, 0.5 becomes 0.3.
        /// </summary>
        public static MelonPreferences_Entry<float> WallContactRadius;

        /// <summary>
        /// Heavy-weapon settings come as both a base-plus-step set and a first/second/third-hit
        /// table, and both are cached.
        /// </summary>
        public static MelonPreferences_Entry<int> HeavyWeaponMaxHits;
        public static MelonPreferences_Entry<float> HeavyWeaponBaseChance;
        public static MelonPreferences_Entry<float> HeavyWeaponChanceAddPerHit;
        public static MelonPreferences_Entry<float> HeavyWeaponChance1st;
        public static MelonPreferences_Entry<float> HeavyWeaponChance2nd;
        public static MelonPreferences_Entry<float> HeavyWeaponChance3rd;
        public static MelonPreferences_Entry<float> HeavyWeaponTraumaBonus;
        public static MelonPreferences_Entry<float> HeavyWeaponMinSpeed;
        public static MelonPreferences_Entry<float> HeavyWeaponMinDelta;

        /// <summary>
        /// Cached with a floor of 1.0.
        /// </summary>
        public static MelonPreferences_Entry<float> ThrownObjectHeavySpeed;

        /// <summary>
        /// LightHitMaxHits and MaxLightHitsToBreak both set the light-hit count. SyncCache picks
        /// one of them by comparing each with 4.
        /// </summary>
        public static MelonPreferences_Entry<int> LightHitMaxHits;
        public static MelonPreferences_Entry<int> MaxLightHitsToBreak;
        /// <summary>
        /// Cached as at least 1.
        /// </summary>
        public static MelonPreferences_Entry<int> LightHitStartChanceFromHit;
        public static MelonPreferences_Entry<float> LightHitBaseChance;
        public static MelonPreferences_Entry<float> LightHitChanceAddPerHit;
        /// <summary>
        /// The cached minimum is kept in 0.05..1, and the cached maximum is never below the cached
        /// minimum.
        /// </summary>
        public static MelonPreferences_Entry<float> LightHitTraumaMin;
        public static MelonPreferences_Entry<float> LightHitTraumaMax;
        public static MelonPreferences_Entry<float> LightHitMinSpeed;
        public static MelonPreferences_Entry<float> LightHitMinDelta;

        /// <summary>
        /// The cached headbutt flag is true only when this and EnableHeadbuttBreak are both true.
        /// </summary>
        public static MelonPreferences_Entry<bool> EnableHeadbutt;
        public static MelonPreferences_Entry<float> HeadbuttMinSpeed;
        public static MelonPreferences_Entry<float> HeadbuttRadius;

        /// <summary>
        /// When true, it overrides KickMaxHits with 1 in the cache.
        /// </summary>
        public static MelonPreferences_Entry<bool> GuaranteedKickBreak;
        public static MelonPreferences_Entry<int> KickMaxHits;
        public static MelonPreferences_Entry<float> KickBaseChance;
        public static MelonPreferences_Entry<float> KickChanceAddPerHit;
        /// <summary>
        /// Cached with a floor of 0.15.
        /// </summary>
        public static MelonPreferences_Entry<float> KickHeadMaxDistance;

        public static MelonPreferences_Entry<bool> AlsoFractureJaw;
        public static MelonPreferences_Entry<bool> EnableGoreParticles;
        public static MelonPreferences_Entry<bool> EnableMiniHitGore;
        /// <summary>
        /// Cached only as a squared radius, not as the radius itself.
        /// </summary>
        public static MelonPreferences_Entry<float> ActiveCheckRadius;

        /// <summary>
        /// Creates the category and all entries, then fills the Fast fields. Every entry must exist
        /// before SyncCache runs, because SyncCache reads each one.
        /// </summary>
        public static void Register()
        {
            // The first argument is the category identifier; the second is the display name.
            category = MelonPreferences.CreateCategory("HeadBreakerMod", "HeadBreakerMod Settings");
            Enabled = category.CreateEntry("Enabled", true, "Включить мод HeadBreaker");
            // The default 0 matches the initializer of FastWallClimbMode.
            WallClimbMode = category.CreateEntry("WallClimbMode", 0, "Режим стен: 0 = Auto, 1 = С модом WallClimb, 2 = Без мода WallClimb");

            VerboseLogging = category.CreateEntry("VerboseLogging", true, "Выводить логи ударов и шансов в консоль MelonLoader");

            WallSmashChance1st = category.CreateEntry("WallSmashChance1st", 0.60f, "Шанс расколоть голову с 1-го сильного удара об стену (0.0 - 1.0)");
            WallSmashChance1stHard = category.CreateEntry("WallSmashChance1stHard", 0.80f, "Шанс с 1-го очень сильного удара об стену (0.0 - 1.0)");
            WallSmashChance2nd = category.CreateEntry("WallSmashChance2nd", 1.00f, "Шанс со 2-го сильного удара об стену (0.0 - 1.0)");
            WallSmashTraumaBonus = category.CreateEntry("WallSmashTraumaBonus", 0.55f, "Накопление травмы за 1 сильный удар об стену (порог взрыва = 1.0)");
            WallSmashGrabbedMinSpeed = category.CreateEntry("WallSmashGrabbedMinSpeed", 6.80f, "Мин. скорость головы для удара об стену в захвате (м/с)");
            WallSmashHardSpeed = category.CreateEntry("WallSmashHardSpeed", 9.00f, "Скорость головы для повышенного шанса об стену (м/с)");
            WallSmashGrabbedMinDelta = category.CreateEntry("WallSmashGrabbedMinDelta", 5.00f, "Мин. гашение скорости головы при ударе об стену в захвате (м/с)");
            WallSmashFreeMinSpeed = category.CreateEntry("WallSmashFreeMinSpeed", 10.00f, "Мин. скорость для удара об стену в свободном полёте (м/с)");
            WallSmashFreeMinDelta = category.CreateEntry("WallSmashFreeMinDelta", 6.00f, "Мин. гашение скорости об стену в свободном полёте (м/с)");
            WallContactRadius = category.CreateEntry("WallContactRadius", 0.135f, "Макс. дистанция от центра головы до поверхности стены при контакте (м)");

            HeavyWeaponChance1st = category.CreateEntry("HeavyWeaponChance1st", 0.40f, "Шанс расколоть голову с 1-го сильного удара тупым оружием (0.0 - 1.0)");
            HeavyWeaponChance2nd = category.CreateEntry("HeavyWeaponChance2nd", 0.70f, "Шанс со 2-го сильного удара тупым оружием (0.0 - 1.0)");
            HeavyWeaponChance3rd = category.CreateEntry("HeavyWeaponChance3rd", 1.00f, "Шанс с 3-го сильного удара тупым оружием (0.0 - 1.0)");
            HeavyWeaponTraumaBonus = category.CreateEntry("HeavyWeaponTraumaBonus", 0.45f, "Накопление травмы за 1 сильный удар оружием");
            HeavyWeaponMinSpeed = category.CreateEntry("HeavyWeaponMinSpeed", 8.50f, "Мин. скорость сильного удара дробящим оружием (м/с)");
            HeavyWeaponMinDelta = category.CreateEntry("HeavyWeaponMinDelta", 3.50f, "Мин. отклик головы при сильном ударе оружием (м/с)");

            ThrownObjectHeavySpeed = category.CreateEntry("ThrownObjectHeavySpeed", 7.50f, "Мин. скорость брошенного предмета для сильного удара (м/с)");

            LightHitTraumaMin = category.CreateEntry("LightHitTraumaMin", 0.26f, "Мин. травма за 1 слабый удар (кулак/приклад/рукоять/голова игрока)");
            LightHitTraumaMax = category.CreateEntry("LightHitTraumaMax", 0.36f, "Макс. травма за 1 слабый удар (кулак/приклад/рукоять/голова игрока)");
            MaxLightHitsToBreak = category.CreateEntry("MaxLightHitsToBreak", 4, "Гарантированный раскол головы на N-м слабом ударе");
            LightHitMinSpeed = category.CreateEntry("LightHitMinSpeed", 4.50f, "Мин. скорость руки для зачёта слабого удара (м/с)");
            LightHitMinDelta = category.CreateEntry("LightHitMinDelta", 2.00f, "Мин. отклик головы для зачёта слабого удара (м/с)");

            EnableHeadbutt = category.CreateEntry("EnableHeadbutt", true, "Включить удары головой врага об голову игрока");
            HeadbuttMinSpeed = category.CreateEntry("HeadbuttMinSpeed", 1.60f, "Мин. скорость сближения голов для удара об голову игрока (м/с)");
            HeadbuttRadius = category.CreateEntry("HeadbuttRadius", 0.25f, "Радиус контакта головы врага с головой игрока (м)");

            GuaranteedKickBreak = category.CreateEntry("GuaranteedKickBreak", true, "Гарантированно (100%) дробить голову с 1 пинка ногой");
            KickHeadMaxDistance = category.CreateEntry("KickHeadMaxDistance", 0.38f, "Макс. дистанция от точки пинка до головы (м)");

            AlsoFractureJaw = category.CreateEntry("AlsoFractureJaw", true, "Дробить челюсть (Jaw) вместе с головой");
            EnableGoreParticles = category.CreateEntry("EnableGoreParticles", true, "Спавнить эффекты крови и мяса при взрыве головы");
            EnableMiniHitGore = category.CreateEntry("EnableMiniHitGore", true, "Спавнить малые брызги крови при выдержанных ударах");
            ActiveCheckRadius = category.CreateEntry("ActiveCheckRadius", 14.0f, "Радиус вокруг игрока для физической проверки голов (м, оптимизация FPS)");

            EnableCombinedDamage = category.CreateEntry("EnableCombinedDamage", true, "Суммировать ли прогресс травмы от разных типов ударов");
            EnableWallSmash = category.CreateEntry("EnableWallSmash", true, "Разрешить дробление головы от ударов об стены/пол/лестницы");
            EnableHeavyWeaponBreak = category.CreateEntry("EnableHeavyWeaponBreak", true, "Разрешить дробление головы от сильных ударов дробящим оружием");
            EnableLightWeaponBreak = category.CreateEntry("EnableLightWeaponBreak", true, "Разрешить накопление урона от слабых ударов дробящим оружием");
            EnableThrownObjectBreak = category.CreateEntry("EnableThrownObjectBreak", true, "Разрешить дробление головы от брошенных предметов");
            EnableFistBreak = category.CreateEntry("EnableFistBreak", true, "Разрешить дробление головы серией ударов кулаками/ладонями");
            EnableButtstockGripBreak = category.CreateEntry("EnableButtstockGripBreak", true, "Разрешить дробление головы ударами прикладом и рукоятью оружия");
            EnableHeadbuttBreak = category.CreateEntry("EnableHeadbuttBreak", true, "Разрешить дробление головы ударами об голову (VR-шлем) игрока");
            EnableKickBreak = category.CreateEntry("EnableKickBreak", true, "Разрешить дробление головы пинком ноги");

            WallSmashMaxHits = category.CreateEntry("WallSmashMaxHits", 2, "Сколько ударов об стену гарантированно (100%) раскалывают голову");
            WallSmashBaseChance = category.CreateEntry("WallSmashBaseChance", 0.60f, "Базовый шанс расколоть голову с 1-го удара об стену (0.0 - 1.0)");
            WallSmashChanceAddPerHit = category.CreateEntry("WallSmashChanceAddPerHit", 0.40f, "Прибавка к шансу за каждый следующий удар об стену (0.0 - 1.0)");
            WallSmashHardBonusChance = category.CreateEntry("WallSmashHardBonusChance", 0.20f, "Доп. бонус к шансу при очень сильном ударе об стену (0.0 - 1.0)");
            
            HeavyWeaponMaxHits = category.CreateEntry("HeavyWeaponMaxHits", 3, "Сколько сильных ударов оружием гарантированно (100%) раскалывают голову");
            HeavyWeaponBaseChance = category.CreateEntry("HeavyWeaponBaseChance", 0.40f, "Базовый шанс расколоть голову с 1-го сильного удара оружием (0.0 - 1.0)");
            HeavyWeaponChanceAddPerHit = category.CreateEntry("HeavyWeaponChanceAddPerHit", 0.30f, "Прибавка к шансу за каждый следующий сильный удар оружием (0.0 - 1.0)");

            LightHitMaxHits = category.CreateEntry("LightHitMaxHits", 4, "Сколько слабых ударов гарантированно раскалывают череп");
            LightHitStartChanceFromHit = category.CreateEntry("LightHitStartChanceFromHit", 3, "С какого по счёту слабого удара начинает работать рандомный шанс");
            LightHitBaseChance = category.CreateEntry("LightHitBaseChance", 0.00f, "Базовый шанс расколоть голову на 1-м слабом ударе (0.0 - 1.0)");
            LightHitChanceAddPerHit = category.CreateEntry("LightHitChanceAddPerHit", 0.25f, "Прибавка к шансу за каждый слабый удар (0.0 - 1.0)");

            KickMaxHits = category.CreateEntry("KickMaxHits", 1, "Сколько пинков ногой по голове гарантированно раскалывают череп");
            KickBaseChance = category.CreateEntry("KickBaseChance", 1.00f, "Базовый шанс расколоть голову с 1-го пинка ногой (0.0 - 1.0)");
            KickChanceAddPerHit = category.CreateEntry("KickChanceAddPerHit", 1.00f, "Прибавка к шансу за каждый следующий пинок ногой (0.0 - 1.0)");

            // Runs right after all entries are created, so the Fast fields match the entries as
            // soon as Register returns.
            SyncCache();

            // Any exception from saving is caught and discarded, so a failed save doesn't stop
            // Register. The cache is already filled by this point.
            try { MelonPreferences.Save(); } catch { }
        }

        /// <summary>
        /// Copies each entry into its Fast field, with floors and clamps so later arithmetic gets
        /// values in range. Some fields are derived: squared radii, and a light-hit count picked
        /// from two entries.
        /// </summary>
        public static void SyncCache()
        {
            FastEnabled = Enabled.Value;
            FastWallClimbMode = WallClimbMode.Value;
            FastCombinedDamage = EnableCombinedDamage.Value;
            FastVerbose = VerboseLogging.Value;

            FastEnableWallSmash = EnableWallSmash.Value;
            FastEnableHeavyWeapon = EnableHeavyWeaponBreak.Value;
            FastEnableLightWeapon = EnableLightWeaponBreak.Value;
            FastEnableThrownObject = EnableThrownObjectBreak.Value;
            FastEnableFist = EnableFistBreak.Value;
            FastEnableButtstockGrip = EnableButtstockGripBreak.Value;
            // Both the general break toggle and the headbutt toggle must be on; if either is
            // false, headbutt breaks stay off.
            FastEnableHeadbutt = EnableHeadbuttBreak.Value && EnableHeadbutt.Value;
            FastEnableKick = EnableKickBreak.Value;

            // Max(1, ...) keeps the count positive: a stored 0 or negative value becomes 1.
            FastWallMaxHits = Mathf.Max(1, WallSmashMaxHits.Value);
            // Clamp01 limits chances to 0..1; for example, 1.5 becomes 1 and -0.2 becomes 0.
            FastWallBaseChance = Mathf.Clamp01(WallSmashBaseChance.Value);
            FastWallChanceStep = Mathf.Clamp01(WallSmashChanceAddPerHit.Value);
            FastWallHardBonus = Mathf.Clamp01(WallSmashHardBonusChance.Value);

            FastWallChance1 = Mathf.Clamp01(WallSmashChance1st.Value);
            FastWallChance1Hard = Mathf.Clamp01(WallSmashChance1stHard.Value);
            FastWallChance2 = Mathf.Clamp01(WallSmashChance2nd.Value);
            // Trauma bonuses only have a lower bound of 0; values above 1 pass through unchanged.
            FastWallTraumaBonus = Mathf.Max(0.0f, WallSmashTraumaBonus.Value);
            FastWallGrabMinSpeed = Mathf.Max(0.5f, WallSmashGrabbedMinSpeed.Value);
            // Uses the grabbed minimum just computed on the line above, so the two lines must stay
            // in this order.
            FastWallHardSpeed = Mathf.Max(FastWallGrabMinSpeed, WallSmashHardSpeed.Value);
            FastWallGrabMinDelta = Mathf.Max(0.2f, WallSmashGrabbedMinDelta.Value);
            FastWallFreeMinSpeed = Mathf.Max(1.0f, WallSmashFreeMinSpeed.Value);
            FastWallFreeMinDelta = Mathf.Max(0.5f, WallSmashFreeMinDelta.Value);
            // Unlike most values here, the contact radius has both a lower and an upper bound.
            FastWallContactRadius = Mathf.Clamp(WallContactRadius.Value, 0.08f, 0.3f);

            FastHeavyMaxHits = Mathf.Max(1, HeavyWeaponMaxHits.Value);
            FastHeavyBaseChance = Mathf.Clamp01(HeavyWeaponBaseChance.Value);
            FastHeavyChanceStep = Mathf.Clamp01(HeavyWeaponChanceAddPerHit.Value);

            FastHeavyChance1 = Mathf.Clamp01(HeavyWeaponChance1st.Value);
            FastHeavyChance2 = Mathf.Clamp01(HeavyWeaponChance2nd.Value);
            FastHeavyChance3 = Mathf.Clamp01(HeavyWeaponChance3rd.Value);
            FastHeavyTraumaBonus = Mathf.Max(0.0f, HeavyWeaponTraumaBonus.Value);
            FastHeavyMinSpeed = Mathf.Max(1.0f, HeavyWeaponMinSpeed.Value);
            FastHeavyMinDelta = Mathf.Max(0.2f, HeavyWeaponMinDelta.Value);

            FastThrownHeavySpeed = Mathf.Max(1.0f, ThrownObjectHeavySpeed.Value);

            // When both entries hold 4, the result is 4 from this line and neither branch below
            // applies.
            FastLightMaxHits = Mathf.Max(1, Mathf.Min(LightHitMaxHits.Value, MaxLightHitsToBreak.Value));
            // A LightHitMaxHits other than 4 wins: with 6 and 2 the result is 6. If
            // LightHitMaxHits is 4, a different MaxLightHitsToBreak is used instead: with 4 and 3
            // the result is 3.
            if (LightHitMaxHits.Value != 4) FastLightMaxHits = Mathf.Max(1, LightHitMaxHits.Value);
            else if (MaxLightHitsToBreak.Value != 4) FastLightMaxHits = Mathf.Max(1, MaxLightHitsToBreak.Value);
            
            // A floor of 1 keeps the first roll hit from being 0 or negative.
            FastLightStartRollHit = Mathf.Max(1, LightHitStartChanceFromHit.Value);
            FastLightBaseChance = Mathf.Clamp01(LightHitBaseChance.Value);
            FastLightChanceStep = Mathf.Clamp01(LightHitChanceAddPerHit.Value);
            // The minimum is clamped before the maximum because the next line uses it as the
            // maximum's lower bound.
            FastLightTraumaMin = Mathf.Clamp(LightHitTraumaMin.Value, 0.05f, 1.0f);
            // With a minimum of 0.40 and a maximum of 0.30, the cached maximum becomes 0.40, so
            // the range never inverts.
            FastLightTraumaMax = Mathf.Clamp(LightHitTraumaMax.Value, FastLightTraumaMin, 1.0f);
            FastLightMinSpeed = Mathf.Max(0.5f, LightHitMinSpeed.Value);
            FastLightMinDelta = Mathf.Max(0.1f, LightHitMinDelta.Value);

            // Floor of 0.4 for the approach speed.
            FastHeadbuttMinSpeed = Mathf.Max(0.4f, HeadbuttMinSpeed.Value);
            // The radius is clamped to 0.12..0.45 before it is squared.
            FastHeadbuttRadius = Mathf.Clamp(HeadbuttRadius.Value, 0.12f, 0.45f);
            // Stored squared so that callers can compare against squared distances without a
            // square root.
            FastHeadbuttRadiusSqr = FastHeadbuttRadius * FastHeadbuttRadius;
            // The reset radius is 0.07 larger than the contact radius: the default 0.25 gives
            // 0.32, whose square 0.1024 matches the field initializer.
            float resetR = FastHeadbuttRadius + 0.07f;
            FastHeadbuttResetRadiusSqr = resetR * resetR;

            // GuaranteedKickBreak breaks the head on the first kick. Turned off, kicks follow the
            // hit-count and chance settings.
            FastKickMaxHits = GuaranteedKickBreak.Value ? 1 : Mathf.Max(1, KickMaxHits.Value);
            // Used only when GuaranteedKickBreak is false, since the max-hits value is otherwise
            // 1; both chances are clamped to 0..1.
            FastKickBaseChance = Mathf.Clamp01(KickBaseChance.Value);
            FastKickChanceStep = Mathf.Clamp01(KickChanceAddPerHit.Value);
            // Floor of 0.15 for the kick-to-head distance.
            FastKickMaxDist = Mathf.Max(0.15f, KickHeadMaxDistance.Value);

            FastFractureJaw = AlsoFractureJaw.Value;
            FastGoreParticles = EnableGoreParticles.Value;
            FastMiniHitGore = EnableMiniHitGore.Value;
            // Floor of 3 before squaring; the default 14 gives 196, matching the initializer of
            // FastActiveRadiusSqr.
            float radius = Mathf.Max(3.0f, ActiveCheckRadius.Value);
            FastActiveRadiusSqr = radius * radius;
        }

        /// <summary>
        /// The initializers below repeat the entry defaults, including the derived squares, so
        /// reads before Register behave like a fresh configuration.
        /// </summary>
        public static bool FastEnabled = true;
        public static int FastWallClimbMode = 0;
        public static bool FastCombinedDamage = true;
        public static bool FastVerbose = true;
        /// <summary>
        /// One flag per hit source. FastEnableHeadbutt also depends on EnableHeadbutt.
        /// </summary>
        public static bool FastEnableWallSmash = true, FastEnableHeavyWeapon = true, FastEnableLightWeapon = true, FastEnableThrownObject = true, FastEnableFist = true, FastEnableButtstockGrip = true, FastEnableHeadbutt = true, FastEnableKick = true;
        /// <summary>
        /// Base-plus-step wall values; SyncCache gives the hit count a floor of 1 and clamps the
        /// chances to 0..1.
        /// </summary>
        public static int FastWallMaxHits = 2; public static float FastWallBaseChance = 0.60f; public static float FastWallChanceStep = 0.40f; public static float FastWallHardBonus = 0.20f;
        /// <summary>
        /// Per-hit wall chances, trauma and speed thresholds; SyncCache keeps the hard-hit speed at
        /// or above the grabbed minimum speed.
        /// </summary>
        public static float FastWallChance1 = 0.60f, FastWallChance1Hard = 0.80f, FastWallChance2 = 1.00f, FastWallTraumaBonus = 0.55f, FastWallGrabMinSpeed = 6.80f, FastWallHardSpeed = 9.00f, FastWallGrabMinDelta = 5.00f, FastWallFreeMinSpeed = 10.00f, FastWallFreeMinDelta = 6.00f, FastWallContactRadius = 0.135f;
        /// <summary>
        /// Base-plus-step heavy-weapon values, with the same floor of 1 and 0..1 clamping as the
        /// wall set.
        /// </summary>
        public static int FastHeavyMaxHits = 3; public static float FastHeavyBaseChance = 0.40f; public static float FastHeavyChanceStep = 0.30f;
        public static float FastHeavyChance1 = 0.40f, FastHeavyChance2 = 0.70f, FastHeavyChance3 = 1.00f, FastHeavyTraumaBonus = 0.45f, FastHeavyMinSpeed = 8.50f, FastHeavyMinDelta = 3.50f;
        public static float FastThrownHeavySpeed = 7.50f;
        /// <summary>
        /// FastLightMaxHits comes from whichever of the two light-hit entries SyncCache picks.
        /// </summary>
        public static int FastLightMaxHits = 4; public static int FastLightStartRollHit = 3;
        /// <summary>
        /// FastLightTraumaMax is kept at or above FastLightTraumaMin by SyncCache.
        /// </summary>
        public static float FastLightBaseChance = 0.00f, FastLightChanceStep = 0.25f, FastLightTraumaMin = 0.26f, FastLightTraumaMax = 0.36f, FastLightMinSpeed = 4.50f, FastLightMinDelta = 2.00f;
        /// <summary>
        /// The two squared values are derived from FastHeadbuttRadius and must be updated together
        /// with it.
        /// </summary>
        public static float FastHeadbuttMinSpeed = 1.60f, FastHeadbuttRadius = 0.25f, FastHeadbuttRadiusSqr = 0.0625f, FastHeadbuttResetRadiusSqr = 0.1024f;
        /// <summary>
        /// FastKickMaxHits is forced to 1 while GuaranteedKickBreak is on.
        /// </summary>
        public static int FastKickMaxHits = 1; public static float FastKickBaseChance = 1.00f, FastKickChanceStep = 1.00f, FastKickMaxDist = 0.38f;
        /// <summary>
        /// FastActiveRadiusSqr is a squared distance in square metres, 14 m by default.
        /// </summary>
        public static bool FastFractureJaw = true, FastGoreParticles = true, FastMiniHitGore = true; public static float FastActiveRadiusSqr = 196f;
    }
}
