using System;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using UnityEngine;

namespace HeadBreakerMod
{
    public partial class Core
    {
        /// <summary>
        /// Samples the hands and the player's head once per physics step, and what each hand
        /// holds. Every hit path reads these fields afterwards.
        /// </summary>
        private void UpdateHandVelocitiesAndGrabCache(float dt)
        {
            if (leftHand != null)
            {
                leftHandPos = leftHand.transform.position;
                leftHandVelocity = SampleVelocity(leftHandRb, leftHandPos, prevLeftHandPos, dt);
                prevLeftHandPos = leftHandPos;
            }

            if (rightHand != null)
            {
                rightHandPos = rightHand.transform.position;
                rightHandVelocity = SampleVelocity(rightHandRb, rightHandPos, prevRightHandPos, dt);
                prevRightHandPos = rightHandPos;
            }

            if (playerHeadTransform != null)
            {
                // The camera has no body, so its velocity comes from its motion alone.
                playerHeadPos = playerHeadTransform.position;
                playerHeadVelocity = (playerHeadPos - prevPlayerHeadPos) / dt;
                prevPlayerHeadPos = playerHeadPos;
            }

            UpdateHandGrab(leftHand, out leftIsGrabbing, ref leftGrabbedPtr, out leftGrabbedRoot, out leftHoldingWall, ref leftHoldingSharp);
            UpdateHandGrab(rightHand, out rightIsGrabbing, ref rightGrabbedPtr, out rightGrabbedRoot, out rightHoldingWall, ref rightHoldingSharp);
        }

        private static Vector3 SampleVelocity(Rigidbody rb, Vector3 pos, Vector3 prevPos, float dt)
        {
            // A kinematic hand is moved rather than simulated, so its body reports no velocity.
            return (rb != null && !rb.isKinematic) ? rb.velocity : (pos - prevPos) / dt;
        }

        private void UpdateHandGrab(HVRHandGrabber hand, out bool isGrabbing, ref IntPtr grabbedPtr, out Transform grabbedRoot, out bool holdingWall, ref bool holdingSharp)
        {
            HVRGrabbable target = (hand != null && hand.IsGrabbing) ? hand.GrabbedTarget : null;
            isGrabbing = target != null;
            if (!isGrabbing)
            {
                grabbedPtr = IntPtr.Zero;
                grabbedRoot = null;
                holdingWall = false;
                holdingSharp = false;
                return;
            }

            IntPtr targetPtr = target.Pointer;
            bool newTarget = targetPtr != grabbedPtr;
            grabbedPtr = targetPtr;

            // The same root GetOrBuildColliderInfo takes as rootObj, so that held weapons match it.
            Rigidbody targetRb = target.GetComponentInParent<Rigidbody>();
            grabbedRoot = targetRb != null ? targetRb.transform : target.transform.root;

            // With wall climbing, anything without a moving body is climbed on rather than carried.
            holdingWall = target.Stationary || (isWallClimbActive && (targetRb == null || targetRb.isKinematic));

            // The held item's colliders are classified once per grab rather than every physics
            // step. A release clears grabbedPtr, so taking the same item again classifies it anew.
            if (!newTarget) return;
            holdingSharp = false;
            Collider[] cols = grabbedRoot.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null && IsSharpBladeColliderCached(cols[i], cols[i].GetInstanceID()))
                {
                    holdingSharp = true;
                    break;
                }
            }
        }

        private void UpdateTrackGrabState(EnemyHeadTrack track, Vector3 headPos, float now)
        {
            track.isGrabbedByLeft = leftIsGrabbing && !leftHoldingWall && HoldsEnemy(track, leftGrabbedPtr, leftGrabbedRoot);
            track.isGrabbedByRight = rightIsGrabbing && !rightHoldingWall && HoldsEnemy(track, rightGrabbedPtr, rightGrabbedRoot);
            track.isGrabbedByPlayer = track.isGrabbedByLeft || track.isGrabbedByRight;

            // GRAB_MEMORY_DURATION counts from the last step the enemy was held.
            if (track.isGrabbedByPlayer) track.lastGrabbedTime = now;
        }

        private static bool HoldsEnemy(EnemyHeadTrack track, IntPtr grabbedPtr, Transform grabbedRoot)
        {
            if (track.enemyGrabbablePtrs != null && track.enemyGrabbablePtrs.Contains(grabbedPtr)) return true;
            return grabbedRoot != null && track.enemyRoot != null && grabbedRoot.IsChildOf(track.enemyRoot);
        }
    }
}
