/*
 * Loads an asset bundle named "angel" from the plugin DLL's folder and registers an enemy with
 * REPOLib. It keeps only the bundle prefabs that carry EnemyParent, Enemy and PhotonView
 * components. Each of these gets a new name, on-screen visibility points and added brain and
 * visuals components. It then writes a cloned or fallback EnemySetup and those prefabs into the
 * private fields of an EnemyContent. At runtime, EmpressAngelController tracks the target player,
 * plays a sighting sound and passes enemy events to EmpressAngelBrain. EmpressAngelAnimator polls
 * the controller every frame for a one-shot attack impulse and a close-pose flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Belririx.Empress.WeepingAngel;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class EmpressWeepingAngelPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "Belririx.EmpressWeepingAngel";

    public const string PluginName = "Empress Weeping Angel";

    public const string PluginVersion = "1.1.1";

    /// <summary>
    /// Set in Awake; reading Log before Awake runs dereferences a null Instance and throws.
    /// </summary>
    internal static EmpressWeepingAngelPlugin Instance { get; private set; } = null!;

    internal static ManualLogSource Log => Instance.Logger;

    private void Awake()
    {
        Instance = this;
        // The object is made a root first, because Unity's DontDestroyOnLoad only applies to root
        // objects.
        base.transform.parent = null;
        base.gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(base.gameObject);
        // Registration runs once, during Awake, so the enemy is known to REPOLib before any level
        // loads.
        RegisterEmpressAngel();
    }

    private void RegisterEmpressAngel()
    {
        // If the plugin location has no directory, the empty fallback makes the path the bare
        // relative name "angel".
        string bundlePath = Path.Combine(Path.GetDirectoryName(base.Info.Location) ?? string.Empty, "angel");
        if (!File.Exists(bundlePath))
        {
            base.Logger.LogError("Empress angel bundle was not found next to the plugin DLL.");
            return;
        }

        this.loadedBundle = AssetBundle.LoadFromFile(bundlePath);
        if (this.loadedBundle == null)
        {
            base.Logger.LogError("Empress angel bundle failed to load.");
            return;
        }

        this.loadedBundle.hideFlags = HideFlags.HideAndDontSave;
        EnemySetup[] bundleSetups = this.loadedBundle.LoadAllAssets<EnemySetup>();
        GameObject[] bundlePrefabs = this.loadedBundle.LoadAllAssets<GameObject>();
        base.Logger.LogInfo($"Empress bundle loaded with {bundleSetups.Length} enemy setups and {bundlePrefabs.Length} prefabs.");
        // Setups are loaded only as templates; the spawnable prefabs are the filtered GameObjects.
        List<GameObject> enemyPrefabs = bundlePrefabs.Where(IsEnemyPrefab).ToList();
        if (enemyPrefabs.Count == 0)
        {
            // All asset names are logged so a bundle with the wrong contents can be diagnosed from
            // the log alone.
            string assetNames = string.Join(", ", this.loadedBundle.GetAllAssetNames());
            base.Logger.LogError("No enemy prefabs were discovered in the angel bundle. Assets: " + assetNames);
            return;
        }

        for (int i = 0; i < enemyPrefabs.Count; i++)
        {
            // The index only drives naming: the first prefab becomes "EmpressAngelPrefab" and the
            // second "EmpressAngelPrefab2".
            PrepareEnemyPrefab(enemyPrefabs[i], i);
        }

        this.runtimeSetup = this.BuildRuntimeSetup(bundleSetups);
        this.runtimeSetup.hideFlags = HideFlags.HideAndDontSave;
        this.runtimeSetup.name = "Enemy - Empress Angel";
        // The setup's own spawn list is emptied; the prefabs reach the game through the
        // EnemyContent's spawn objects field instead.
        this.runtimeSetup.spawnObjects = new List<PrefabRef>();
        this.enemyContent = ScriptableObject.CreateInstance<EnemyContent>();
        this.enemyContent.hideFlags = HideFlags.HideAndDontSave;
        this.enemyContent.name = "EnemyContentEmpressAngel";
        // EnemyContent's setup and spawn list are private, so they are written through the
        // reflected fields declared below.
        SetupField.SetValue(this.enemyContent, this.runtimeSetup);
        SpawnObjectsField.SetValue(this.enemyContent, enemyPrefabs);
        Enemies.RegisterEnemy(this.enemyContent);
        base.Logger.LogInfo($"Empress angel registered with {enemyPrefabs.Count} spawn object(s).");
    }

    /// <summary>
    /// All three components must be present somewhere in the hierarchy, inactive children included,
    /// for a prefab to count as an enemy.
    /// </summary>
    private static bool IsEnemyPrefab(GameObject prefab)
    {
        if (prefab == null)
        {
            return false;
        }

        EnemyParent enemyParent = prefab.GetComponentInChildren<EnemyParent>(true);
        Enemy enemy = prefab.GetComponentInChildren<Enemy>(true);
        PhotonView photonView = prefab.GetComponentInChildren<PhotonView>(true);
        return enemyParent != null && enemy != null && photonView != null;
    }

    /// <summary>
    /// Uses the first non-null bundle setup as a template, or a fallback when there is none.
    /// Instantiate clones it, so the bundle asset itself is not modified. A missing rarity preset
    /// is then filled in with chance 14.
    /// </summary>
    private EnemySetup BuildRuntimeSetup(IReadOnlyList<EnemySetup> bundleSetups)
    {
        EnemySetup template = bundleSetups.FirstOrDefault(bundleSetup => bundleSetup != null) ?? CreateFallbackSetup();
        EnemySetup setup = (template == null) ? CreateFallbackSetup() : UnityEngine.Object.Instantiate(template);
        if (setup.rarityPreset == null)
        {
            RarityPreset rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
            rarityPreset.hideFlags = HideFlags.HideAndDontSave;
            rarityPreset.name = "Rarity - Empress Angel";
            rarityPreset.chance = 14f;
            setup.rarityPreset = rarityPreset;
        }

        return setup;
    }

    /// <summary>
    /// Builds a setup with no levels-completed condition, a 0–10 level range, zero runs played, and
    /// a rarity preset of chance 14.
    /// </summary>
    private static EnemySetup CreateFallbackSetup()
    {
        EnemySetup enemySetup = ScriptableObject.CreateInstance<EnemySetup>();
        enemySetup.hideFlags = HideFlags.HideAndDontSave;
        enemySetup.levelsCompletedCondition = false;
        enemySetup.levelsCompletedMin = 0;
        enemySetup.levelsCompletedMax = 10;
        enemySetup.runsPlayed = 0;
        RarityPreset rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        rarityPreset.hideFlags = HideFlags.HideAndDontSave;
        rarityPreset.name = "Rarity - Empress Angel";
        rarityPreset.chance = 14f;
        enemySetup.rarityPreset = rarityPreset;
        return enemySetup;
    }

    private void PrepareEnemyPrefab(GameObject prefab, int index)
    {
        // Only an Enemy component is needed past this point; if there is none, the prefab is
        // renamed and named as an enemy but gets no on-screen or behaviour setup.
        prefab.hideFlags = HideFlags.HideAndDontSave;
        prefab.name = (index == 0) ? "EmpressAngelPrefab" : $"EmpressAngelPrefab{index + 1}";
        EnemyParent enemyParent = prefab.GetComponentInChildren<EnemyParent>(true);
        Enemy enemy = prefab.GetComponentInChildren<Enemy>(true);
        if (enemyParent != null)
        {
            enemyParent.enemyName = "Empress Angel";
        }

        if (enemy == null)
        {
            return;
        }

        // An existing EnemyOnScreen is reused, and one is added only if none is found.
        EnemyOnScreen enemyOnScreen = enemy.GetComponent<EnemyOnScreen>() ?? enemy.gameObject.AddComponent<EnemyOnScreen>();
        Transform center = (enemy.CenterTransform != null) ? enemy.CenterTransform : enemy.transform;
        Transform head = FindHeadPoint(center);
        // The head counts only when it differs from the center, because FindHeadPoint returns its
        // origin when nothing qualifies.
        enemyOnScreen.points = (head != null && head != center) ? new Transform[]
        {
            center,
            head
        } : new Transform[]
        {
            center
        };
        // The distance is raised to at least 28, and an existing larger value is kept.
        enemyOnScreen.maxDistance = Mathf.Max(enemyOnScreen.maxDistance, 28f);
        // Non-positive padding becomes 0.08, and positive padding is capped at 0.08. For example,
        // 0.2 becomes 0.08, 0.05 stays 0.05, and 0 becomes 0.08.
        enemyOnScreen.paddingWidth = Mathf.Min((enemyOnScreen.paddingWidth <= 0f) ? 0.08f : enemyOnScreen.paddingWidth, 0.08f);
        enemyOnScreen.paddingHeight = Mathf.Min((enemyOnScreen.paddingHeight <= 0f) ? 0.08f : enemyOnScreen.paddingHeight, 0.08f);
        // Both components are added only when the brain is absent, so the visuals check depends on
        // the brain's presence.
        if (enemy.gameObject.GetComponent<EmpressAngelBrain>() == null)
        {
            enemy.gameObject.AddComponent<EmpressAngelBrain>().hideFlags = HideFlags.HideAndDontSave;
            enemy.gameObject.AddComponent<EmpressAngelVisuals>().hideFlags = HideFlags.HideAndDontSave;
        }
    }

    /// <summary>
    /// GetComponentsInChildren includes the origin itself. A name match therefore wins first, even
    /// on the origin: "Neck_Bone" lowercases to "neck_bone", which contains "neck". Otherwise the
    /// transform with the highest world y wins, and ties keep the earlier one.
    /// </summary>
    private static Transform? FindHeadPoint(Transform? origin)
    {
        string[] headTokens = new string[]
        {
            "head",
            "neck",
            "face",
            "eye"
        };
        Transform[] candidates = origin.GetComponentsInChildren<Transform>(true);
        foreach (Transform candidate in candidates)
        {
            string lowerName = candidate.name.ToLowerInvariant();
            if (headTokens.Any(lowerName.Contains))
            {
                return candidate;
            }
        }

        // If no child sits higher than the origin, the origin is returned, and the caller reads
        // that as "no head found".
        Transform result = origin;
        foreach (Transform candidate in candidates)
        {
            if (candidate.position.y > result.position.y)
            {
                result = candidate;
            }
        }

        return result;
    }

    private static readonly FieldInfo SetupField = AccessTools.Field(typeof(EnemyContent), "_setup");

    private static readonly FieldInfo SpawnObjectsField = AccessTools.Field(typeof(EnemyContent), "_spawnObjects");

    /// <summary>
    /// These references are held by the plugin for its whole lifetime, along with the objects
    /// registered with REPOLib.
    /// </summary>
    private AssetBundle? loadedBundle;

    private EnemyContent? enemyContent;

    private EnemySetup? runtimeSetup;
}

namespace Belririx.Empress.WeepingAngel
{
    public sealed class EmpressAngelAnimator : MonoBehaviour
    {
        public EmpressAngelController controller;

        public Animator animator;

        private void Awake()
        {
            this.animator = base.GetComponent<Animator>();
            // Keeping state on disable stops the animator from resetting its pose when the object
            // is toggled off.
            if (this.animator != null) this.animator.keepAnimatorStateOnDisable = true;
            if (this.controller is null)
            {
                this.controller = base.GetComponentInParent<EmpressAngelController>();
            }
        }

        private void Update()
        {
            // Missing references are looked up again, and the rest of that frame is skipped;
            // animation resumes on the next Update after both resolve.
            if (this.controller == null)
            {
                this.controller = base.GetComponentInParent<EmpressAngelController>();
                return;
            }

            if (this.animator == null)
            {
                this.animator = base.GetComponent<Animator>();
                return;
            }

            // Consuming clears the flag, so each impulse fires the Attack trigger exactly once.
            if (this.controller.ConsumeAttackImpulse())
            {
                this.animator.SetTrigger("Attack");
            }

            this.animator.SetBool("IsClose", this.controller.ShouldUseClosePose());
        }
    }
}

namespace Belririx.Empress.WeepingAngel
{
    public sealed class EmpressAngelController : MonoBehaviour
    {
        public Vector3 agentDestination = Vector3.zero;

        public Vector3 targetPosition = Vector3.zero;

        public AudioClip[] sightingSounds = Array.Empty<AudioClip>();

        /// <summary>
        /// angelCloseThreshold is the distance below which ShouldUseClosePose can report true.
        /// </summary>
        public float angelFindDistance = 400f;

        public float angelCloseThreshold = 4f;

        public PhotonView photonView;

        public Enemy enemy;

        public State currentState;

        public bool attackImpulse;

        public float stateTimer;

        public PlayerAvatar targetPlayer = null!;

        public float sightingTimer;

        public AudioSource sightingSoundSource = null!;

        private EmpressAngelBrain brain = null!;

        private void Awake()
        {
            photonView = GetComponent<PhotonView>();
            enemy = GetComponent<Enemy>();
            brain = GetComponent<EmpressAngelBrain>() ?? gameObject.AddComponent<EmpressAngelBrain>();
            brain.hideFlags = HideFlags.HideAndDontSave;
            if (sightingSoundSource == null)
            {
                sightingSoundSource = GetComponentsInChildren<AudioSource>(true).FirstOrDefault();
            }
        }

        private void Update()
        {
            // Overwritten every frame, so a value set by TargetPlayerRPC lasts only until the next
            // Update while an Enemy is present.
            targetPlayer = ((enemy != null) ? enemy.TargetPlayerAvatar : null);
            if (sightingTimer > 0f)
            {
                sightingTimer -= Time.deltaTime;
            }

            // Plays only when the local player has the angel on screen within 10 units and the
            // cooldown has run out.
            if (enemy != null && sightingTimer <= 0f && sightingSoundSource != null && this.sightingSounds != null && this.sightingSounds.Length != 0 && enemy.HasOnScreen && enemy.OnScreen.OnScreenLocal && enemy.HasPlayerDistance && enemy.PlayerDistance.PlayerDistanceLocal <= 10f)
            {
                PlaySightingAudio();
            }
        }

        public void PlaySightingAudio()
        {
            if (sightingSoundSource == null || this.sightingSounds == null || this.sightingSounds.Length == 0)
            {
                return;
            }

            // The upper bound of the integer Random.Range is exclusive, so any index into the
            // array can be chosen.
            AudioClip audioClip = this.sightingSounds[UnityEngine.Random.Range(0, this.sightingSounds.Length)];
            if (audioClip == null)
            {
                // A null clip returns before the cooldown is set, so another attempt can happen on
                // the very next frame.
                return;
            }

            sightingSoundSource.clip = audioClip;
            sightingSoundSource.Play();
            GameDirector.instance.CameraImpact.Shake(2f, 0.1f);
            GameDirector.instance.CameraShake.Shake(2f, 1f);
            // Starts a 20-second cooldown that Update counts down.
            sightingTimer = 20f;
        }

        /// <summary>
        /// Sets the flag locally and, in multiplayer, sends AttackImpulseRPC so each other client's
        /// animator consumes its own copy.
        /// </summary>
        public void TriggerAttackImpulse()
        {
            attackImpulse = true;
            if (GameManager.Multiplayer())
            {
                photonView.RPC("AttackImpulseRPC", RpcTarget.Others);
            }
        }

        public bool ConsumeAttackImpulse()
        {
            if (!attackImpulse)
            {
                return false;
            }

            attackImpulse = false;
            return true;
        }

        /// <summary>
        /// True only when no player sees the angel on screen (or it has no on-screen component) and
        /// the closest player is within the threshold. At the default 4, an unseen angel with a
        /// player 3.5 away gives true; the same distance while seen gives false.
        /// </summary>
        public bool ShouldUseClosePose()
        {
            if (enemy != null && (!enemy.HasOnScreen || !enemy.OnScreen.OnScreenAny) && enemy.HasPlayerDistance)
            {
                return enemy.PlayerDistance.PlayerDistanceClosest <= angelCloseThreshold;
            }

            return false;
        }

        [PunRPC]
        public void AttackImpulseRPC()
        {
            attackImpulse = true;
        }

        public void UpdateState(State state)
        {
            currentState = state;
        }

        [PunRPC]
        public void UpdateStateRPC(State state)
        {
            currentState = state;
        }

        [PunRPC]
        public void TargetPlayerRPC(int playerId)
        {
            // Matches the player by Photon view ID; when no player matches, the target becomes
            // null.
            targetPlayer = SemiFunc.PlayerGetList().FirstOrDefault(player => player != null && player.photonView != null && player.photonView.ViewID == playerId);
        }

        public void OnSpawn()
        {
            brain.HandleSpawn();
        }

        public void OnHurt()
        {
        }

        public void OnDeath()
        {
            brain.HandleDeath();
        }

        /// <summary>
        /// The player that triggered vision is passed, or null when the enemy has no vision
        /// component.
        /// </summary>
        public void OnVision()
        {
            brain.HandleVision((enemy != null && enemy.HasVision) ? enemy.Vision.onVisionTriggeredPlayer : null);
        }

        public void OnInvestigate()
        {
            // The investigate event is forwarded only when the enemy has an investigate state to
            // read the position from.
            if (enemy != null && enemy.HasStateInvestigate)
            {
                brain.HandleInvestigate(enemy.StateInvestigate.onInvestigateTriggeredPosition);
            }
        }

        public void OnGrabbed()
        {
        }

        public enum State
        {
            Spawn,
            Idle,
            Roam,
            Investigate,
            SeekPlayer,
            Attack,
            Despawn,
            TargetPlayer
        }
    }
}
