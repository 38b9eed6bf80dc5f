/*
 * Keeps tamed animals on their side of the fence segments listed in PastureStake.ActiveSegments,
 * using three layers of Harmony patches: per-collider collision ignoring, steering of AI movement,
 * and a position correction on every physics step. ShouldBlockCharacter decides which characters
 * are held back, and SyncCharacterAgainstAllSegments applies that decision to physics and records
 * it. Two dictionaries keyed by Unity instance ID hold shared state: the last blocked flag, which
 * the fixed-update patch compares against to detect changes and resync, and the last safe XZ
 * position, which tells the correction which side of a segment the animal belongs on. Destroying a
 * character removes its entries, and ResetState clears both dictionaries.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PastureBounds
{
    [HarmonyPatch]
    public static class AnimalContainmentPatches
    {
        /// <summary>
        /// After this runs, every character's next CustomFixedUpdate finds no blocked-flag entry,
        /// so it resyncs against the current segments and starts a fresh safe-position history.
        /// </summary>
        internal static void ResetState()
        {
            s_lastBlockedState.Clear();
            s_lastSafePosXZ.Clear();
        }

        // Blocking = tamed (and not blocked by exclusions below).
        // When following animals may pass, ridden animals and MonsterAI animals with a
        // follow target are not blocked.
        public static bool ShouldBlockCharacter(Character character)
        {
            // Null, player and dead characters are never blocked, so their collisions with
            // barriers are always ignored.
            if (character == null || character.IsPlayer() || character.IsDead())
                return false;

            if (!character.IsTamed())
                return false;

            if (PastureBoundsPlugin.AllowFollowingAnimalsToPass.Value)
            {
                // These checks run only when the setting is on: a rider on the character, a rider
                // reported by its AI, or a MonsterAI follow target each let the animal pass.
                if (character.HaveRider())
                    return false;

                BaseAI baseAi = character.GetBaseAI();
                if (baseAi != null)
                {
                    if (baseAi.HaveRider())
                        return false;
                    if (baseAi is MonsterAI monsterAi && monsterAi.GetFollowTarget() != null)
                        return false;
                }
            }

            return true;
        }

        // Rewrites this character's collider-ignore edges against every current segment barrier
        // collider, so a change of the blocked flag (tame, follow change, rider change) flips
        // Physics.IgnoreCollision for the character's own and child colliders.
        // Called from Character.Start, Character.SetTamed, Character.RPC_SetTamed,
        // MonsterAI.SetFollowTarget and Character.CustomFixedUpdate (when the blocked flag changes).
        public static void SyncCharacterAgainstAllSegments(Character character)
        {
            if (character == null)
                return;

            // The main collider is handled separately and skipped in the child loop below, so it
            // is set exactly once per segment.
            Collider charCollider = character.GetCollider();
            bool shouldBlock = ShouldBlockCharacter(character);
            // The flag is recorded before any segment is touched, so the change check in
            // CustomFixedUpdate stays consistent even when no segments exist.
            s_lastBlockedState[character.GetInstanceID()] = shouldBlock;
            // A blocked animal keeps its collisions with barriers, so the ignore flag is the
            // inverse of shouldBlock.
            bool enableIgnore = !shouldBlock;

            // Passing true includes inactive children, so colliders that are enabled later already
            // have the right ignore state.
            Collider[] animalColliders = character.GetComponentsInChildren<Collider>(true);
            List<PastureSegment> active = PastureStake.ActiveSegments;
            for (int segIdx = 0; segIdx < active.Count; segIdx++)
            {
                BoxCollider barrierCollider = active[segIdx].BarrierCollider;
                if (barrierCollider == null)
                    continue;

                if (charCollider != null)
                    Physics.IgnoreCollision(barrierCollider, charCollider, enableIgnore);

                for (int i = 0; i < animalColliders.Length; i++)
                {
                    Collider col = animalColliders[i];
                    // Trigger colliders are skipped because they produce no physical contact with
                    // the barrier.
                    if (col == null || col == charCollider || col.isTrigger)
                        continue;
                    Physics.IgnoreCollision(barrierCollider, col, enableIgnore);
                }
            }

            // An animal that may pass loses its safe position, so that when it becomes blocked
            // again its history starts where it then stands and not at an old spot that may lie
            // across a fence.
            if (!shouldBlock)
            {
                s_lastSafePosXZ.Remove(character.GetInstanceID());
                return;
            }

            Vector3 pos = character.transform.position;
            s_lastSafePosXZ[character.GetInstanceID()] = new Vector2(pos.x, pos.z);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Start")]
        private static void Character_Start_Postfix(Character __instance)
        {
            SyncCharacterAgainstAllSegments(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDestroy")]
        private static void Character_OnDestroy_Postfix(Character __instance)
        {
            if (__instance == null)
                return;
            // Both dictionaries drop the destroyed character's entries, so they do not keep
            // growing with dead IDs.
            int id = __instance.GetInstanceID();
            s_lastBlockedState.Remove(id);
            s_lastSafePosXZ.Remove(id);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "SetTamed")]
        private static void Character_SetTamed_Postfix(Character __instance)
        {
            SyncCharacterAgainstAllSegments(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        private static void Character_RPC_SetTamed_Postfix(Character __instance)
        {
            SyncCharacterAgainstAllSegments(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), "SetFollowTarget")]
        private static void MonsterAI_SetFollowTarget_Postfix(Character ___m_character)
        {
            // The character is read from MonsterAI's m_character field, and a follow change can
            // flip ShouldBlockCharacter when following animals may pass.
            if (___m_character != null)
                SyncCharacterAgainstAllSegments(___m_character);
        }

        // Runs before vanilla BaseAI.MoveTowards for the owner of a blocked character:
        // find the closest segment ahead, redirect along the segment tangent instead of into it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
        private static void BaseAI_MoveTowards_Prefix(Character ___m_character, ref float ___m_randomMoveUpdateTimer, ref Vector3 dir, ref bool run)
        {
            List<PastureSegment> segs = PastureStake.ActiveSegments;
            // Only the owning client steers, which matches the owner-only position correction in
            // CustomFixedUpdate.
            if (segs.Count == 0 || ___m_character == null || !___m_character.IsOwner())
                return;

            if (!ShouldBlockCharacter(___m_character))
                return;

            Vector2 forwardRaw = new Vector2(dir.x, dir.z);
            float dirMag = forwardRaw.magnitude;
            // A near-zero horizontal direction means there is nothing to redirect, and returning
            // here also avoids dividing by zero below.
            if (dirMag < 0.0001f)
                return;

            Vector2 forward = forwardRaw / dirMag;
            Vector3 pos3 = ___m_character.transform.position;
            Vector2 p = new Vector2(pos3.x, pos3.z);
            // Example: radius 0.3 gives max(0.45, 0.3) + 0.75 = 1.2; radius 1.0 gives 1.75.
            float avoidRadius = Mathf.Max(0.45f, ___m_character.GetRadius()) + 0.75f;
            Vector2 fwdEnd = p + forward * avoidRadius;

            // Closest-hit wins.
            PastureSegment hit = null;
            Vector2 hitNormal = Vector2.zero;
            float hitDist = float.PositiveInfinity;
            float hitT = 0.5f;
            for (int i = 0; i < segs.Count; i++)
            {
                PastureSegment seg = segs[i];
                if (!seg.IsActive) continue;
                // Segments whose anchors lie more than 3.5 above or below the animal are ignored,
                // so fences on other levels do not steer it.
                if (pos3.y < seg.MinAnchorY - 3.5f || pos3.y > seg.MaxAnchorY + 3.5f)
                    continue;
                // Broad-phase cull by distance to the segment midpoint. Example: half length 2 and
                // avoidRadius 1.2 give a range of 4.2, and anything farther cannot come within
                // avoidRadius of the segment.
                float maxRange = seg.HalfLengthXZ + avoidRadius + 1f;
                if ((p - seg.MidXZ).sqrMagnitude > maxRange * maxRange)
                    continue;

                ClosestPointOnSegment(seg.P0, seg.P1, p, out float t, out Vector2 closest);
                Vector2 toChar = p - closest;
                float d = toChar.magnitude;
                // The probe runs from the animal to avoidRadius ahead along its heading, so a
                // segment can be picked even while the animal is still farther away than
                // avoidRadius.
                bool crossingFwd = SegmentsIntersect(p, fwdEnd, seg.P0, seg.P1);

                if (d >= avoidRadius && !crossingFwd)
                    continue;

                // nPoke points from the nearest point on the segment toward the animal. When the
                // animal sits on the line, the fallback picks the side facing against its heading.
                Vector2 nPoke = d > 0.0001f ? toChar / d : ComputeFallbackSideNormal(seg, forward);
                // Skip segments the animal is already moving away from, unless its path crosses them.
                if (Vector2.Dot(forward, nPoke) >= 0.15f && !crossingFwd)
                    continue;

                // Strictly-less comparison means a tie keeps the earlier segment in the list, and
                // crossing segments compete on distance like the rest.
                if (d < hitDist)
                {
                    hitDist = d;
                    hit = seg;
                    hitNormal = nPoke;
                    hitT = t;
                }
            }

            if (hit == null)
                return;
            hit.TriggerBumpPulse();

            // Pick the tangent that continues the animal toward/along the segment.
            Vector2 tan = ChooseSteeringTangent(hit, forward, hitT, ___m_character.GetInstanceID());

            // Blend an overlap-proportional side normal:
            //   far from wall  -> mostly tangent (walks along the obstacle)
            //   near/crossing  -> side normal carries the animal off the wall
            // Near an open end of the segment, lean harder off the wall so the animal steps around the end.
            float overlapNorm = Mathf.Clamp01((avoidRadius - hitDist) / avoidRadius);
            // Ends count as open only within 4% of the segment length from that end. Example of
            // the normal case: avoidRadius 1.2 and hitDist 0.3 give overlapNorm 0.75 and a normal
            // weight of 0.4125, while at an open end the weight is fixed at 0.45.
            bool nearOpenEnd0 = hitT <= 0.04f && hit.OpenEnd0;
            bool nearOpenEnd1 = hitT >= 0.96f && hit.OpenEnd1;
            Vector2 steeredCandidate;
            if (nearOpenEnd0 || nearOpenEnd1)
                steeredCandidate = (tan + hitNormal * 0.45f).normalized;
            else
                steeredCandidate = (tan + hitNormal * (0.55f * overlapNorm)).normalized;

            // Only segments closed at both ends cap the vanilla random-move timer, at 0.75.
            if (!hit.OpenEnd0 && !hit.OpenEnd1 && ___m_randomMoveUpdateTimer > 0.75f)
                ___m_randomMoveUpdateTimer = Mathf.Min(___m_randomMoveUpdateTimer, 0.75f);

            // Second-segment verify: at concave corners the steered direction may run into
            // another segment, so combine both normals when it does.
            Vector2 steeredEnd = p + steeredCandidate * avoidRadius;
            // This second pass tests the steered probe against every other segment, using the same
            // height band and range cull as the first pass.
            for (int i = 0; i < segs.Count; i++)
            {
                PastureSegment other = segs[i];
                if (!other.IsActive || other == hit) continue;
                if (pos3.y < other.MinAnchorY - 3.5f || pos3.y > other.MaxAnchorY + 3.5f)
                    continue;
                float maxRange = other.HalfLengthXZ + avoidRadius + 1f;
                if ((p - other.MidXZ).sqrMagnitude > maxRange * maxRange)
                    continue;

                ClosestPointOnSegment(other.P0, other.P1, p, out _, out Vector2 nearestS);
                Vector2 toChar = p - nearestS;
                float dist = toChar.magnitude;
                bool crossing = SegmentsIntersect(p, steeredEnd, other.P0, other.P1);
                if (dist >= avoidRadius && !crossing)
                    continue;

                Vector2 n;
                if (dist > 0.0001f)
                    n = toChar / dist;
                else
                    n = ComputeFallbackSideNormal(other, steeredCandidate);

                // n pointing along the step (Dot >= 0.05) means "already clear".
                if (Vector2.Dot(steeredCandidate, n) < 0.05f)
                {
                    other.TriggerBumpPulse();
                    // Example at a right-angle corner: normals (1,0) and (0,1) sum to (1,1), which
                    // normalizes to about (0.707, 0.707) and points out of the corner.
                    Vector2 combined = hitNormal + n;
                    // Degenerate geometry (e.g. normals cancel out) never yields zero dir
                    steeredCandidate = combined.sqrMagnitude > 0.001f ? combined.normalized : hitNormal;
                    // Cool off the random move timer so the combined steer is not overridden right away.
                    ___m_randomMoveUpdateTimer = Mathf.Min(___m_randomMoveUpdateTimer, 0.15f);
                    // Treat this redirect as a walk-speed nudge.
                    run = false;
                    // Only the first conflicting segment is combined with the hit normal, and
                    // later segments are not checked again.
                    break;
                }
            }

            // Only the horizontal heading changes; the original horizontal magnitude and the
            // vertical component of dir are kept.
            dir = new Vector3(steeredCandidate.x * dirMag, dir.y, steeredCandidate.y * dirMag);
        }

        // Chooses which of +-segment tangent to follow through the redirect.
        // Segments with a single open end always steer toward that end.
        private static Vector2 ChooseSteeringTangent(PastureSegment seg, Vector2 moveDir, float t, int instanceId)
        {
            // With exactly one open end, the tangent sign is fixed regardless of heading: +DirXZ
            // when only OpenEnd1 is set, and -DirXZ when only OpenEnd0 is set.
            if (seg.OpenEnd1 && !seg.OpenEnd0)
                return seg.DirXZ;
            if (seg.OpenEnd0 && !seg.OpenEnd1)
                return -seg.DirXZ;

            // Lines open at both ends need |align| above 0.3 to follow the heading, while bounded
            // segments need only 0.12. Example: align 0.2 splits by t on an open line, but follows
            // the heading on a bounded segment.
            float align = Vector2.Dot(moveDir, seg.DirXZ);
            if (seg.OpenEnd0 && seg.OpenEnd1)
            {
                if (Mathf.Abs(align) > 0.3f)
                    return align >= 0f ? seg.DirXZ : -seg.DirXZ;
                // Direct perpendicular pokes at a through line: deterministic by t so animals
                // on different halves of the line split to opposite exits.
                return t >= 0.5f ? seg.DirXZ : -seg.DirXZ;
            }

            // Bounded segment: follow the line segment in the direction the animal was already heading.
            // Perpendicular approaches fall back to the instance id parity.
            if (Mathf.Abs(align) > 0.12f)
                return align >= 0f ? seg.DirXZ : -seg.DirXZ;
            // Parity of the instance ID keeps the choice the same for a given animal on every
            // call, so a head-on approach does not flip sides from frame to frame.
            return (instanceId & 1) != 0 ? -seg.DirXZ : seg.DirXZ;
        }

        // Last line of defense against small physics penetrations. Detect any overlap or crossing
        // since the last safe position and push the position back to the separated coordinate,
        // absorbing remaining velocity along the blocked normal.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static void Character_CustomFixedUpdate_Postfix(Character __instance, Rigidbody ___m_body)
        {
            if (__instance == null)
                return;

            int instanceId = __instance.GetInstanceID();

            bool shouldBlock = ShouldBlockCharacter(__instance);
            // A missing entry or a changed flag forces a resync, which covers state changes that
            // reach no patched method, such as mounting.
            if (!s_lastBlockedState.TryGetValue(instanceId, out bool lastBlocked) || lastBlocked != shouldBlock)
                SyncCharacterAgainstAllSegments(__instance);

            List<PastureSegment> segments = PastureStake.ActiveSegments;
            // Non-owners return only after the resync, so collider ignore state is still kept up
            // to date on every client.
            if (!shouldBlock || segments.Count == 0 || !__instance.IsOwner())
                return;

            Vector3 pos3 = __instance.transform.position;
            Vector2 curXZ = new Vector2(pos3.x, pos3.z);

            Vector2 prevSafe;
            if (!s_lastSafePosXZ.TryGetValue(instanceId, out prevSafe))
            {
                prevSafe = curXZ;
                s_lastSafePosXZ[instanceId] = curXZ;
            }

            // If the character has teleported far, reset history before bumping
            bool teleported = (curXZ - prevSafe).sqrMagnitude > 64f;
            if (teleported)
                prevSafe = curXZ;

            // Example: radius 0.5 gives max(0.35, 0.425) = 0.425, and separation is 0.505.
            float avoidRadius = Mathf.Max(0.35f, __instance.GetRadius() * 0.85f);
            float separation = avoidRadius + 0.08f;

            bool bumped = false;
            Vector2 corrected = curXZ;
            for (int i = 0; i < segments.Count; i++)
            {
                PastureSegment seg = segments[i];
                if (!seg.IsActive) continue;
                if (pos3.y < seg.MinAnchorY - 3.5f || pos3.y > seg.MaxAnchorY + 3.5f)
                    continue;
                float maxRange = seg.HalfLengthXZ + separation + 2f;
                if ((corrected - seg.MidXZ).sqrMagnitude > maxRange * maxRange)
                    continue;

                // The crossing test is skipped when the point has not moved. Because corrected
                // carries over between segments, later segments are tested against the position
                // already pushed by earlier ones.
                bool segmentCrossingBump = (corrected - prevSafe).sqrMagnitude > 1e-5f
                                           && SegmentsIntersect(prevSafe, corrected, seg.P0, seg.P1);

                ClosestPointOnSegment(seg.P0, seg.P1, corrected, out _, out Vector2 closest);
                Vector2 away = corrected - closest;
                float d = away.magnitude;
                if (!segmentCrossingBump && d >= separation)
                    continue;

                // Prefer direction from the segment toward the last safe spot. That is the
                // side where the animal was when it was not in the barrier.
                ClosestPointOnSegment(seg.P0, seg.P1, prevSafe, out _, out Vector2 closestToSafe);
                Vector2 towardSafe = prevSafe - closestToSafe;
                Vector2 prefer;
                // The side is chosen in order: the side of the last safe spot, then the animal's
                // current side, then a fixed perpendicular when both distances are about zero.
                if (towardSafe.sqrMagnitude > 0.0001f)
                    prefer = towardSafe.normalized;
                else if (d > 0.0001f)
                    prefer = away / d;
                else
                    prefer = new Vector2(-seg.DirXZ.y, seg.DirXZ.x);

                // Example: closest (0,0), prefer (0,1) and separation 0.505 put the animal at (0,
                // 0.505).
                corrected = closest + prefer * separation;
                bumped = true;
                seg.TriggerBumpPulse();

                if (___m_body != null && !___m_body.isKinematic)
                {
                    Vector3 v = ___m_body.linearVelocity;
                    Vector3 n = new Vector3(prefer.x, 0f, prefer.y);
                    float vn = Vector3.Dot(v, n);
                    // Only the velocity component into the barrier is removed. Example: v (2,0,-3)
                    // with n (0,0,1) gives vn -3, so the new velocity is (2,0,0).
                    if (vn < 0f)
                        ___m_body.linearVelocity = v - n * vn;
                }
            }

            if (bumped)
            {
                // Height is left unchanged; only X and Z are corrected.
                Vector3 corrected3 = new Vector3(corrected.x, pos3.y, corrected.y);
                __instance.transform.position = corrected3;
                if (___m_body != null && !___m_body.isKinematic)
                    ___m_body.position = corrected3;
            }

            // The position is stored on every owner step, bumped or not, so the next crossing test
            // spans just one step of motion.
            s_lastSafePosXZ[instanceId] = corrected;
        }

        // When the animal sits exactly on a segment, we still need a side normal so the
        // steering dir does not collapse to zero. Bias away from the movement direction.
        private static Vector2 ComputeFallbackSideNormal(PastureSegment seg, Vector2 moveDir)
        {
            // n is DirXZ rotated a quarter turn. It is flipped when it points along moveDir, so
            // the result never faces the direction of travel.
            Vector2 n = new Vector2(-seg.DirXZ.y, seg.DirXZ.x);
            return Vector2.Dot(moveDir, n) > 0f ? -n : n;
        }

        internal static void ClosestPointOnSegment(Vector2 a, Vector2 b, Vector2 p, out float t, out Vector2 closest)
        {
            // The point is projected onto ab and t is clamped to [0,1]. Example: a (0,0), b (4,0),
            // p (1,3) gives t 0.25 and closest (1,0), while p (6,1) clamps to t 1 and closest b. A
            // zero-length segment returns a with t 0.
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 0.000001f)
            {
                t = 0f;
                closest = a;
                return;
            }

            t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
            closest = a + ab * t;
        }

        private static bool SegmentsIntersect(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
        {
            Vector2 d1 = a2 - a1;
            Vector2 d2 = b2 - b1;
            float denom = Cross2D(d1, d2);
            // Parallel and collinear pairs always report no intersection. Otherwise both
            // parameters must lie in [0,1], so touching an endpoint counts as a crossing.
            if (Mathf.Abs(denom) < 0.000001f)
                return false;

            Vector2 delta = b1 - a1;
            float t = Cross2D(delta, d2) / denom;
            float u = Cross2D(delta, d1) / denom;
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }

        /// <summary>
        /// This is the z component of the 3D cross product, positive when v lies counter-clockwise
        /// from u.
        /// </summary>
        private static float Cross2D(Vector2 u, Vector2 v) => u.x * v.y - u.y * v.x;

        // Per-animal memory used by Character_CustomFixedUpdate_Postfix. We keep the last XZ
        // position that was a safe (non-penetrating) resting point so it survives across frames.
        private static readonly Dictionary<int, bool> s_lastBlockedState = new Dictionary<int, bool>(128);
        /// <summary>
        /// Both dictionaries are keyed by Unity instance ID. A missing safe-position key means the
        /// next owner step seeds it from the current position.
        /// </summary>
        private static readonly Dictionary<int, Vector2> s_lastSafePosXZ = new Dictionary<int, Vector2>(64);
    }
}
