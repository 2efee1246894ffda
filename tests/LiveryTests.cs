/*
 * Checks livery kits from the add-on bundle that Game.Boot loads: which material slots of the
 * truck's renderers take new textures, which keep theirs, how gloss is clamped, and that an empty
 * livery id puts back the original materials. Materials reads sharedMaterials, which hands out a
 * copy, so a saved array keeps the materials as they were.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class LiveryTests
{
    private static Material[] Materials(Host host, string renderer) =>
        host.Truck.GetComponentsInChildren<Renderer>(true).First(r => r.name == renderer).sharedMaterials;

    private static string Texture(Material material, string property) => material.GetTexture(property)?.name;

    [Fact]
    public void KitFromAnAddOnBundleRepaintsTheNonLampSlots()
    {
        using Host host = Game.Start();
        Material[] before = Materials(host, "Body");
        host.Act("livery red");
        Material[] body = Materials(host, "Body");
        // Body slot 0 gets both the kit's main and normal textures, while slots 1 and 2 keep the
        // very same material objects.
        Assert.Equal("livery_red__WM_Body", Texture(body[0], "_MainTex"));
        Assert.Equal("livery_red__WM_Body_N", Texture(body[0], "_BumpMap"));
        Assert.Same(before[1], body[1]);
        Assert.Same(before[2], body[2]);
        Material drum = Materials(host, "wm_mixer_drum")[0];
        Assert.Equal("livery_red__WM_Drum", Texture(drum, "_MainTex"));
        // The drum gets the kit's main texture but keeps its original normal map.
        Assert.Equal("WM_Drum_N", Texture(drum, "_BumpMap"));
        Assert.True(Game.Logged("Livery 'red' applied on entity " + host.Truck.entityId + ": 2 material slots, 7 renderers."));
    }

    [Fact]
    public void GlossGoesOnPaintOnlyClampedAndAnEmptyIdRestoresTheOriginals()
    {
        using Host host = Game.Start();
        Material[] before = Materials(host, "Body");
        host.Act("livery red 1.7");
        // A gloss of 1.7 is clamped to 1 on the painted body and drum slots, while unpainted body
        // slot 1 keeps its 0.3.
        Assert.Equal(1f, Materials(host, "Body")[0].GetFloat("_Glossiness"));
        Assert.Equal(1f, Materials(host, "wm_mixer_drum")[0].GetFloat("_Glossiness"));
        Assert.Equal(0.3f, Materials(host, "Body")[1].GetFloat("_Glossiness"));

        // Livery with no id restores the saved materials, with the body's original gloss of 0.4.
        host.Act("livery");
        Assert.Equal(before, Materials(host, "Body"));
        Assert.Equal(0.4f, Materials(host, "Body")[0].GetFloat("_Glossiness"));
    }
}
