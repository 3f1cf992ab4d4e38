/*
 * Drives one spawned angel through time-stepped scenarios and checks its movement, targeting,
 * strike, scare and pose against a player at the origin. The constructor loads the plug-in, adds
 * the player, spawns the angel at Spawn and takes its child Animator. Each test turns the player
 * toward or away from the angel with Watch, advances time with Host.Run or RunUntil, and then
 * asserts on position, health, disabled state, animator triggers and bools, or GameDirector camera
 * strengths. World's Dispose destroys every behaviour's object and resets the multiplayer,
 * master-client and GameDirector statics after each test.
 */
using System;
using Belririx.Empress.WeepingAngel;
using Photon.Pun;
using UnityEngine;
using Xunit;

// Each test loads the plug-in, which registers the angel, and spawns it 8 units from one player.
public class AngelTests : World
{
    /// <summary>
    /// Eight units along z from the player, and compared exactly to prove the angel has not moved.
    /// </summary>
    private static readonly Vector3 Spawn = new(0f, 0f, 8f);

    private readonly PlayerAvatar player;

    private readonly EmpressAngelController angel;

    private readonly Animator animator;

    public AngelTests()
    {
        Host.LoadPlugin();
        player = Host.AddPlayer(Vector3.zero, 1);
        angel = Host.SpawnAngel(Spawn);
        animator = angel.GetComponentInChildren<Animator>();
    }

    private Vector3 Position => angel.transform.position;

    /// <summary>
    /// Looking away means facing the point mirrored through the player: with the player at the
    /// origin and the angel at (0,0,8), that point is (0,0,-8).
    /// </summary>
    private void Watch(bool watching) => Host.Face(player, watching ? Position : player.transform.position * 2f - Position);

    private void RunUntil(Func<bool> done)
    {
        // Steps at most 600 frames and stops early once done holds, so an angel that never gets
        // there fails the assertion instead of looping forever.
        for (var frame = 0; frame < 600 && !done(); frame++)
        {
            MonoBehaviour.RunFrame(Host.FrameTime);
        }

        Assert.True(done());
    }

    [Fact]
    public void ItWaitsHoldsWhileWatchedThenClosesInAndKills()
    {
        // Health starts at 325, above maxHealth 300, yet the strike must still bring it to zero or
        // below.
        player.playerHealth.maxHealth = 300;
        player.playerHealth.health = 325;
        Watch(false);
        // Unseen for 1.2 seconds it stays exactly at Spawn; 0.2 seconds more and it has moved
        // toward the player.
        Host.Run(1.2f);
        Assert.Equal(Spawn, Position);
        Host.Run(0.2f);
        Assert.True(Position.z < Spawn.z);

        // Once seen it freezes, and the held position must survive a further second watched plus
        // 0.1 seconds unseen.
        Watch(true);
        Host.Run(0.1f);
        var held = Position;
        Host.Run(1f);
        Watch(false);
        Host.Run(0.1f);
        Assert.Equal(held, Position);

        // Left unseen it ends within 2.1 units, disables the player and fires Attack exactly once.
        RunUntil(() => player.isDisabled);
        Assert.True(Vector3.Distance(Position, player.transform.position) <= 2.1f);
        Assert.True(player.playerHealth.health <= 0);
        Assert.Equal(1, animator.TriggerCount("Attack"));
    }

    [Fact]
    public void ASightingMakesItsTargetOverTheNearestPlayer()
    {
        var nearest = Host.AddPlayer(new Vector3(0f, 0f, 14f), 2);
        Host.Face(nearest, new Vector3(0f, 0f, 20f));
        Watch(false);
        // A sighting of the origin player must win over the second player, who is 6 units from the
        // angel against 8 and faces away.
        angel.enemy.Vision.onVisionTriggeredPlayer = player;
        angel.OnVision();
        RunUntil(() => player.isDisabled);
        Assert.False(nearest.isDisabled);
    }

    [Fact]
    public void ANoiseMovesItsRoamButBreaksNoStrike()
    {
        // With the only player disabled there is no target, so the noise at (6,0,8) must draw the
        // roam within 2 units of it.
        player.isDisabled = true;
        Host.Run(1.5f);
        var noise = new Vector3(6f, 0f, 8f);
        angel.enemy.StateInvestigate.onInvestigateTriggeredPosition = noise;
        angel.OnInvestigate();
        Host.Run(2f);
        Assert.True(Vector3.Distance(Position, noise) < 2f);

        // A noise after the strike begins must neither cancel it nor fire Attack a second time.
        player.isDisabled = false;
        Watch(false);
        RunUntil(() => animator.TriggerCount("Attack") == 1);
        angel.enemy.StateInvestigate.onInvestigateTriggeredPosition = Spawn;
        angel.OnInvestigate();
        RunUntil(() => player.isDisabled);
        Assert.Equal(1, animator.TriggerCount("Attack"));
    }

    [Fact]
    public void DeathAndDespawnStopIt()
    {
        Watch(false);
        Host.Run(1.5f);
        Assert.Same(player, angel.enemy.TargetPlayerAvatar);
        var parent = angel.GetComponentInParent<EnemyParent>();
        // Clearing Spawned must drop the target within 0.1 seconds and reset the view ID to -1.
        parent.Spawned = false;
        Host.Run(0.1f);
        Assert.Null(angel.enemy.TargetPlayerAvatar);
        Assert.Equal(-1, angel.enemy.TargetPlayerViewID);

        // Death must stop all motion even with Spawned restored and the player unseen.
        parent.Spawned = true;
        angel.enemy.Health.dead = true;
        angel.OnDeath();
        var stopped = Position;
        Host.Run(1f);
        Assert.Equal(stopped, Position);
    }

    [Fact]
    public void SeeingItWithinTenUnitsScaresOnceIn20Seconds()
    {
        // A first sighting at 8 units plays the first clip and sets impact and shake to 2.
        Watch(true);
        Host.Run(0.1f);
        Assert.True(angel.sightingSoundSource.isPlaying);
        Assert.Same(angel.sightingSounds[0], angel.sightingSoundSource.clip);
        Assert.Equal(2f, GameDirector.instance.CameraImpact.strength);
        Assert.Equal(2f, GameDirector.instance.CameraShake.strength);

        // A fresh GameDirector clears the recorded strengths so a later scare can be told apart.
        GameDirector.instance = new GameDirector();
        Watch(false);
        Host.Run(0.5f);
        Watch(true);
        Host.Run(1f);
        // Sightings within 20 seconds of the first, including this one from about 12 units away,
        // must not shake the camera.
        player.transform.position = new Vector3(0f, 0f, -4f);
        Watch(true);
        Host.Run(20f);
        Assert.Equal(0f, GameDirector.instance.CameraShake.strength);

        // Back at the origin 21.6 seconds after the first scare, a sighting scares again.
        player.transform.position = Vector3.zero;
        Host.Run(0.1f);
        Assert.Equal(2f, GameDirector.instance.CameraShake.strength);
    }

    [Fact]
    public void AStrikeFiresAttackOnceAndItCrouchesCloseWhenUnseen()
    {
        // IsClose is false early and true once Attack fires, and a further 0.1 seconds adds no
        // second Attack.
        Watch(false);
        Host.Run(0.1f);
        Assert.False(animator.GetBool("IsClose"));
        RunUntil(() => animator.TriggerCount("Attack") == 1);
        Assert.True(animator.GetBool("IsClose"));
        Host.Run(0.1f);
        Assert.Equal(1, animator.TriggerCount("Attack"));

        Watch(true);
        Host.Run(0.1f);
        Assert.False(animator.GetBool("IsClose"));
    }

    [Fact]
    public void TheModelStaysAtItsBasePoseWhileWatchedAndLungesWhileStriking()
    {
        // A renderer on the angel's own object poses that object, not the prefab's root.
        REPOLib.Modules.Enemies.RegisteredEnemies[^1].SpawnObjects[0].GetComponentInChildren<EmpressAngelController>().gameObject.AddComponent<MeshRenderer>();
        // The second angel is only checked for staying put; the pose checks use the first angel's
        // Animator.
        var statue = Host.SpawnAngel(Spawn);
        var model = animator.transform;
        Watch(true);
        Host.Run(2f);
        Assert.Equal(Spawn, statue.transform.position);
        Assert.Equal(Vector3.zero, model.localPosition);
        // Watched, the animator is paused and the model sits at zero local offset.
        Assert.Equal(0f, animator.speed);

        Watch(false);
        RunUntil(() => animator.TriggerCount("Attack") == 1);
        Host.Run(0.1f);
        // While striking, the animator runs at speed 1 and the model lunges more than 0.03 units
        // forward.
        Assert.Equal(1f, animator.speed);
        Assert.True(model.localPosition.z > 0.03f);
    }

    [Fact]
    public void OnlyTheMasterRunsTheBrainAndItsStrikeReachesTheOtherCopies()
    {
        // As a non-master multiplayer client, the angel must not move in two unseen seconds.
        GameManager.multiplayer = true;
        PhotonNetwork.IsMasterClient = false;
        Watch(false);
        Host.Run(2f);
        Assert.Equal(Spawn, Position);

        PhotonNetwork.IsMasterClient = true;
        var copy = UnityEngine.Object.Instantiate(REPOLib.Modules.Enemies.RegisteredEnemies[^1].SpawnObjects[0]).GetComponentInChildren<EmpressAngelController>();
        // Both share view ID 7, so the master's Attack must also appear on the copy's Animator.
        angel.photonView.ViewID = copy.photonView.ViewID = 7;
        RunUntil(() => animator.TriggerCount("Attack") == 1);
        Host.Run(0.05f);
        Assert.Equal(1, copy.GetComponentInChildren<Animator>().TriggerCount("Attack"));
    }
}
