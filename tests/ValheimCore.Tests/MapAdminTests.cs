/*
 * Tests the admin map teleport. With the large map open and the cursor on the map image, the
 * configured chord moves the local player to the world point under the cursor and closes the map;
 * in every other case the game's own click handler runs. Rebinding that chord in the admin
 * chapter, saving it to the config, and drawing cursor coordinates on the map are covered too.
 * OpenMap fixes the geometry every test relies on, and Click routes a mouse button to the map
 * method the game calls for it.
 */
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimCore.Tests;

public class MapAdminTests
{
    /// <summary>
    /// The world point OpenMap puts under the cursor, (125.75, -50.25), rounded to whole metres, at
    /// height 0.
    /// </summary>
    private static readonly Vector3 UnderCursor = new Vector3(126f, 0f, -50f);

    /// <summary>The large map open, 2.5 m a pixel; the cursor (50.3, -20.1) px off its centre: world (125.75, -50.25).</summary>
    private static Minimap OpenMap()
    {
        Minimap map = new GameObject("Minimap").AddComponent<Minimap>();
        map.m_largeRoot = new GameObject("Large");
        map.m_mapImageLarge = new GameObject("Image", typeof(RectTransform)).AddComponent<RawImage>();
        map.m_mapImageLarge.rectTransform.position = new Vector3(960f, 540f);
        map.m_mapImageLarge.rectTransform.sizeDelta = new Vector2(800f, 800f);
        map.m_pixelSize = 2.5f;
        map.SetMapMode(Minimap.MapMode.Large);
        // The image centre is (960, 540) and its 800 by 800 size spans 560 to 1360 across and 140
        // to 940 up, so this cursor lies on the image.
        Input.mousePosition = new Vector3(1010.3f, 519.9f);
        return map;
    }

    /// <summary>
    /// Rebinds the teleport: it clicks the button that shows the current chord, holds the modifier,
    /// presses the main key, then releases the modifier and closes the menu with F4.
    /// </summary>
    private static void Capture(KeyCode main, KeyCode modifier)
    {
        AdminWorld.OpenAdminChapter();
        Host.Click("Ctrl + Right Mouse"); Host.Frame();
        Host.Hold(modifier); Host.Press(main); Host.Frame();
        Host.Release(modifier); Host.Press(KeyCode.F4); Host.Frame();
    }

    private static void Click(Minimap map, KeyCode button)
    {
        if (button == KeyCode.Mouse0) map.OnMapLeftClick();
        else if (button == KeyCode.Mouse1) map.RemovePinUnderPointer();
        else map.OnMapMiddleClick();
    }

    [Fact]
    public void CtrlRightClickTeleportsAnAdminToThePointUnderTheCursorOncePerFrame()
    {
        AdminWorld.Start();
        Minimap map = OpenMap();

        Host.Hold(KeyCode.LeftControl); Host.Press(KeyCode.Mouse1); Host.Frame();
        // The game's right-click handler runs in the same frame as the chord; it must neither move
        // the player elsewhere nor record its own pin removal.
        map.RemovePinUnderPointer();

        Assert.Equal(UnderCursor, Player.m_localPlayer.transform.position);
        // The teleport has put the map back in small mode.
        Assert.Equal(Minimap.MapMode.Small, map.m_mode);
        Assert.Empty(map.m_handledClicks);
    }

    [Theory]
    [InlineData("non-admin")]
    [InlineData("closed map")]
    [InlineData("off the image")]
    [InlineData("Core window")]
    public void NoTeleportAndVanillaPinRemovalWhenTheTeleportCannotGoOut(string when)
    {
        AdminWorld.Start();
        if (when == "non-admin") AdminWorld.Client(admin: false);
        Minimap map = OpenMap();
        if (when == "closed map") map.SetMapMode(Minimap.MapMode.Small);
        // (100, 100) lies outside the image, which spans 560 to 1360 across and 140 to 940 up.
        if (when == "off the image") Input.mousePosition = new Vector3(100f, 100f);
        if (when == "Core window") { Host.Press(KeyCode.F4); Host.Frame(); }

        Host.Hold(KeyCode.LeftControl); Host.Press(KeyCode.Mouse1); Host.Frame();
        // With the Core window open the map handler is not called, so no game click is recorded
        // either.
        if (when != "Core window") map.RemovePinUnderPointer();

        Assert.Equal(Vector3.zero, Player.m_localPlayer.transform.position);
        Assert.Equal(when == "Core window" ? new string[0] : new[] { "removePin" }, map.m_handledClicks);
    }

    [Theory]
    [InlineData(KeyCode.Mouse0, "left")]
    [InlineData(KeyCode.Mouse1, "removePin")]
    [InlineData(KeyCode.Mouse2, "middle")]
    public void ClickHandlersTeleportOnTheirChordEvenWithExtraModifiersElseRunVanilla(KeyCode button, string vanilla)
    {
        AdminWorld.Start();
        Capture(button, KeyCode.LeftControl);
        Minimap map = OpenMap();

        // Shift is held on top of the captured Ctrl chord; the frame alone moves nothing, and the
        // click handler does the teleport.
        Host.Hold(KeyCode.LeftControl, KeyCode.LeftShift, button); Host.Frame();
        Assert.Equal(Vector3.zero, Player.m_localPlayer.transform.position);
        Click(map, button);
        Assert.Equal(UnderCursor, Player.m_localPlayer.transform.position);

        // The teleport closed the map, so it is opened again; with Ctrl released, the same click
        // must run only the game's handler.
        map.SetMapMode(Minimap.MapMode.Large); Host.Release(KeyCode.LeftControl); Host.Frame();
        Click(map, button);
        Assert.Equal(new[] { vanilla }, map.m_handledClicks);
    }

    [Fact]
    public void AdminChapterCapturesTheFirstNonModifierKeyWithTheHeldModifiers()
    {
        AdminWorld.Start();
        AdminWorld.OpenAdminChapter();
        Host.Click("Ctrl + Right Mouse"); Host.Frame();

        // Shift is a modifier key, so pressing it leaves the prompt up; the capture ends only at
        // the middle mouse button.
        Host.Hold(KeyCode.LeftAlt); Host.Press(KeyCode.LeftShift); Host.Frame();
        Assert.True(AdminWorld.Shows("Appuyez sur la combinaison…"));
        Host.Press(KeyCode.Mouse2); Host.Frame();

        Assert.True(AdminWorld.Shows("Alt + Middle Mouse"));
        // The saved value names the main key first, then the held modifier.
        Assert.Contains("MapTeleportShortcut = Mouse2 + LeftAlt", File.ReadAllText(World.ConfigFile));
    }

    [Fact]
    public void ShowMapCoordinatesDrawsThePointUnderTheCursorAtTheTopRight()
    {
        AdminWorld.Start();
        AdminWorld.OpenAdminChapter();
        Host.SetToggle("Show Map Coordinates", true); Host.Frame();
        Host.Press(KeyCode.F4); Host.Frame();

        OpenMap(); Host.Frame();

        // Single fails if there is no box or more than one box whose text starts with "X ".
        GuiControl box = Host.Gui.Single(c => c.Kind == "Box" && c.Text.StartsWith("X "));
        Assert.Equal("X 126   Z -50", box.Text);
        Assert.Equal(1675f, box.Rect.x);
    }
}
