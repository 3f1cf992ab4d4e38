// The host's part, as BepInEx and the game play it around the plug-in; the start and the tests use it.
using Belririx.Empress.WeepingAngel;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

public static class Host
{
    public const float FrameTime = 1f / 60f;

    // As BepInEx does: adds the plug-in to a new GameObject, which wakes it. The loader gives it
    // the path of its DLL, or the one named here.
    public static EmpressWeepingAngelPlugin LoadPlugin(string location = null)
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.SetActive(false);
        var plugin = manager.AddComponent<EmpressWeepingAngelPlugin>();
        plugin.Info.Location = location ?? plugin.Info.Location;
        manager.SetActive(true);
        return plugin;
    }

    public static PlayerAvatar AddPlayer(Vector3 position, int viewId)
    {
        var body = new GameObject("Player");
        var eyes = new GameObject("Vision");
        eyes.transform.parent = body.transform;
        eyes.transform.localPosition = Vector3.up * 1.5f;
        body.transform.position = position;
        var player = body.AddComponent<PlayerAvatar>();
        player.playerTransform = body.transform;
        player.photonView = body.AddComponent<PhotonView>();
        player.photonView.ViewID = viewId;
        player.playerHealth = body.AddComponent<PlayerHealth>();
        player.PlayerVisionTarget = eyes.AddComponent<PlayerVisionTarget>();
        player.PlayerVisionTarget.VisionTransform = eyes.transform;
        return player;
    }

    public static void AddLevelPoint(Vector3 position) => new GameObject("Level Point").AddComponent<LevelPoint>().transform.position = position;

    // As the game does: spawns the last registered enemy from its setup's spawn objects and fires
    // the spawn event that the prefab wires to the controller.
    public static EmpressAngelController SpawnAngel(Vector3 position)
    {
        var angel = Object.Instantiate(Enemies.RegisteredEnemies[^1].Setup.spawnObjects[0].Prefab);
        angel.transform.position = position;
        angel.GetComponent<EnemyParent>().Spawned = true;
        var controller = angel.GetComponentInChildren<EmpressAngelController>();
        controller.OnSpawn();
        return controller;
    }

    public static void Face(PlayerAvatar player, Vector3 point) =>
        player.transform.rotation = Quaternion.LookRotation(point - player.transform.position, Vector3.up);

    public static void Run(float seconds)
    {
        for (var frame = 0; frame < (int)System.Math.Round(seconds / FrameTime); frame++)
        {
            MonoBehaviour.RunFrame(FrameTime);
        }
    }
}
