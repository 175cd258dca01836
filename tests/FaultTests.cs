/*
 * Each test replays a scripted command sequence through Session and checks the resulting screen
 * text or marker data, with a fresh scene per test.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The faults that running the jobs showed, one test each: each failed before its mend.
/// </summary>
public class FaultTests : Session
{
    [Fact]
    public void AnEmptyDistanceFieldGetsAPlaceholderSoThePlaceIsStillSolved()
    {
        Run("press Add", "choose type Copper", "press Add", "type a", "press UpdateSelected");
        var before = At(1);
        // The test passes only if marker 1 moves during the wait.
        Run("wait 1");
        Assert.NotEqual(before, At(1));
    }

    [Fact]
    public void AMapWithADroppedPlaceGetsOneMarkerALivePlace()
    {
        // Entry 2 is deleted, so only entries 0 and 1 should yield marker lines.
        var screen = Run("type json {\"entries\":[{\"index\":0},{\"index\":1,\"x\":100},{\"index\":2,\"deleted\":true}]}", "press LoadFromJSON");
        Assert.Equal(2, Regex.Matches(screen, "marker #").Count);
    }

    [Fact]
    public void AnEmptyAnchorSlotGetsTheIndexOfAPlaceLeftAfterDeletes()
    {
        Run("press Add", "press Add", "press Add", "press Add", "press Add", "press Add");
        // Only places 0 and 5 survive, so every anchor index of the new marker 6 must be one of
        // them.
        Run("click 1", "press Delete", "click 2", "press Delete", "click 3", "press Delete", "click 4", "press Delete");
        Run("click 0", "press Add");
        var entry = Scene.Marker(6).data;
        Assert.All(new[] { entry.indexA, entry.indexB, entry.indexC, entry.indexD }, index => Assert.Contains(index, new[] { 0, 5 }));
    }

    [Fact]
    public void AfterUnloadAPlaceCanBeAdded()
    {
        Assert.Contains("marker #0", Run("press Add", "press Unload", "press Add"));
    }

    [Fact]
    public void ImportingJsonTakesTheOldMarkersAway()
    {
        // The save holds one marker, so a single marker line shows the second was removed.
        var screen = Run("press Add", "press SaveToJSON", "press Add", "press LoadFromJSON");
        Assert.Single(Regex.Matches(screen, "marker #"));
    }
}
