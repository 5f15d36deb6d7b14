using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using W40K_Iron_Warrior_Nemforcer;
using Xunit;

// The tests share the working folder, the console and the host's static state, so they stay in one
// class, which xunit runs one test at a time.
public class PluginTests : IDisposable
{
    /// <summary>
    /// This relative path is the one BaseUnityPlugin builds from the plug-in's GUID, and it
    /// resolves inside the temporary folder that the constructor makes the working folder.
    /// </summary>
    const string ConfigPath = "BepInEx/config/com.SydeLin.W40K_Iron_Warrior_Nemforcer.cfg";
    /// <summary>
    /// xunit makes a new instance for each test, so each test gets a new empty folder and never
    /// sees a config file that an earlier test wrote.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    readonly string previousFolder = Directory.GetCurrentDirectory();
    readonly TextWriter previousConsole = Console.Out;
    readonly StringWriter console = new();

    public PluginTests()
    {
        Directory.SetCurrentDirectory(folder);
        Console.SetOut(console);
        // Once SetBodyPrefabs runs, the catalog's availability stays true, so a new plug-in's
        // callback would run at once, before the bodies are handed over. A new
        // ResourceAvailability makes it wait for this test's SetBodyPrefabs.
        BodyCatalog.availability = new ResourceAvailability();
    }

    public void Dispose()
    {
        // The working folder is moved back before the temporary folder is deleted, so the deletion
        // does not remove the folder the process is working in.
        Console.SetOut(previousConsole);
        Directory.SetCurrentDirectory(previousFolder);
        Directory.Delete(folder, true);
    }

    // As the example does: the plug-in starts, then the game hands the body catalog its bodies.
    static void Start(params GameObject[] bodies)
    {
        new GameObject("BepInEx_Manager").AddComponent<W40K_Iron_Warrior_NemforcerPlugin>();
        BodyCatalog.SetBodyPrefabs(bodies);
    }

    /// <summary>
    /// A body that is not in the catalog gives index -1 here, and indexing with it throws.
    /// </summary>
    static SkinDef[] CatalogSkins(GameObject body) => BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];

    /// <summary>
    /// Each skin gives one line: name, token and icon, then renderer, material and shadow mode for
    /// each renderer info, then renderer and mesh for each replacement. A null icon, renderer-info
    /// array or replacement array throws.
    /// </summary>
    static string Describe(SkinDef skin) =>
        $"{skin.name} {skin.nameToken} {skin.icon.name} | "
        + string.Join(", ", skin.rendererInfos.Select(i => $"{i.renderer.name} {i.defaultMaterial.name} {i.defaultShadowCastingMode}"))
        + " | " + string.Join(", ", skin.meshReplacements.Select(m => $"{m.renderer.name} {m.mesh.name}"));

    [Fact]
    public void StartHooksLanguageLoadsSoBothSkinNamesSurviveEachLoad()
    {
        // No bodies are given, because only the plug-in's effect on language loading is checked.
        // Each LoadStrings replaces the dictionary, so the second assertion pair holds only if
        // both names are added again after every load.
        Start();
        var language = new Language("en");
        language.LoadStrings();
        language.LoadStrings();

        Assert.Equal("Iron Warrior", language.GetString("SYDELIN_SKIN_NEMFORCERFORTYKIW_NAME"));
        Assert.Equal("Iron Warrior", language.GetString("SYDELIN_SKIN_NEMFORCERFORTYKIWALT_NAME"));
    }

    [Fact]
    public void DefaultStartAppendsOnlyTheIronWarriorLookAndWritesBothSettings()
    {
        var body = NemesisEnforcerBody.Build("Nemforcer", "Hammer");
        Start(body);

        var skins = CatalogSkins(body);
        var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        // Same rather than Equal: the catalog entry and the controller must hold one array
        // instance, so the added skin appears in both.
        Assert.Same(model.GetComponent<ModelSkinController>().skins, skins);
        Assert.Equal(["skinNemforcerDefault", "NemforcerFortyKIW"], skins.Select(s => s.name));
        Assert.Equal("NemforcerFortyKIW SYDELIN_SKIN_NEMFORCERFORTYKIW_NAME NemforcerFortyKIWIcon | Nemforcer NemFortyKMat Off, Hammer NemFortyKMat On | Nemforcer NemFortyKAltBody, Hammer NemFortyKHammer", Describe(skins[1]));
        Assert.Same(model, skins[1].rootObject);
        Assert.Same(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion(), skins[1].rendererInfos[0].defaultMaterial.shader);
        // The stub's Bind writes bools in lower case and groups keys under their section in the
        // order they were bound, each group followed by a blank line.
        Assert.Equal(["[NemforcerFortyKIW]", "Enabled = true", "", "[NemforcerFortyKIWAlt]", "Enabled = false", ""], File.ReadAllLines(ConfigPath));
    }

    [Fact]
    public void ConfigFileTurnsTheFirstLookOffAndTheAlternativeOn()
    {
        Directory.CreateDirectory("BepInEx/config");
        // The file exists before the plug-in starts, so the stub's ConfigFile reads it in its
        // constructor and Bind turns "false" and "true" into bools with Convert.ChangeType.
        File.WriteAllLines(ConfigPath, ["[NemforcerFortyKIW]", "Enabled = false", "[NemforcerFortyKIWAlt]", "Enabled = true"]);
        var body = NemesisEnforcerBody.Build("Nemforcer", "Hammer");
        Start(body);

        var skins = CatalogSkins(body);
        Assert.Equal(["skinNemforcerDefault", "NemforcerFortyKIWAlt"], skins.Select(s => s.name));
        Assert.Equal("NemforcerFortyKIWAlt SYDELIN_SKIN_NEMFORCERFORTYKIWALT_NAME NemforcerFortyKIWAltIcon | Nemforcer NemFortyKMat On, Hammer NemFortyKMat On | Nemforcer NemFortyKBody, Hammer NemFortyKHammer", Describe(skins[1]));
    }

    [Fact]
    public void MissingBodyOrFailingFieldIsLoggedAndAddsNothing()
    {
        // With no bodies, FindBodyPrefab finds nothing, so only the log entry for the missing body
        // is expected.
        Start();
        Assert.Contains("Failed to add \"NemforcerFortyKIW\" skin because \"NemesisEnforcerBody\" doesn't exist", console.ToString());

        // The first Start left availability true; a new one keeps the second plug-in's callback
        // from running before this body is registered.
        BodyCatalog.availability = new ResourceAvailability();
        // Built without the Hammer renderer that the skin's renderer infos name, so setting that
        // field fails and only the default skin stays.
        var body = NemesisEnforcerBody.Build("Nemforcer");
        Start(body);
        Assert.Equal(["skinNemforcerDefault"], CatalogSkins(body).Select(s => s.name));
        Assert.Contains("Failed to add \"NemforcerFortyKIW\" skin to \"NemesisEnforcerBody\"\n[Warning:W40K_Iron_Warrior_Nemforcer] Field causing issue: Renderer Infos\n[Error  :W40K_Iron_Warrior_Nemforcer] System.InvalidOperationException", console.ToString());
    }
}
