// Does the host's part: BepInEx and Unity start the plug-in, the game loads a language and its
// bodies, then this prints the skins that the body catalog holds for NemesisEnforcerBody.
using RoR2;
using UnityEngine;
using W40K_Iron_Warrior_Nemforcer;

new GameObject("BepInEx_Manager").AddComponent<W40K_Iron_Warrior_NemforcerPlugin>();

var language = new Language("en");
language.LoadStrings();
language.LoadStrings();
foreach (var token in new[] { "SYDELIN_SKIN_NEMFORCERFORTYKIW_NAME", "SYDELIN_SKIN_NEMFORCERFORTYKIWALT_NAME" })
{
    Console.WriteLine($"{language.name} {token} = {language.GetString(token)}");
}

var body = NemesisEnforcerBody.Build("Nemforcer", "Hammer");
BodyCatalog.SetBodyPrefabs(new[] { body });

foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
{
    Console.WriteLine($"skin {skin.name}: \"{language.GetString(skin.nameToken)}\", icon {skin.icon?.name}");
    foreach (var info in skin.rendererInfos ?? [])
    {
        Console.WriteLine($"  renderer {info.renderer.name}: material {info.defaultMaterial.name}, shader {info.defaultMaterial.shader?.name}, shadows {info.defaultShadowCastingMode}");
    }
    foreach (var replacement in skin.meshReplacements ?? [])
    {
        Console.WriteLine($"  mesh on {replacement.renderer.name}: {replacement.mesh.name}");
    }
}

/// <summary>Builds the body as the mod that brings it does: a model with one skin of its own and the named renderers.</summary>
public static class NemesisEnforcerBody
{
    public static GameObject Build(params string[] rendererNames)
    {
        var body = new GameObject("NemesisEnforcerBody");
        var model = new GameObject("mdlNemforcer");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "skinNemforcerDefault";
        defaultSkin.nameToken = "NEMFORCER_SKIN_DEFAULT_NAME";
        model.AddComponent<ModelSkinController>().skins = [defaultSkin];
        model.AddComponent<CharacterModel>().baseRendererInfos = rendererNames
            .Select(name => new CharacterModel.RendererInfo { renderer = new GameObject(name).AddComponent<Renderer>() })
            .ToArray();
        return body;
    }
}
