using System;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

namespace ValheimCore.Tests;

// Job 10: taming, growth and birth at the server's speeds, and the Tame chapter's client section.
public class TameSpeedTests
{
    /// <summary>
    /// Every case shares this header, so each test supplies only the speed keys it varies.
    /// </summary>
    private static void Start(string values) => ServerConfigHost.Start("[Tame]\nScaleVersion = 2\n" + values);

    private static Procreation Mother(bool egg, int level)
    {
        // A young named ChickenEgg is an item with quality; any other young is a creature with a
        // level.
        var young = new GameObject(egg ? "ChickenEgg" : "Wolf_cub");
        if (egg) young.AddComponent<ItemDrop>(); else young.AddComponent<Character>();
        // Kept inactive so it serves only as a template that births copy.
        young.SetActive(false);
        var mother = new GameObject("Wolf").AddComponent<Procreation>();
        // Three love points and level 1 are the base values that the birth tests expect to see
        // restored afterwards.
        mother.m_requiredLovePoints = 3; mother.m_offspring = young; mother.m_offspringLevel = level;
        return mother;
    }

    // A creature's level or an egg's quality, set first when asked.
    private static int Stars(GameObject young, int set = 0)
    {
        var c = young.GetComponent<Character>(); var egg = young.GetComponent<ItemDrop>();
        // Only a positive set writes: creatures take a level and eggs take a quality.
        if (set > 0) { if (c) c.SetLevel(set); else egg.SetQuality(set); }
        return c ? c.GetLevel() : egg.m_itemData.m_quality;
    }

    [Theory]
    [InlineData(50f, 1780f)]   // twice as fast
    [InlineData(-50f, 1795f)]  // half speed
    [InlineData(-100f, 1800f)] // stopped
    [InlineData(100f, 0f)]     // instant
    public void TamingRunsAtTheServersSpeed(float speed, float remaining)
    {
        // The wolf starts with 1800 s left, as the stopped case shows. At +50, 10 s counts as 20
        // s, giving 1780. At -50 it counts as 5 s, giving 1795. At +100 the remaining time is
        // cleared.
        Start("TamingSpeed = " + speed + "\n");
        var wolf = new GameObject("Wolf").AddComponent<Tameable>();

        wolf.DecreaseRemainingTime(10f);

        Assert.Equal(remaining, wolf.m_remainingTime);
        Assert.Empty(World.Errors);
    }

    [Theory]
    [InlineData(50f, 31f, true)]    // 60 s at +50 takes 30 s
    [InlineData(-100f, 100f, false)] // stopped
    [InlineData(100f, 0f, true)]     // instant
    public void CreaturesAndEggsGrowAtTheServersSpeedForTheCallOnly(float speed, float seconds, bool grown)
    {
        Start("GrowthSpeed = " + speed + "\n");
        var pup = new GameObject("Wolf_cub").AddComponent<Growup>();
        var egg = new GameObject("ChickenEgg").AddComponent<EggGrow>();
        // 31 s passes the 30 s that a 60 s growth needs at +50. At -100, even 100 s does not grow.
        if (seconds > 0f) Host.Frame(1, seconds);

        pup.GrowUpdate(); egg.GrowUpdate();

        Assert.Equal((grown, grown), (pup.m_grown, egg.m_grown));
        // The grow time reads 60 again after the call, so the scaling lasts only while GrowUpdate
        // runs.
        Assert.Equal((60f, 60f), (pup.m_growTime, egg.m_growTime));
    }

    [Fact]
    public void BirthNeedsCeiledLovePointsAndAScaledPregnancy()
    {
        Start("BirthSpeed = 50\n");
        var mother = Mother(false, 1);

        mother.Procreate();
        Assert.False(mother.m_pregnant);
        mother.Procreate(); // ceil(3 / 2) = 2 love points
        Assert.True(mother.m_pregnant);
        // 31 s passes the 30 s pregnancy, so the third call gives birth.
        Host.Frame(1, 31f);
        mother.Procreate(); // 60 s / 2

        Assert.NotNull(mother.m_lastOffspring);
        // Both values are back at their base, so they are scaled only inside Procreate.
        Assert.Equal((3, 60f), (mother.m_requiredLovePoints, mother.m_pregnancyDuration));
    }

    [Fact]
    public void StoppedBirthDoesNotRunProcreate()
    {
        Start("BirthSpeed = -100\n");
        var mother = Mother(false, 1);

        mother.Procreate();

        // The method is skipped before it adds a love point, so the count stays 0.
        Assert.Equal(0, mother.m_lovePoints);
    }

    [Theory]
    [InlineData(false, 1, 2)]
    [InlineData(true, 1, 2)]
    [InlineData(false, 3, 3)] // capped
    public void OffspringMayGainOneStarOnlyWhileBorn(bool egg, int level, int stars)
    {
        Start("BirthSpeed = 100\nStarChance = 100\n");
        var mother = Mother(egg, level);

        // At +100 the first call makes the mother pregnant and the second gives birth at once.
        mother.Procreate(); mother.Procreate(); // instant: pregnant, then born
        var wild = UnityEngine.Object.Instantiate(mother.m_offspring);

        Assert.Equal(stars, Stars(mother.m_lastOffspring));
        // A copy made outside a birth keeps the level it is given, so the bonus star applies only
        // to births.
        Assert.Equal(1, Stars(wild, set: 1));
    }

    [Fact]
    public void ThrowingGrowthOrBirthRestoresTheValuesAndEndsTheBirth()
    {
        Start("GrowthSpeed = 50\nBirthSpeed = 50\nStarChance = 100\n");
        var pup = new GameObject("Wolf_cub").AddComponent<Growup>();
        var mother = Mother(false, 1);

        // WhileThrowing makes the patched method throw, to test that the scaled values are
        // restored on that path as well.
        ServerConfigHost.WhileThrowing(typeof(Growup), "GrowUpdate", () => Assert.Throws<InvalidOperationException>(pup.GrowUpdate));
        ServerConfigHost.WhileThrowing(typeof(Procreation), "Procreate", () => Assert.Throws<InvalidOperationException>(mother.Procreate));
        var wild = new GameObject("Wolf").AddComponent<Character>();
        wild.SetLevel(1);

        Assert.Equal((60f, 3, 60f), (pup.m_growTime, mother.m_requiredLovePoints, mother.m_pregnancyDuration));
        // A creature made after the failed birth keeps level 1, so no birth state is left behind.
        Assert.Equal(1, wild.GetLevel());
    }

    private static void OpenTameChapter()
    {
        World.Start();
        Host.Press(KeyCode.F4); Host.Frame();
        Host.Click("Tame"); Host.Frame();
        // Clicking the key button starts capturing the next key press.
        Host.Click("Roue Companion : Y"); Host.Frame();
    }

    [Fact]
    public void TameChapterCapturesTheWheelKeyAndSavesTheRanges()
    {
        OpenTameChapter();
        Host.Hold(KeyCode.RightControl);
        Host.Press(KeyCode.RightControl, KeyCode.K); Host.Frame(); // a modifier alone does not end the capture
        Host.ReleaseAll();
        // The Stay defense slider set to 0 is saved as 1.
        Host.Slide("Détection en Follow", 55f); Host.Slide("Défense en Stay", 0f); Host.Frame();

        string config = File.ReadAllText(World.ConfigFile);
        Assert.Contains("CompanionWheelKey = K + LeftControl\n", config);
        Assert.Contains("CompanionFollowRange = 55\n", config);
        Assert.Contains("CompanionStayDefenseRange = 1\n", config);
    }

    [Fact]
    public void EscapeCancelsTheWheelKeyCapture()
    {
        OpenTameChapter();
        // Escape ends the capture with no change, so the next F4 is not taken as the key.
        Host.Press(KeyCode.Escape); Host.Frame();
        Host.Press(KeyCode.F4); Host.Frame();

        Assert.Contains("CompanionWheelKey = Y\n", File.ReadAllText(World.ConfigFile)); // not F4
    }

    [Theory]
    [InlineData("", "Y")]                               // the old default G moves to Y
    [InlineData("CompanionWheelKeyVersion = 2\n", "G")] // once: a G chosen since then stays
    public void OldDefaultWheelKeyMovesToYOnce(string marker, string key)
    {
        // Without the version marker, the old default G is changed to Y and the marker is written.
        // With the marker, G is kept.
        ServerConfigHost.Start("[Client.Tame]\nCompanionWheelKey = G\n" + marker);

        string config = File.ReadAllText(World.ConfigFile);
        Assert.Contains("CompanionWheelKey = " + key + "\n", config);
        Assert.Contains("CompanionWheelKeyVersion = 2\n", config);
    }
}
