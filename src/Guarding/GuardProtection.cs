/*
 * Rebuilds the visuals of two kinds of game prefab. GuardSpiritVisual hides a creature prefab's
 * own renderers and mounts an embedded model, scaled and centred on the body's capsule collider.
 * GuardStandIn strips a building piece's renderers, meshes and colliders and assembles one of six
 * shapes from Unity's built-in cube and cylinder meshes. It then points the piece's WearNTear
 * damage visuals at that new model and borrows an icon from an existing game prefab. Both methods
 * run on the prefab itself and throw InvalidOperationException when a required component, material
 * or anchor is absent.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Guarding;

/// <summary>
/// Mounts the embedded guard model on a creature prefab whose Character and CapsuleCollider supply
/// the body.
/// </summary>
internal static class GuardSpiritVisual
{
    internal const string Resource = "Fenvelor.Art.GuardSpiritV001";
    internal const string ModelPath = "assets/fenvelor/blender/guardspiritv001/guardspiritv001.prefab";
    internal const string ModelName = "GuardSpiritModel";
    internal const string Anchor = "WeaponAnchor";
    internal const float Metres = 1.4f;
    internal const float CapsuleMetres = 1.2f;
    /// <summary>
    /// Ratio of model height to capsule height, 1.4 / 1.2 ≈ 1.167, so a capsule of 1.2 units yields
    /// a model 1.4 units tall.
    /// </summary>
    internal const float Height = Metres / CapsuleMetres;

    /// <summary>
    /// Loads the prefab asset at ModelPath from the embedded resource bundle named by Resource.
    /// </summary>
    internal static GameObject Model()
    {
        return Farming.EmbeddedArt.Asset<GameObject>(Resource, ModelPath);
    }

    /// <summary>
    /// Leaves the native body, collider and Character in place and changes only what is drawn. The
    /// checks below must pass before anything is touched, so a missing model, collider or Character
    /// leaves the prefab unchanged.
    /// </summary>
    internal static void Apply(GameObject prefab)
    {
        var source = Model();
        var collider = prefab.GetComponent<CapsuleCollider>();
        if (!source || !collider || !prefab.GetComponent<Character>())
            throw new System.InvalidOperationException("Hearthguard model/native body unavailable.");
        // LOD groups are switched off before the renderers, so they cannot turn the hidden
        // renderers back on through level-of-detail changes. forceRenderingOff also keeps any
        // renderer that gets re-enabled invisible.
        foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
            lod.enabled = false;
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
            renderer.forceRenderingOff = true;
        }

        // Passing false keeps the model's own local transform, so the scale and offset set below
        // are relative to the prefab root.
        var copy = Object.Instantiate(source, prefab.transform, false);
        copy.name = ModelName;
        // Collects every mesh vertex expressed in the model root's local space, so child offsets
        // count toward the height. The measurement uses the unscaled source asset rather than the
        // copy.
        var local = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(
            source.GetComponentsInChildren<MeshFilter>(),
            m => System.Linq.Enumerable.Select(m.sharedMesh.vertices,
                v => source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))));
        float low = System.Linq.Enumerable.Min(local, v => v.y);
        float high = System.Linq.Enumerable.Max(local, v => v.y);
        float target = collider.height * Height;
        // The model's vertical extent is fitted to target. For example, a capsule of height 1.8
        // gives target 2.1, and a mesh spanning y = 0 to 3 gets scale 0.7.
        float scale = target / (high - low);
        copy.transform.localScale = Vector3.one * scale;
        // Places the model's lowest vertex at center.y − target/2, which centres it vertically on
        // the capsule centre. With center.y 0.9 and target 2.1, the feet sit at −0.15 and the top
        // at 1.95.
        copy.transform.localPosition = Vector3.up * (collider.center.y - target * 0.5f - low * scale);
        // Every child takes the prefab's layer, so raycasts and culling treat the model like the
        // body it covers.
        foreach (var transform in copy.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = prefab.layer;
        // Transform.Find matches only a direct child named WeaponAnchor or a slash path, so the
        // anchor must sit directly under the model root.
        if (!copy.transform.Find(Anchor))
            throw new System.InvalidOperationException("Hearthguard model has no WeaponAnchor.");
        prefab.AddComponent<Farming.FarmSpiritSway>()
            .Initialize(copy.transform, collider.center);
    }
}

/// <summary>
/// Gives a placeable piece a model built from primitives in one of the Shape layouts.
/// </summary>
internal static class GuardStandIn
{
    internal const string Visual = "GuardStandIn";
    internal const string Stone = "stone_wall_1x1";
    internal const string Wood = "wood_wall_half";

    /// <summary>
    /// Requires a WearNTear and a Piece on the prefab, because both are rewired at the end.
    /// </summary>
    internal static void Install(GameObject prefab, Shape shape)
    {
        var shared = prefab.GetComponent<WearNTear>();
        var piece = prefab.GetComponent<Piece>();
        if (!shared || !piece)
            throw new System.InvalidOperationException("Hearthguard stand-in base lacks piece/damage components.");
        // Materials are resolved before anything is destroyed, because the fallback reads a
        // renderer on this same prefab. Wood falls back to stone when the wood prefab is missing.
        var stone = Material(Stone) ?? prefab.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
        var wood = Material(Wood) ?? stone;
        if (!stone || !wood) throw new System.InvalidOperationException("Hearthguard stand-in has no materials.");
        // DestroyImmediate removes the components at once, so later lookups and the new parts
        // never meet the old LODs, meshes or colliders. This also means the native collision shape
        // is replaced entirely by the BoxColliders that Part adds.
        foreach (var old in prefab.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(old);
        foreach (var old in prefab.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(old);
        foreach (var old in prefab.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(old);
        foreach (var old in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(old);
        var model = new GameObject(Visual);
        model.transform.SetParent(prefab.transform, false);
        model.layer = prefab.layer;
        // Both meshes are fetched once and shared by every part built below.
        var cube = BuiltIn(PrimitiveType.Cube);
        var cylinder = BuiltIn(PrimitiveType.Cylinder);
        switch (shape)
        {
            case Shape.Shrine:
                // Shrine: stone plinth 0.4 high, a wooden post rising from its top, and a crossbar
                // near the post's head.
                Part(model, cube, stone, new(0, .2f, 0), new(1, .4f, 1));
                Part(model, cube, wood, new(0, 1.2f, 0), new(.2f, 1.6f, .2f));
                Part(model, cube, wood, new(0, 1.65f, 0), new(1.1f, .14f, .14f));
                // A pitch of 90 swings the cylinder's axis onto z. With y-scale 0.04 it becomes an
                // upright disc 0.75 wide, set 0.14 in front of the post. It has no collider.
                Part(model, cylinder, wood, new(0, 1.25f, .14f), new(.75f, .04f, .75f), 90, solid: false);
                break;
            case Shape.Spawner:
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4;
                    // Eight stone blocks sit on a ring of radius 1.1. The yaw 90 − 45i turns each
                    // block's local z outward along its angle a, so the 0.6 width runs around the
                    // ring. For i = 0, the block at (1.1, 0.2, 0) has yaw 90.
                    Part(model, cube, stone, new(Mathf.Cos(a) * 1.1f, .2f, Mathf.Sin(a) * 1.1f), new(.6f, .4f, .35f), yaw: -i * 45 + 90);
                }
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI / 2 + Mathf.PI / 4;
                    // Four posts stand on the diagonals at radius 0.55, each spanning 0 to 1.5
                    // because its centre is at half of its 1.5 height.
                    Part(model, cube, wood, new(Mathf.Cos(a) * .55f, .75f, Mathf.Sin(a) * .55f), new(.1f, 1.5f, .1f));
                }
                Part(model, cube, wood, new(0, 1.5f, 0), new(.9f, .1f, .9f), yaw: 45);
                break;
            case Shape.Brazier:
                Part(model, cube, stone, new(0, .15f, 0), new(.9f, .3f, .9f));
                // The built-in cylinder is 2 units tall, so y-scale 0.35 gives a stem 0.7 high,
                // from 0.3 to 1.0, resting on the 0.3 base.
                Part(model, cylinder, stone, new(0, .65f, 0), new(.5f, .35f, .5f));
                Part(model, cylinder, stone, new(0, 1.05f, 0), new(1, .12f, 1));
                // Three bars yawed 0, 60 and 120 degrees cross at the centre, forming a
                // six-pointed star above the bowl.
                for (int q = 0; q < 3; q++) Part(model, cube, wood, new(0, 1.22f, 0), new(.8f, .1f, .1f), yaw: q * 60, solid: false);
                // An orange point light of range 5 sits just above the bowl. It is parented to the
                // model, so it is included in the WearNTear visual states set below.
                var light = new GameObject("Glow"); light.transform.SetParent(model.transform, false); light.transform.localPosition = new(0, 1.5f, 0);
                var l = light.AddComponent<Light>(); l.type = LightType.Point; l.color = new(1, .6f, .25f); l.range = 5; l.intensity = 1.2f;
                break;
            case Shape.Watchtower:
                // Index bit 0 picks the x sign and i < 2 picks the z sign, giving the four corners
                // (±0.55, ±0.55). Each 3.2-high leg reaches up to the platform.
                for (int i = 0; i < 4; i++) Part(model, cube, wood, new((i % 2 == 0 ? -.55f : .55f), 1.6f, i < 2 ? -.55f : .55f), new(.14f, 3.2f, .14f));
                Part(model, cube, wood, new(0, 1.1f, 0), new(1.3f, .1f, .1f), yaw: 45, solid: false);
                Part(model, cube, wood, new(0, 3.2f, 0), new(1.5f, .12f, 1.5f)); // platform
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI / 2;
                    Part(model, cube, wood, new(Mathf.Cos(a) * .7f, 3.65f, Mathf.Sin(a) * .7f), new(.08f, .9f, .08f), solid: false);
                    // Even indices lie on the x axis and get a rail long in z, while odd ones get
                    // a rail long in x. Together they close a 1.4-wide square railing at 4.05.
                    Part(model, cube, wood, new(Mathf.Cos(a) * .7f, 4.05f, Mathf.Sin(a) * .7f), new(i % 2 == 0 ? .08f : 1.4f, .08f, i % 2 == 0 ? 1.4f : .08f), solid: false);
                }
                break;
            case Shape.Hall:
                Part(model, cube, stone, new(0, .15f, 0), new(3, .3f, 1.6f));
                Part(model, cube, wood, new(0, .9f, 0), new(2.8f, 1.2f, 1.4f));
                // The two roof slabs are pitched −35 and +35 degrees and offset ±0.42 in z, so
                // they meet under the ridge beam.
                Part(model, cube, wood, new(0, 1.85f, -.42f), new(3.2f, .1f, 1.05f), -35);
                Part(model, cube, wood, new(0, 1.85f, .42f), new(3.2f, .1f, 1.05f), 35);
                Part(model, cube, wood, new(0, 2.2f, 0), new(3.3f, .12f, .12f), solid: false); // ridge beam
                break;
            case Shape.Totem:
                Part(model, cube, stone, new(0, .15f, 0), new(1, .3f, 1));
                // A 2-unit cylinder at y-scale 1.5 is 3 tall, so centred at 1.8 it rises from the
                // base top at 0.3 to 3.3, under the head block.
                Part(model, cylinder, wood, new(0, 1.8f, 0), new(.35f, 1.5f, .35f));
                Part(model, cube, wood, new(0, 2.4f, 0), new(1.4f, .14f, .14f), solid: false);
                Part(model, cube, wood, new(0, 1.6f, 0), new(.14f, .14f, 1.1f), solid: false);
                Part(model, cube, wood, new(0, 3.35f, 0), new(.5f, .4f, .5f), yaw: 45, solid: false);
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3;
                    // Six spikes sit at radius 0.8. The yaw 90 − 60i faces each one outward, and
                    // pitch 15 then leans its top 15 degrees away from the pole.
                    Part(model, cube, wood, new(Mathf.Cos(a) * .8f, .45f, Mathf.Sin(a) * .8f), new(.08f, .9f, .08f), pitch: 15, yaw: -i * 60 + 90, solid: false);
                }
                break;
        }
        // The new, worn and broken states all show the same model, and the wet and snow variants
        // are cleared. Damage therefore never switches to a visual that was destroyed above.
        shared.m_new = model; shared.m_worn = model; shared.m_broken = model; shared.m_wet = null;
        shared.m_snow = null; shared.m_snowWorn = null; shared.m_snowBroken = null; shared.m_fragmentRoots = new[] { model };
        // Only Spawner and Brazier report stone as their damage material. Every other shape
        // reports wood, including those with stone bases.
        shared.m_materialType = shape == Shape.Spawner || shape == Shape.Brazier ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood;
        // Icons is indexed by the enum value, so its order must follow Shape. The first icon
        // source is the piece icon, and the fallback is the first icon of an item prefab.
        var icon = PrefabManager.Instance.GetPrefab(Icons[(int)shape]);
        var sprite = icon?.GetComponent<Piece>()?.m_icon;
        if (!sprite)
        {
            var data = icon?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (data?.m_icons != null && data.m_icons.Length > 0) sprite = data.m_icons[0];
        }
        // When neither source yields a sprite, the piece keeps whatever icon it already had.
        if (sprite) piece.m_icon = sprite; // reuse an existing native glyph
    }

    /// <summary>
    /// Returns the first MeshRenderer's shared material in the named game prefab, or null when the
    /// prefab or renderer is absent.
    /// </summary>
    private static Material Material(string prefab)
    {
        var source = PrefabManager.Instance.GetPrefab(prefab);
        return source ? source.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial : null;
    }

    /// <summary>
    /// Creates a temporary primitive only to read its built-in shared mesh. The finally block
    /// destroys that object even if the lookup throws, and the shared mesh survives it.
    /// </summary>
    private static Mesh BuiltIn(PrimitiveType type)
    {
        var temp = GameObject.CreatePrimitive(type);
        try { return temp.GetComponent<MeshFilter>().sharedMesh; }
        finally { Object.DestroyImmediate(temp); }
    }

    /// <summary>
    /// Adds one child under root on root's layer, with the given local position, scale and Euler
    /// rotation (pitch about x, then yaw about y). Mesh and material are shared, not copied.
    /// </summary>
    private static void Part(GameObject root, Mesh mesh, Material material, Vector3 position, Vector3 scale, float pitch = 0, float yaw = 0, bool solid = true)
    {
        var part = new GameObject("Part");
        part.transform.SetParent(root.transform, false);
        part.layer = root.layer;
        part.transform.localPosition = position;
        part.transform.localRotation = Quaternion.Euler(pitch, yaw, 0);
        part.transform.localScale = scale;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        // The BoxCollider is added after the MeshFilter, so Unity sizes it to the mesh bounds,
        // which scale with the part. Parts with solid false are decorative and do not block
        // movement.
        if (solid) part.AddComponent<BoxCollider>();
    }

    /// <summary>
    /// Entries are prefab names looked up through PrefabManager. Their order matches Shape: Shrine,
    /// Spawner, Brazier, Watchtower, Hall, Totem.
    /// </summary>
    internal static readonly string[] Icons = { "piece_sharpstakes", "fire_pit", "piece_brazierfloor01", "guard_stone", "piece_workbench", "GoblinTotem" };
    internal enum Shape
    {
        Shrine, Spawner, Brazier, Watchtower, Hall, Totem
    }
}
