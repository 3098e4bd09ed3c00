using System.Linq;
using UnityEngine;
using Xunit;

public class PileDisplayTests : Harness
{
    private static bool Shown(GameObject piece, string child) =>
        piece.GetComponentsInChildren<Transform>(true).Any(t => t.name == child && t.gameObject.activeInHierarchy
            && (!t.GetComponent<MeshRenderer>() || t.GetComponent<MeshRenderer>().enabled));

    /// <summary>Top of the enabled collision boxes that stand in for the contents.</summary>
    private static float CollisionTop(GameObject piece) =>
        piece.transform.Find("DSM_MaterialCollision").GetComponents<BoxCollider>().Where(b => b.enabled).Max(b => b.center.y + b.size.y / 2f);

    [Fact]
    public void StagesFollowFillAndLooksFullAtWithBodiesSurfaceCollisionAndEffects()
    {
        Run("give FineWood 20", "give Bronze 4", "give Flint 150", "give SurtlingCore 10",
            "place DSM_MaterialBarrel as s", "store s Flint 50", "store s Flint 50", "store s Flint 50", "close", "frames 30");
        GameObject s = Host.Piece("s");
        // 3 of 20 slots, full at capacity: 5 of the 27 stages, in the barrel body on a fill surface.
        Assert.Equal("5 / 27", ScriptHost.Stages(s));
        Assert.True(Shown(s, "DSM_OpenBarrel") && Shown(s, "DSM_FillSurface") && !Shown(s, "DSM_RenderOnlyCrate"));
        float partTop = CollisionTop(s);

        Run("key P s", "click 50%", "frames 30");
        Assert.Equal("9 / 27", ScriptHost.Stages(s));
        Run("click Always Full", "frames 30");
        Assert.Equal("27 / 27", ScriptHost.Stages(s));
        Assert.True(CollisionTop(s) > partTop + 0.05f);

        Run("click Crate", "frames 30");
        Assert.True(Shown(s, "DSM_RenderOnlyCrate") && !Shown(s, "DSM_OpenBarrel"));
        float fullTop = CollisionTop(s);
        Run("click Pile", "click 100%", "frames 30", "key Escape", "take s Flint", "take s Flint", "take s Flint", "close", "frames 30");
        // Emptied, the assigned pile keeps its first stage; no crate or barrel body; collision shrinks with it.
        Assert.Equal("1 / 27", ScriptHost.Stages(s));
        Assert.True(!Shown(s, "DSM_RenderOnlyCrate") && !Shown(s, "DSM_OpenBarrel") && CollisionTop(s) < fullTop - 0.05f);

        // A new storage starts in the remembered Pile style: unassigned, it shows the empty-pile marker.
        Run("place DSM_MaterialBarrel as c", "frames 30");
        GameObject c = Host.Piece("c");
        Assert.True(Shown(c, "DSM_EmptyPileMarker") && !Shown(c, "DSM_FillSurface"));
        Run("store c SurtlingCore", "close", "frames 30");
        Assert.True(!Shown(c, "DSM_EmptyPileMarker") && Shown(c, "DSM_SharedPileEffect"));
        Run("config Performance/Enable model effects = false", "frames 30");
        Assert.False(Shown(c, "DSM_SharedPileEffect"));
    }
}

public class CuratedPileRuleTests
{
    [Fact]
    public void AnItemRestsOnTheHighestOfItsFloorAndItsVisibleEarlierSupports()
    {
        // The Plains spice (pose 13) lists the floor first, then the barber kit (pose 4) among others.
        var poses = DynamicStorageMaterials.MaterialCuratedPileLayout.Poses("Vendor Items");
        float[] floors = new float[poses.Length];
        floors[4] = -0.2f;
        bool[] visible = Enumerable.Repeat(true, poses.Length).ToArray();
        Assert.Equal(0.2f, DynamicStorageMaterials.MaterialCuratedPileLayout.Drops(poses, floors, visible)[13]);
        visible[4] = false;
        Assert.Equal(0f, DynamicStorageMaterials.MaterialCuratedPileLayout.Drops(poses, floors, visible)[13]);
    }
}
