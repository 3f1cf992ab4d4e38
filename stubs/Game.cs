// Stand-in for the host game, which can't be had here: its enemy parts, players, level points and
// helpers, plain and doing only what the plug-in runs through. Players see along their vision
// transform's forward, in a cone of 60 degrees either side; the first player is this client's own.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;

    public PlayerAvatar TargetPlayerAvatar;

    public int TargetPlayerViewID = -1;

    public float FreezeTimer;

    public LayerMask VisionMask;

    public EnemyNavMeshAgent NavMeshAgent => GetComponent<EnemyNavMeshAgent>();

    public bool HasNavMeshAgent => NavMeshAgent;

    public EnemyOnScreen OnScreen => GetComponent<EnemyOnScreen>();

    public bool HasOnScreen => OnScreen;

    public EnemyHealth Health => GetComponent<EnemyHealth>();

    public bool HasHealth => Health;

    public EnemyRigidbody Rigidbody => GetComponent<EnemyRigidbody>();

    public bool HasRigidbody => Rigidbody;

    public EnemyPlayerDistance PlayerDistance => GetComponent<EnemyPlayerDistance>();

    public bool HasPlayerDistance => PlayerDistance;

    public EnemyVision Vision => GetComponent<EnemyVision>();

    public bool HasVision => Vision;

    public EnemyStateInvestigate StateInvestigate => GetComponent<EnemyStateInvestigate>();

    public bool HasStateInvestigate => StateInvestigate;

    public bool IsStunned() => false;

    public void SetChaseTimer()
    {
    }

    // The level point nearest the enemy among those nearer the target than the enemy is.
    public LevelPoint GetLevelPointAhead(Vector3 targetPosition) => FindObjectsOfType<LevelPoint>()
        .Where(point => Vector3.Distance(point.transform.position, targetPosition) < Vector3.Distance(transform.position, targetPosition))
        .OrderBy(point => Vector3.Distance(point.transform.position, transform.position)).FirstOrDefault();
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;

    public bool Spawned;

    public GameObject EnableObject => transform.childCount > 0 ? transform.GetChild(0).gameObject : null;

    public void SpawnedTimerPause(float time)
    {
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    public Transform[] points = System.Array.Empty<Transform>();

    public float maxDistance;

    public float paddingWidth;

    public float paddingHeight;

    public bool OnScreenAny => SemiFunc.PlayerGetList().Any(Sees);

    public bool OnScreenLocal => SemiFunc.PlayerGetList().Take(1).Any(Sees);

    public bool CulledAny => false;

    private bool Sees(PlayerAvatar player) => !player.isDisabled && points.Any(point =>
    {
        var eyes = player.PlayerVisionTarget.VisionTransform;
        var toPoint = point.position - eyes.position;
        return toPoint.magnitude <= maxDistance && Vector3.Dot(eyes.forward, toPoint.normalized) >= 0.5f;
    });
}

public class EnemyPlayerDistance : MonoBehaviour
{
    public float PlayerDistanceClosest => SemiFunc.PlayerGetList().Where(player => !player.isDisabled).Select(DistanceTo).DefaultIfEmpty(999f).Min();

    public float PlayerDistanceLocal => SemiFunc.PlayerGetList().Select(DistanceTo).DefaultIfEmpty(999f).First();

    private float DistanceTo(PlayerAvatar player) => Vector3.Distance(transform.position, player.transform.position);
}

// Moves its transform straight to the destination at the speed last given, except while stopped.
public class EnemyNavMeshAgent : MonoBehaviour
{
    private Vector3 destination;

    private float speed;

    private float stopTimer;

    public void Enable() => enabled = true;

    public void Stop(float time) => stopTimer = time;

    public void UpdateAgent(float speed, float acceleration) => this.speed = speed;

    public Vector3 GetDestination() => destination;

    public void SetDestination(Vector3 position) => destination = position;

    public void Warp(Vector3 position, bool keepVelocity) => transform.position = position;

    private void Update()
    {
        stopTimer -= Time.deltaTime;
        if (stopTimer <= 0f)
        {
            transform.position = Vector3.MoveTowards(transform.position, destination, speed * Time.deltaTime);
        }
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Transform followTarget;

    public float notMovingTimer;

    private Vector3 lastPosition;

    public void OverrideFollowPosition(float time, float speed, float lerp)
    {
    }

    public void OverrideFollowRotation(float time, float speed)
    {
    }

    private void Update()
    {
        transform.position = (followTarget ? followTarget : transform).position;
        notMovingTimer = Vector3.Distance(transform.position, lastPosition) < 0.01f ? notMovingTimer + Time.deltaTime : 0f;
        lastPosition = transform.position;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public bool dead;

    public bool deadImpulse;
}

public class EnemyVision : MonoBehaviour
{
    public PlayerAvatar onVisionTriggeredPlayer;
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Vector3 onInvestigateTriggeredPosition;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();

    public RarityPreset rarityPreset;

    public bool levelsCompletedCondition;

    public int levelsCompletedMin;

    public int levelsCompletedMax;

    public int runsPlayed;
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isDisabled;

    public PhotonView photonView;

    public Transform playerTransform;

    public PlayerHealth playerHealth;

    public PlayerVisionTarget PlayerVisionTarget;

    public float LastNavMeshPositionTimer;

    public Vector3 LastNavmeshPosition => transform.position;
}

public class PlayerHealth : MonoBehaviour
{
    public int maxHealth = 100;

    public int health = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByEnemy)
    {
        health -= damage;
        if (health <= 0)
        {
            GetComponent<PlayerAvatar>().isDisabled = true;
        }
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class LevelPoint : MonoBehaviour
{
}

public static class SemiFunc
{
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var points = Object.FindObjectsOfType<LevelPoint>().Where(point =>
            Vector3.Distance(point.transform.position, position) is var distance && distance >= minDistance && distance <= maxDistance).ToArray();
        return points.Length == 0 ? null : points[Random.Range(0, points.Length)];
    }
}

public class CameraShake
{
    public float strength;

    public float time;

    public void Shake(float strength, float time)
    {
        this.strength = strength;
        this.time = time;
    }
}

public class GameDirector
{
    public static GameDirector instance = new();

    public CameraShake CameraImpact = new();

    public CameraShake CameraShake = new();
}

public static class GameManager
{
    public static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}
