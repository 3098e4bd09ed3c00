/*
 * Drives the appearance editor through the script harness and checks its preview pane and window
 * settings. A barrel holding 37 Flint is opened with the P key. The test then checks the Day/Night
 * background, orbit and zoom fed straight into StorageMeshViewer's pointer handlers, Fit view and
 * the Surroundings toggle. The camera position is captured right after opening, before any drag or
 * scroll, because Fit view is expected to return exactly there.
 */
using System.Linq;
using DynamicStorageMaterials;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class PreviewPanelTests : Harness
{
    /// <summary>
    /// Reference point for the zoom check: after one scroll the camera must be under 60% of its
    /// fitted distance from here.
    /// </summary>
    private static readonly Vector3 Stage = new Vector3(0f, 10000f, 0f);

    [Fact]
    public void PreviewDocksBesideTheEditorAndTheWindowScalesAndFades()
    {
        Run("give FineWood 10", "give Bronze 2", "give Flint 60", "place DSM_MaterialBarrel as s", "store s Flint 37", "close", "key P s", "frames 5");
        Assert.Contains("Preview\nFlint · Barrel\n[button] Day\n[button] Night\n[button] Fit view\n[button] Surroundings: On", Run("window"));
        // FindObjectsOfTypeAll also returns inactive objects, and Single fails the test if there
        // is no camera of that name or more than one.
        Camera camera = Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "PreviewCamera");
        StorageMeshViewer viewer = Object.FindObjectsOfType<StorageMeshViewer>().Single();
        Vector3 fitted = camera.transform.position;

        Run("click Night", "frames 5");
        Assert.Equal(new Color(.025f, .035f, .06f, 1f), camera.backgroundColor);
        // A PointerEventData built with a null event system is enough here. An 80-pixel sideways
        // drag must move the camera, and a scroll of 2 must bring it closer.
        viewer.OnDrag(new PointerEventData(null) { delta = new Vector2(80f, 0f) });
        viewer.OnScroll(new PointerEventData(null) { scrollDelta = new Vector2(0f, 2f) });
        Run("frames 5");
        Assert.True(Vector3.Distance(camera.transform.position, fitted) > .1f);
        Assert.True(Vector3.Distance(camera.transform.position, Stage) < Vector3.Distance(fitted, Stage) * .6f);
        Run("click Fit view", "frames 5");
        Assert.True(Vector3.Distance(camera.transform.position, fitted) < .01f);
        Assert.Contains("[button] Surroundings: Off", Run("click Surroundings: On", "window"));

        // Window opacity fades the panel; UI scale is limited to what fits the 1920×1080 screen.
        Image panel = Object.FindObjectsOfType<Image>().Single(i => i.name == "DynamicStorageMaterialsAppearanceEditor");
        float opaque = panel.color.a;
        string scaled = Run("set Window opacity = 0.5", "set UI scale 100% = 1.5", "frames 2", "window");
        // Opacity 0.5 must halve whatever alpha the panel had, compared to three decimal places.
        Assert.Equal(opaque * .5f, panel.color.a, 3);
        // The requested 150% is shown together with the 119% that fits the screen, and the panel
        // uses 1.19. The stored config value stays 1.5.
        Assert.Contains("UI scale 150% (fit 119%)", scaled);
        Assert.Equal(1.19f, panel.transform.localScale.x, 2);
        Assert.Contains("UI Scale = 1.5", Run("config Appearance Editor/UI Scale"));

        // The side arrow folds the preview away.
        string folded = Run("click ‹", "window");
        Assert.DoesNotContain("Preview", folded);
        Assert.Contains("[button] ›", folded);
    }
}
