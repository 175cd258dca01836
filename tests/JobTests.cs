using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>
/// One test for each thing a user does with the map, typed as a user would at the start.
/// </summary>
public class JobTests : Session
{
    [Fact]
    public void AddGivesTheNextIndexTheTypedFieldsAndSelectsIt()
    {
        // The first Add makes #0 from the empty panel; the typed one is #1.
        var screen = Run("press Add", "type name Home", "choose type Base", "type a 100", "press Add");
        Assert.Contains("marker #1 Base \"Home\"", screen);
        Assert.Contains("selected \"Home\"", screen);
        Assert.Equal(100, Scene.Marker(1).data.distA);
        // An empty name is stored as "Unnamed".
        Assert.Contains("marker #2 Base \"Unnamed\"", Run("type name", "press Add"));
    }

    [Fact]
    public void ClickingAMarkerSelectsItsPlace()
    {
        Run("type name First", "press Add", "type name Second", "choose type Gold", "press Add");
        var screen = Run("click 0", "wait 1");
        Assert.Contains("selected \"First\"", screen);
        // #0 was added before any type was chosen, so it has the first type, Origin.
        Assert.Contains("Name [First] type Origin", screen);
        Assert.Contains($"cursor SelectionCursor {At(0)}", screen);
        Assert.Matches(@"\nA \[\d+\] Distance in time: 0:\d:\d+", screen);

        // A NaN distance is shown as NaN, with no time after it.
        Run("type json {\"entries\":[{\"index\":0,\"distA\":\"NaN\"}]}", "press LoadFromJSON");
        Assert.Contains("\nA [NaN] \nB [0] ", Run("click 0"));
    }

    [Fact]
    public void PickingAnAnchorMovesItsCursorAndSamplesTheDistance()
    {
        Run("press Add", "press Add", "press Add");
        Assert.Contains("mode SetB, cursor image SetB", Run("press SetB"));
        var screen = Run("click 1");
        Assert.Contains($"cursor BCursor {At(1)}", screen);
        // The B field gets the distance from the selected place, the last added, to the clicked
        // marker.
        Assert.Contains($"B [{(At(1) - At(2)).magnitude}]", screen);
        Assert.Contains("mode SetSelection, cursor image SetSelection", Run("press SetSelection"));
    }

    [Fact]
    public void UpdateSelectedWritesThePanelIntoThePlace()
    {
        Run("press Add", "choose type Copper", "press Add");
        Run("type name Mine", "type a 1:00", "type b 1:02:03", "type c 300", "type d 400", "press UpdateSelected");
        Assert.Equal("Mine", Scene.Marker(1).data.name);
        // "1:00" is 60 s; at 4.1666665 units a second that is 250.
        Assert.Equal(250, Scene.Marker(1).data.distA, 0.001);
        // "1:02:03" is 3723 s.
        Assert.Equal(3723 * 4.1666665f, Scene.Marker(1).data.distB, 0.01);
        Assert.Contains("Distance in time: 0:1:0\n", Run("click 1"));

        // All fields empty: UpdateSelected changes nothing, not even the name.
        Run("type name Other", "type a", "type b", "type c", "type d", "press UpdateSelected");
        Assert.Equal("Mine", Scene.Marker(1).data.name);
    }

    [Fact]
    public void APlaceOnFourOriginsSettlesWhereItsDistancesAgree()
    {
        Run("press Add", "press Add", "press Add", "press Add");
        var target = new Vector3(100, -300, -400);
        // Markers 0 to 3 become anchors A to D, each field typed with its distance to the target.
        var commands = "ABCD".SelectMany((anchor, i) => new[] { $"press Set{anchor}", $"click {i}" }).ToList();
        commands.AddRange("abcd".Select((field, i) => $"type {field} {(At(i) - target).magnitude:F3}"));
        Run(commands.Concat(new[] { "press SetSelection", "choose type Base", "press Add" }).ToArray());
        // Before any frame runs, the new place shows its warning.
        Assert.Contains("warning on", Regex.Match(Scene.Screen(), "marker #4.*").Value);

        // After 200 frames it should sit within 3 units of the target with the warning off.
        var marker = Regex.Match(Run("wait 200"), "marker #4.*").Value;
        Assert.True((At(4) - target).magnitude < 3, $"{At(4)}");
        Assert.Contains("radius on warning off", marker);
    }

    [Fact]
    public void DeleteTakesTheSelectedPlaceAndItsMarker()
    {
        Run("press Add", "press Add");
        var screen = Run("press Delete");
        Assert.Contains("marker #0", screen);
        Assert.DoesNotContain("marker #1", screen);
    }

    [Fact]
    public void SaveLoadsBackInTheNextRunAndAnEmptySlotIsEmpty()
    {
        Run("type name One", "press Add", "type name Two", "press Add", "press Save 3");
        // A new Scene stands for the next run; slot 3 must outlast it.
        Scene = new Scene();
        var screen = Run("press Load 3");
        Assert.Contains("marker #0 Origin \"One\"", screen);
        Assert.Contains("selected \"Two\"", screen);

        Assert.DoesNotContain("marker", Run("press Load 4"));
    }

    [Fact]
    public void JsonExportsAndImportsAndBadJsonChangesNothing()
    {
        var json = Regex.Match(Run("type name Far", "press Add", "press SaveToJSON"), @"JSON \[(.*)\]").Groups[1].Value;
        Assert.Contains("\"name\":\"Far\"", json);
        Scene = new Scene();
        Assert.Contains("marker #0 Origin \"Far\"", Run($"type json {json}", "press LoadFromJSON"));

        var markers = Markers(Scene.Screen());
        // Truncated JSON and empty JSON both leave the markers as they were.
        Assert.Equal(markers, Markers(Run("type json {\"entries\":[", "press LoadFromJSON")));
        Assert.Equal(markers, Markers(Run("type json", "press LoadFromJSON")));
    }

    [Fact]
    public void UnloadClearsTheMap()
    {
        Run("press Add", "press Add");
        var screen = Run("press Unload", "wait 1");
        Assert.DoesNotContain("marker", screen);
        Assert.Contains("cursor SelectionCursor hidden", screen);
    }

    [Fact]
    public void KeysTurnAndZoomTheCameraUnlessAFieldHasFocus()
    {
        Run("press Add", "wait 100");
        var settled = Regex.Match(Scene.Screen(), "camera.*").Value;
        Assert.Contains("facing (0.00, 0.00, 1.00)", settled);
        // With the name field focused, held keys leave the camera where it was.
        Assert.Equal(settled, Regex.Match(Run("type name x", "key WASDQE 10", "wait 100"), "camera.*").Value);

        // The click takes focus away, so W now tilts the camera.
        Assert.Contains("facing (0.00, 0.64, 0.77)", Run("click 0", "key W 24", "wait 100"));
        Run("key E 10", "wait 100");
        // Each of the 10 frames of E divides the distance by 1.2: 5000 / 1.2^10 is about 807.5.
        Assert.Equal(5000 / MathF.Pow(1.2f, 10), (At(0) - Camera.main.transform.position).magnitude, 0.5);
    }

    [Fact]
    public void ReadOutsShowAnchorDistancesAndNames()
    {
        Run("type name Zero", "press Add", "type name One", "press Add", "type name Two", "press Add");
        Run("click 2", "type name", "type a 60", "press UpdateSelected");
        var screen = Run("press SetB", "click 1", "press SetC", "click 2", "press SetSelection");
        Assert.Contains($"AB {(At(0) - At(1)).magnitude:F2} BC {(At(1) - At(2)).magnitude:F2} CA {(At(2) - At(0)).magnitude:F2}", screen);
        Assert.Contains($"to selection A {(At(0) - At(2)).magnitude:F2}", screen);
        // An emptied name shows "<Unnamed>"; C and D were never set and show the names of places 2
        // and 0.
        Assert.Contains("selected \"<Unnamed>\" A \"Zero\" B \"One\" C \"<Unnamed>\" D \"Zero\"", screen);
    }

    [Fact]
    public void TheSkyboxDropdownChangesTheSkybox()
    {
        Assert.Contains("skybox Night", Run("choose skybox 2"));
    }

    [Fact]
    public void LabelsFaceTheCamera()
    {
        var screen = Run("press Add", "key DS 12");
        var facing = Regex.Match(screen, @"camera .* facing (.*)").Groups[1].Value;
        Assert.DoesNotContain("(0.00, 0.00, 1.00)", facing);
        // The label's forward must match the camera's after the camera turns.
        Assert.Contains($"label facing {facing}", screen);
    }
}
