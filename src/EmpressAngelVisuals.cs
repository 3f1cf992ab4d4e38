/*
 * Adds procedural wobble, lunge and crouch on top of the model's animators. ApplyState, called
 * from the brain's Update each frame, stores the flags and drives the animator speed and
 * parameters. LateUpdate then offsets the visual root from the rest pose captured in Awake, or
 * snaps it back to that pose while frozen.
 */
using System;
using System.Linq;
using UnityEngine;

public sealed class EmpressAngelVisuals : MonoBehaviour
{
    private Animator[] animators = Array.Empty<Animator>();
    private Transform visualRoot;
    private Vector3 visualBasePosition;
    private Quaternion visualBaseRotation;
    private bool frozen;
    private bool attackPose;
    private bool closePose;
    /// <summary>
    /// Remembers the previous attack flag so the Attack trigger fires only when a strike begins.
    /// </summary>
    private bool previousAttackPose;
    private float motionBlend;
    private float motionTime;
    /// <summary>
    /// Runs from 0 to 1 at 4.8 per second, so a full lunge takes about 0.21 s to build or fade.
    /// </summary>
    private float lungeTime;

    private void Awake()
    {
        animators = GetComponentsInChildren<Animator>(true);
        foreach (var animator in animators)
        {
            animator.keepAnimatorStateOnDisable = true;
            animator.applyRootMotion = false;
        }

        visualRoot = FindVisualRoot();
        // The rest pose is captured once, and every later offset is applied relative to it.
        visualBasePosition = visualRoot.localPosition;
        visualBaseRotation = visualRoot.localRotation;
    }

    private void LateUpdate()
    {
        // The wobble phase runs at 0.4 to 2.2 times real time depending on motion, and it keeps
        // advancing while frozen.
        motionTime += Time.deltaTime * Mathf.Lerp(0.4f, 2.2f, motionBlend);
        lungeTime = Mathf.MoveTowards(lungeTime, attackPose ? 1f : 0f, Time.deltaTime * 4.8f);

        if (frozen)
        {
            visualRoot.localPosition = visualBasePosition;
            visualRoot.localRotation = visualBaseRotation;
            return;
        }

        // At full motion the root bobs by up to 0.012 m and rolls by up to 2.1 degrees.
        var wobblePos = Mathf.Sin(motionTime * 5.2f) * 0.012f * motionBlend;
        var wobbleRotZ = Mathf.Sin(motionTime * 2.7f) * 2.1f * motionBlend;
        var closeCrouch = closePose ? 0.018f : 0f;

        // At full lunge the root sits 0.18 m forward, pitched 8 degrees and rolled a further 3.5
        // degrees.
        var localPos = new Vector3(0f, closeCrouch + Mathf.Abs(wobblePos) * 0.35f, wobblePos * 1.4f)
            + Vector3.forward * (lungeTime * 0.18f);
        var localRot = Quaternion.Euler(-lungeTime * 8f, 0f, wobbleRotZ + (lungeTime * 3.5f));

        visualRoot.localPosition = visualBasePosition + localPos;
        visualRoot.localRotation = visualBaseRotation * localRot;
    }

    public void ApplyState(bool isFrozen, bool isAttacking, bool isClose, float moveAmount)
    {
        frozen = isFrozen;
        attackPose = isAttacking;
        closePose = isClose;
        motionBlend = Mathf.Clamp01(moveAmount);

        foreach (var animator in animators)
        {
            if (animator == null)
            {
                continue;
            }

            // Freezing sets animator speed to 0, holding the current frame rather than resetting
            // it.
            animator.speed = frozen ? 0f : 1f;

            // Parameters are checked first so controllers without them are skipped.
            if (HasBool(animator, "IsClose"))
            {
                animator.SetBool("IsClose", isClose);
            }

            // Fires only on the frame the attack flag turns on, not while it stays on.
            if (isAttacking && !previousAttackPose && HasTrigger(animator, "Attack"))
            {
                animator.SetTrigger("Attack");
            }
        }

        previousAttackPose = isAttacking;
    }

    private Transform FindVisualRoot()
    {
        var renderers = GetComponentsInChildren<Renderer>(true);
        var best = transform;
        var bestDepth = int.MaxValue;

        foreach (var renderer in renderers)
        {
            var current = renderer.transform;
            // Climbs to the ancestor just below this object, or stops at this object when the
            // renderer is on it, then keeps the shallowest one, so the root covers the whole model;
            // with no renderers this transform is used.
            while (current != transform && current.parent != null && current.parent != transform)
            {
                current = current.parent;
            }

            var depth = Depth(current);
            if (depth < bestDepth)
            {
                bestDepth = depth;
                best = current;
            }
        }

        return best;
    }

    /// <summary>
    /// Counts parents up to the scene root, where a root transform has depth 0.
    /// </summary>
    private static int Depth(Transform transform)
    {
        var depth = 0;
        var current = transform;
        while (current.parent != null)
        {
            depth++;
            current = current.parent;
        }

        return depth;
    }

    private static bool HasBool(Animator animator, string name)
    {
        return animator.parameters.Any((parameter) =>
            parameter.name == name && parameter.type == AnimatorControllerParameterType.Bool);
    }

    private static bool HasTrigger(Animator animator, string name)
    {
        return animator.parameters.Any((parameter) =>
            parameter.name == name && parameter.type == AnimatorControllerParameterType.Trigger);
    }
}
