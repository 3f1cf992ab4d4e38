/*
 * Runs a networked enemy that stops moving while a player watches it. When unwatched it chases and
 * strikes a player, and with no valid player it roams near level points. Only the authority,
 * either single player or the master client, runs the state machine in UpdateBehaviour. Every
 * client's Update then poses the visuals from its local state and from how far the body moved. The
 * public Handle methods reset state and timers from outside. Movement goes through the nav mesh
 * agent when there is one, otherwise straight through the motion anchor, and the rigidbody is told
 * to follow either way.
 */
using System.Linq;
using Belririx.Empress.WeepingAngel;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public sealed class EmpressAngelBrain : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Sleeping while inactive or dead, Spawning during the recovery wait, Holding while seen,
    /// stunned or frozen, Roaming with no target, and Pursuing or Striking against one.
    /// </summary>
    private enum EmpressState
    {
        Sleeping,
        Spawning,
        Holding,
        Roaming,
        Pursuing,
        Striking,
    }

    private const float SpawnRecoverDuration = 1.25f;
    /// <summary>
    /// Keeps the hold going this long after the last observed frame so short visibility gaps don't
    /// release it. The strike also reuses it as its follow override time.
    /// </summary>
    private const float HoldGraceDuration = 0.16f;
    private const float RoamSpeed = 3.2f;
    private const float RoamAcceleration = 14f;
    private const float HuntSpeed = 5.25f;
    private const float HuntAcceleration = 22f;
    private const float AttackDistance = 1.9f;
    /// <summary>
    /// The kill is only checked once the strike timer has fallen from 0.52 to 0.34, that is 0.18 s
    /// into the strike.
    /// </summary>
    private const float AttackResolveDelay = 0.18f;
    private const float AttackDuration = 0.52f;
    private const float RoamRefreshDelay = 3.4f;
    private const float RepathDelay = 0.2f;

    private Enemy enemy;
    private EnemyParent enemyParent;
    private EnemyNavMeshAgent navMeshAgent;
    private EnemyOnScreen onScreen;
    private EnemyHealth enemyHealth;
    private EnemyRigidbody enemyRigidbody;
    private EmpressAngelController controller;
    private EmpressState state;
    /// <summary>
    /// A countdown whose meaning depends on the state: the spawn wait, the time to the next roam
    /// refresh, or the time left in a strike.
    /// </summary>
    private float stateTimer;
    private float holdTimer;
    private float repathTimer;
    /// <summary>
    /// -1 means no target, and FindPlayerByViewId treats any id of 0 or less as none.
    /// </summary>
    private int targetViewId = -1;
    private Vector3 roamDestination;
    private EmpressAngelVisuals visuals;
    /// <summary>
    /// Last frame's body position, used to turn each frame's movement into the visuals' move
    /// amount.
    /// </summary>
    private Vector3 lastBodyPosition;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        enemyParent = GetComponentInParent<EnemyParent>();
        // Prefers the components cached on Enemy and falls back to lookups. Any of them can still
        // be null, which is why later code checks before use.
        navMeshAgent = enemy.HasNavMeshAgent ? enemy.NavMeshAgent : GetComponent<EnemyNavMeshAgent>();
        onScreen = enemy.HasOnScreen ? enemy.OnScreen : GetComponent<EnemyOnScreen>();
        enemyHealth = enemy.HasHealth ? enemy.Health : GetComponent<EnemyHealth>();
        enemyRigidbody = enemy.HasRigidbody ? enemy.Rigidbody : GetComponentInChildren<EnemyRigidbody>(true);
        controller = GetComponent<EmpressAngelController>();
        visuals = GetComponent<EmpressAngelVisuals>();

        ResetState(EmpressState.Sleeping, 0f);
    }

    public void HandleSpawn()
    {
        ResetState(EmpressState.Spawning, SpawnRecoverDuration);
        targetViewId = -1;
        // Roaming starts from the stopped body position, so the first roam check usually finds
        // itself within 1.8 m and picks a fresh destination.
        roamDestination = GetBodyPosition();
        SyncEnemyTarget(null);
        // A forced warp puts the agent on the body so both start from the same place.
        SyncNavAgentToBody(true);
        StopAgent(RepathDelay);
    }

    public void HandleVision(PlayerAvatar player)
    {
        if (player == null || player.isDisabled)
        {
            return;
        }

        targetViewId = player.photonView.ViewID;
        // Keeps at least 1.2 s on the current timer. In Spawning this can lengthen the spawn wait.
        stateTimer = Mathf.Max(stateTimer, 1.2f);

        // A strike in progress is never cut short by a fresh sighting, nor is the spawn wait.
        if (state != EmpressState.Striking && state != EmpressState.Spawning)
        {
            ResetState(EmpressState.Pursuing, stateTimer);
        }
    }

    public void HandleInvestigate(Vector3 position)
    {
        // Noises are ignored while a target is being chased or struck.
        if (state == EmpressState.Pursuing || state == EmpressState.Striking)
        {
            return;
        }

        // The position is snapped to ground and nav mesh before it becomes the roam destination.
        roamDestination = ProjectToNav(position);
        ResetState(EmpressState.Roaming, RoamRefreshDelay);
    }

    public void HandleDeath()
    {
        ResetState(EmpressState.Sleeping, 0f);
        StopAgent(0.5f);
    }

    public void HandleDespawn()
    {
        ResetState(EmpressState.Sleeping, 0f);
        targetViewId = -1;
        SyncEnemyTarget(null);
    }

    public void Update()
    {
        UpdateBehaviour();

        // The visuals are posed from the state every frame, whichever branch the behaviour took;
        // full hunting speed is a move amount of 1.
        var bodyPosition = GetBodyPosition();
        // Example: at 0.02 s per frame, full hunt speed covers 0.105 m, so moving at roam speed
        // (0.064 m) gives about 0.61. The visuals clamp the result to 0..1.
        var moveAmount = Time.deltaTime > 0f ? Vector3.Distance(bodyPosition, lastBodyPosition) / (HuntSpeed * Time.deltaTime) : 0f;
        visuals?.ApplyState(state == EmpressState.Holding, state == EmpressState.Striking, controller != null && controller.ShouldUseClosePose(), moveAmount);
        lastBodyPosition = bodyPosition;
    }

    private void UpdateBehaviour()
    {
        if (enemyParent == null || enemy == null)
        {
            return;
        }

        // Other clients skip the behaviour and only pose the visuals from whatever state they hold
        // locally.
        if (!HasAuthority())
        {
            return;
        }

        if (!IsActive())
        {
            // HandleDespawn sets Sleeping, so this runs once per deactivation and not every frame.
            if (state != EmpressState.Sleeping)
            {
                HandleDespawn();
            }

            return;
        }

        // HandleDeath runs on every frame the enemy is dead, keeping it asleep with the agent
        // stopped.
        if (enemyHealth != null && (enemyHealth.dead || enemyHealth.deadImpulse))
        {
            HandleDeath();
            return;
        }

        // While seen the hold is refilled to 0.16 s, and once unseen it drains. At 60 fps that is
        // about ten more held frames.
        if (IsObserved())
        {
            holdTimer = HoldGraceDuration;
        }
        else if (holdTimer > 0f)
        {
            holdTimer -= Time.deltaTime;
        }

        // Spawning is handled before the hold check, so being watched doesn't interrupt the spawn
        // wait. The agent is re-stopped each frame.
        if (state == EmpressState.Spawning)
        {
            stateTimer -= Time.deltaTime;
            StopAgent(0.1f);
            if (stateTimer <= 0f)
            {
                ResetState(EmpressState.Roaming, RoamRefreshDelay);
            }

            return;
        }

        // This comes before the strike branch, so a player looking mid-strike turns the state into
        // Holding and the strike is dropped.
        if (enemy.IsStunned() || enemy.FreezeTimer > 0f || holdTimer > 0f)
        {
            HoldPosition();
            return;
        }

        // ResolveTarget falls back to the nearest valid player anywhere, so roaming only runs when
        // no valid player is found.
        var target = ResolveTarget();
        if (state == EmpressState.Striking)
        {
            UpdateStrike(target);
            return;
        }

        if (target != null)
        {
            UpdatePursuit(target);
            return;
        }

        UpdateRoam();
    }

    private void UpdatePursuit(PlayerAvatar target)
    {
        SyncEnemyTarget(target);
        enemyParent.SpawnedTimerPause(3f);
        enemy.SetChaseTimer();

        var chasePoint = GetTargetNavPoint(target);
        var lookPoint = GetTargetLookPoint(target);
        var bodyPosition = GetBodyPosition();

        // Range is measured from the body to the target's nav point. At 1.9 m or closer the strike
        // begins in place of movement.
        if (Vector3.Distance(bodyPosition, chasePoint) <= AttackDistance)
        {
            BeginStrike(target);
            return;
        }

        // Refreshed every pursuit frame, so the 5 s only runs down in other states.
        ResetState(EmpressState.Pursuing, 5f);
        var travelPoint = GetTravelPoint(chasePoint);
        RotateMotionAnchor(lookPoint, 13f);
        DriveAgent(travelPoint, HuntSpeed, HuntAcceleration, 0.24f, 5f, 30f);

        // After the body has not moved for more than 2.5 s, the agent is warped back onto it and
        // the zeroed repath timer forces a new path on the next drive.
        if (enemyRigidbody != null && enemyRigidbody.notMovingTimer > 2.5f)
        {
            SyncNavAgentToBody(true);
            repathTimer = 0f;
        }
    }

    private void UpdateRoam()
    {
        SyncEnemyTarget(null);
        stateTimer -= Time.deltaTime;

        // The destination is refreshed when entering from another state, when 3.4 s have passed,
        // or once the body is within 1.8 m of it.
        if (state != EmpressState.Roaming || stateTimer <= 0f || Vector3.Distance(GetBodyPosition(), roamDestination) < 1.8f)
        {
            RefreshRoamDestination();
            ResetState(EmpressState.Roaming, RoamRefreshDelay);
        }

        RotateMotionAnchor(roamDestination, 9f);
        DriveAgent(roamDestination, RoamSpeed, RoamAcceleration, 0.22f, RoamSpeed, 18f);
    }

    private void BeginStrike(PlayerAvatar target)
    {
        ResetState(EmpressState.Striking, AttackDuration);
        SyncEnemyTarget(target);
        StopAgent(0.08f);
        // The controller starts the attack itself. This state only times it and decides the kill.
        controller?.TriggerAttackImpulse();
    }

    private void UpdateStrike(PlayerAvatar target)
    {
        stateTimer -= Time.deltaTime;

        // A lost or disabled target ends the strike and falls back to roaming.
        if (target == null || target.isDisabled)
        {
            ResetState(EmpressState.Roaming, 0.25f);
            return;
        }

        var strikePoint = GetTargetNavPoint(target);
        var lookPoint = GetTargetLookPoint(target);
        RotateMotionAnchor(lookPoint, 18f);
        if (enemyRigidbody != null)
        {
            // The body is told to follow the anchor, which is moved directly below rather than by
            // the agent.
            enemyRigidbody.OverrideFollowPosition(HoldGraceDuration, 8f, 40f);
            enemyRigidbody.OverrideFollowRotation(HoldGraceDuration, 8f);
        }

        var anchor = GetMotionAnchor();
        var toTarget = strikePoint - anchor.position;
        // Skips moving when within 0.1 m, where normalizing the direction would be unstable.
        if (toTarget.sqrMagnitude > 0.01f)
        {
            // Lunges at 8 m/s toward a point 0.35 m short of the target, not into it.
            anchor.position = Vector3.MoveTowards(anchor.position, strikePoint - toTarget.normalized * 0.35f, 8f * Time.deltaTime);
        }

        // Example: the timer starts at 0.52, so the check opens at 0.34, and the body must then be
        // within 2.1 m of the strike point.
        if (stateTimer <= AttackDuration - AttackResolveDelay && Vector3.Distance(GetBodyPosition(), strikePoint) <= AttackDistance + 0.2f)
        {
            KillTarget(target);
            ResetState(EmpressState.Roaming, 0.4f);
            return;
        }

        if (stateTimer <= 0f)
        {
            // A missed strike goes back to pursuit, and UpdatePursuit may strike again at once if
            // the target is still in range.
            ResetState(EmpressState.Pursuing, 0.65f);
        }
    }

    private void HoldPosition()
    {
        // The remaining timer is kept, with at least 0.1 s.
        ResetState(EmpressState.Holding, Mathf.Max(stateTimer, 0.1f));
        StopAgent(0.15f);
        // No forced warp: the agent is only moved if it has drifted more than 0.75 m from the
        // body.
        SyncNavAgentToBody(false);
    }

    /// <summary>
    /// Moves toward point at the given speed, through the agent when present, otherwise by stepping
    /// the anchor. The follow values set how the rigidbody chases the motion anchor.
    /// </summary>
    private void DriveAgent(
        Vector3 point,
        float speed,
        float acceleration,
        float followTime,
        float followSpeed,
        float followLerp)
    {
        if (navMeshAgent != null)
        {
            navMeshAgent.Enable();
            navMeshAgent.Stop(0f);
            SyncNavAgentToBody(false);
            navMeshAgent.UpdateAgent(speed, acceleration);

            repathTimer -= Time.deltaTime;
            // Repaths every 0.2 s, or right away when the requested point is more than 1 m from
            // the current destination.
            if (repathTimer <= 0f || Vector3.Distance(navMeshAgent.GetDestination(), point) > 1f)
            {
                navMeshAgent.SetDestination(point);
                repathTimer = RepathDelay;
            }
        }
        else
        {
            // Without an agent the anchor moves in a straight line, ignoring the nav mesh.
            var anchor = GetMotionAnchor();
            anchor.position = Vector3.MoveTowards(anchor.position, point, speed * Time.deltaTime);
        }

        if (enemyRigidbody != null)
        {
            enemyRigidbody.OverrideFollowPosition(followTime, followSpeed, followLerp);
            enemyRigidbody.OverrideFollowRotation(followTime, followSpeed);
        }
    }

    private void StopAgent(float time)
    {
        if (navMeshAgent != null)
        {
            navMeshAgent.Stop(time);
        }
    }

    private void SyncNavAgentToBody(bool forceWarp)
    {
        if (navMeshAgent == null)
        {
            return;
        }

        var bodyPosition = GetBodyPosition();
        if (forceWarp || Vector3.Distance(navMeshAgent.transform.position, bodyPosition) > 0.75f)
        {
            navMeshAgent.Warp(bodyPosition, true);
        }
    }

    private void RotateMotionAnchor(Vector3 point, float speed)
    {
        var anchor = GetMotionAnchor();
        var direction = point - anchor.position;
        // Flattened so only yaw changes, and within about 3 cm no turn is made.
        direction.y = 0f;
        if (direction.sqrMagnitude <= 0.001f)
        {
            return;
        }

        var targetRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        // The blend fraction is speed times frame time. At 60 fps and speed 13 the anchor closes
        // about 22% of the remaining angle each frame.
        anchor.rotation = Quaternion.Slerp(anchor.rotation, targetRotation, speed * Time.deltaTime);
    }

    private void RefreshRoamDestination()
    {
        // Roaming centers on the nearest valid player, or on the body when there is none.
        var nearestPlayer = FindNearestPlayer();
        var origin = nearestPlayer != null ? nearestPlayer.playerTransform.position : GetBodyPosition();

        var levelPoint = SemiFunc.LevelPointGet(origin, 5f, RoamAcceleration);
        if (!levelPoint)
        {
            // The first level point query failed, so it is retried with the wider arguments before
            // giving up.
            levelPoint = SemiFunc.LevelPointGet(origin, 0f, 999f);
        }

        if (levelPoint != null)
        {
            // Scatters the point by up to 3 m in any direction, then projects it back onto ground
            // and nav mesh.
            roamDestination = ProjectToNav(levelPoint.transform.position + Random.insideUnitSphere * 3f);
            return;
        }

        roamDestination = ProjectToNav(origin);
    }

    private Vector3 GetTravelPoint(Vector3 chasePoint)
    {
        // Within 6 m it heads straight for the target, and farther out toward a level point ahead
        // of it.
        if (Vector3.Distance(GetBodyPosition(), chasePoint) <= 6f)
        {
            return chasePoint;
        }

        var levelPoint = enemy.GetLevelPointAhead(chasePoint);
        if (levelPoint != null)
        {
            return ProjectToNav(levelPoint.transform.position);
        }

        return chasePoint;
    }

    private void KillTarget(PlayerAvatar target)
    {
        if (target.isDisabled || target.playerHealth == null)
        {
            return;
        }

        // Example: max health 100 gives 150 damage, and 200 gives 225, so the hit always exceeds
        // max health.
        var damage = Mathf.Max(target.playerHealth.maxHealth + 25, 150);
        target.playerHealth.HurtOther(damage, target.transform.position, false, -1, false);
        enemyParent.SpawnedTimerPause(2f);
    }

    private PlayerAvatar ResolveTarget()
    {
        // The current target is kept while it stays valid. Otherwise the nearest valid player is
        // taken and its id recorded, or -1 if there is none.
        var existing = FindPlayerByViewId(targetViewId);
        if (IsValidTarget(existing))
        {
            return existing;
        }

        var nearest = FindNearestPlayer();
        targetViewId = nearest != null ? nearest.photonView.ViewID : -1;
        return nearest;
    }

    private PlayerAvatar FindNearestPlayer()
    {
        PlayerAvatar best = null;
        var bestDistance = float.MaxValue;
        var bodyPosition = GetBodyPosition();

        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!IsValidTarget(player))
            {
                continue;
            }

            // Distance to the player's nav point, the same point used for chasing.
            var distance = Vector3.Distance(bodyPosition, GetTargetNavPoint(player));
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = player;
            }
        }

        return best;
    }

    private PlayerAvatar FindPlayerByViewId(int viewId)
    {
        if (viewId <= 0)
        {
            return null;
        }

        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player != null && player.photonView != null && player.photonView.ViewID == viewId)
            {
                return player;
            }
        }

        return null;
    }

    private static bool IsValidTarget(PlayerAvatar player)
    {
        return player != null
            && !player.isDisabled
            && player.photonView != null
            && player.playerHealth != null
            && player.playerTransform != null;
    }

    private bool IsObserved()
    {
        // The on-screen component decides when present. Otherwise each player's view cone and line
        // of sight is tested.
        if (onScreen != null)
        {
            return onScreen.OnScreenAny && !onScreen.CulledAny;
        }

        const float observationDistance = 28f;
        // A dot product of 0.55 is roughly 57 degrees either side of the player's forward
        // direction.
        const float observationAngle = 0.55f;

        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!IsValidTarget(player))
            {
                continue;
            }

            var visionTransform = player.PlayerVisionTarget != null ? player.PlayerVisionTarget.VisionTransform : player.transform;
            // Measured to this object's transform, not to the rigidbody body.
            var toAngel = transform.position - visionTransform.position;
            var distance = toAngel.magnitude;
            if (distance > observationDistance || distance <= 0.01f)
            {
                continue;
            }

            if (Vector3.Dot(visionTransform.forward, toAngel.normalized) < observationAngle)
            {
                continue;
            }

            // Counts as seen when the ray reaches the angel unblocked, or when the first thing it
            // hits is part of the angel.
            if (!Physics.Raycast(visionTransform.position, toAngel.normalized, out var hit, distance, enemy.VisionMask, QueryTriggerInteraction.Ignore) || hit.transform.IsChildOf(transform))
            {
                return true;
            }
        }

        return false;
    }

    private Vector3 GetTargetNavPoint(PlayerAvatar player)
    {
        // Uses the player's last nav mesh position only if it was updated within 0.4 s.
        var point = player.LastNavMeshPositionTimer <= 0.4f ? player.LastNavmeshPosition : player.transform.position;
        return ProjectToNav(point);
    }

    private Vector3 GetTargetLookPoint(PlayerAvatar player)
    {
        if (player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null)
        {
            return player.PlayerVisionTarget.VisionTransform.position;
        }

        // Falls back to 1.1 m above the player's origin when there is no vision transform.
        return player.transform.position + Vector3.up * 1.1f;
    }

    private Vector3 ProjectToNav(Vector3 point)
    {
        // Casts from 1 m above the point down 4 m, so it finds ground up to 3 m below the point.
        if (Physics.Raycast(point + Vector3.up, Vector3.down, out var hit, 4f, LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision"), QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
        }

        // Snaps to nav mesh within 3 m, otherwise keeps the ground point or the raw point.
        if (NavMesh.SamplePosition(point, out var navHit, 3f, NavMesh.AllAreas))
        {
            return navHit.position;
        }

        return point;
    }

    private void SyncEnemyTarget(PlayerAvatar target)
    {
        enemy.TargetPlayerAvatar = target;
        enemy.TargetPlayerViewID = target != null && target.photonView != null ? target.photonView.ViewID : -1;
    }

    /// <summary>
    /// The body is the rigidbody's transform, and it follows the motion anchor.
    /// </summary>
    private Vector3 GetBodyPosition()
        => enemyRigidbody != null ? enemyRigidbody.transform.position : transform.position;

    /// <summary>
    /// The motion anchor is what movement and rotation are applied to. The rigidbody is then made
    /// to follow it.
    /// </summary>
    private Transform GetMotionAnchor()
        => enemyRigidbody != null && enemyRigidbody.followTarget != null ? enemyRigidbody.followTarget : transform;

    private bool HasAuthority()
        => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;

    private bool IsActive()
        => enemyParent.Spawned && enemyParent.EnableObject != null && enemyParent.EnableObject.activeInHierarchy;

    /// <summary>
    /// Only state and stateTimer change. The hold and repath timers are left alone.
    /// </summary>
    private void ResetState(EmpressState nextState, float timer)
    {
        state = nextState;
        stateTimer = timer;
    }
}
