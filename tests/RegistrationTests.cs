/*
 * Checks what loading the plug-in adds to REPOLib's registered enemies: the prepared prefab, its
 * on-screen points and padding, brain and setup, plus how extra prefabs, a bundle without a setup
 * and bad bundles are handled. Load writes the given text as a file named angel in a new temp
 * folder and loads the plug-in from a DLL path in that folder while capturing Console output. It
 * then deletes the folder and returns the captured log. Each test records the registry count first
 * so that only entries from its own load are inspected.
 */
using System;
using System.IO;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class RegistrationTests : World
{
    [Fact]
    public void AwakeRegistersThePreparedAngel()
    {
        Host.LoadPlugin();

        var content = Enemies.RegisteredEnemies[^1];
        var prefab = Assert.Single(content.SpawnObjects);
        Assert.Equal("EmpressAngelPrefab", prefab.name);
        Assert.Equal("Empress Angel", prefab.GetComponent<EnemyParent>().enemyName);
        var onScreen = prefab.GetComponentInChildren<EnemyOnScreen>(true);
        // The points are the object named Enemy and then Head.
        Assert.Equal(new[] { "Enemy", "Head" }, onScreen.points.Select(point => point.name));
        Assert.Equal(28f, onScreen.maxDistance);
        Assert.Equal(0.08f, onScreen.paddingWidth);
        Assert.Equal(0.08f, onScreen.paddingHeight);
        Assert.NotNull(onScreen.GetComponent<EmpressAngelBrain>());
        Assert.Equal("Enemy - Empress Angel", content.Setup.name);
        Assert.Equal(14f, content.Setup.rarityPreset.chance);
        Assert.Same(prefab, Assert.Single(content.Setup.spawnObjects).Prefab);
    }

    [Fact]
    public void LaterPrefabsAreNumberedAndABundleWithoutSetupGetsTheFallback()
    {
        var count = Enemies.RegisteredEnemies.Count;
        // Two GameObjects and no EnemySetup; only the first carries EnemyOnScreen, with
        // maxDistance 40 and paddingWidth 0.5.
        Load(AssetBundle.Header + "\nGameObject: Statue One\n  EnemyParent\n  Enemy\n  PhotonView\n  EnemyOnScreen maxDistance=40; paddingWidth=0.5"
            + "\nGameObject: Statue Two\n  EnemyParent\n  Enemy\n  PhotonView");

        var content = Assert.Single(Enemies.RegisteredEnemies.Skip(count));
        // Both prefabs land in one registration, the second name suffixed with 2.
        Assert.Equal(new[] { "EmpressAngelPrefab", "EmpressAngelPrefab2" }, content.SpawnObjects.Select(prefab => prefab.name));
        var onScreen = content.SpawnObjects[0].GetComponent<EnemyOnScreen>();
        // The lone point is the prefab root; maxDistance 40 is kept while paddingWidth 0.5 becomes
        // 0.08.
        Assert.Equal(new[] { "EmpressAngelPrefab" }, onScreen.points.Select(point => point.name));
        Assert.Equal(40f, onScreen.maxDistance);
        Assert.Equal(0.08f, onScreen.paddingWidth);
        // The fallback setup has levelsCompletedMax 10 and rarity chance 14.
        Assert.Equal(10, content.Setup.levelsCompletedMax);
        Assert.Equal(14f, content.Setup.rarityPreset.chance);
    }

    /// <summary>
    /// A null bundle writes no file, non-bundle text fails to load, and a bundle holding only a
    /// clip and a setup has no prefab; each must log its error and add nothing.
    /// </summary>
    [Theory]
    [InlineData(null, "Empress angel bundle was not found next to the plugin DLL")]
    [InlineData("PK\u0003\u0004 not a bundle", "Empress angel bundle failed to load")]
    [InlineData(AssetBundle.Header + "\nAudioClip: Lonely Clip\nEnemySetup: Lonely Setup", "No enemy prefabs were discovered in the angel bundle. Assets: Lonely Clip, Lonely Setup")]
    public void ABadBundleLogsItsErrorAndRegistersNothing(string bundle, string error)
    {
        var count = Enemies.RegisteredEnemies.Count;

        var log = Load(bundle);

        // The match includes the level and source prefix exactly, with two spaces after Error.
        Assert.Contains("[Error  :Empress Weeping Angel] " + error, log);
        Assert.Equal(count, Enemies.RegisteredEnemies.Count);
    }

    private static string Load(string bundle)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        if (bundle != null)
        {
            File.WriteAllText(Path.Combine(folder, "angel"), bundle);
        }

        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // The DLL path is built inside the temp folder so the file named angel lies beside it.
            Host.LoadPlugin(Path.Combine(folder, "EmpressWeepingAngel.dll"));
        }
        finally
        {
            // Restoring Console and deleting the folder run in finally, so a throwing load still
            // cleans up while its exception reaches the test.
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }

        return log.ToString();
    }
}
