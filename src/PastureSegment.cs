/*
 * One fence segment between two linked stakes. It keeps the XZ geometry that
 * AnimalContainmentPatches steers and corrects against, and owns one GameObject on the barrier
 * layer that carries the barrier collider and the faint line between the two anchors. The line's
 * alpha is the larger of the hammer alpha, while the local player holds a hammer nearby, and a
 * bump pulse that fades out after TriggerBumpPulse.
 */
using UnityEngine;

namespace PastureBounds
{
    public class PastureSegment
    {
        /// <summary>
        /// Hammer lines show only while the local player stands within this many metres of the
        /// segment, so a large pasture does not light up from across the map.
        /// </summary>
        public const float NearbyDistance = 30f;
        private const float BarrierThickness = 0.2f;
        // The barrier reaches this far above the higher anchor, so it is taller than any animal
        // that might step over the line.
        private const float BarrierHeadroom = 1.5f;

        public readonly PastureStake Stake0;
        public readonly PastureStake Stake1;
        public readonly Vector2 P0;
        public readonly Vector2 P1;
        public readonly Vector2 DirXZ;
        public readonly Vector2 MidXZ;
        public readonly float HalfLengthXZ;
        public readonly float MinAnchorY;
        public readonly float MaxAnchorY;
        /// <summary>
        /// Set by PastureStake.RefreshAllStakeSegments once every link is known.
        /// </summary>
        public bool OpenEnd0;
        public bool OpenEnd1;

        private readonly Vector3 m_anchor0;
        private readonly Vector3 m_anchor1;
        private readonly GameObject m_barrier;
        private readonly LineRenderer m_line;
        private float m_pulseStartTime = float.NegativeInfinity;

        public PastureSegment(PastureStake stake0, PastureStake stake1)
        {
            Stake0 = stake0;
            Stake1 = stake1;
            m_anchor0 = stake0.AnchorPosition;
            m_anchor1 = stake1.AnchorPosition;
            P0 = new Vector2(m_anchor0.x, m_anchor0.z);
            P1 = new Vector2(m_anchor1.x, m_anchor1.z);
            Vector2 delta = P1 - P0;
            DirXZ = delta.normalized;
            HalfLengthXZ = delta.magnitude * 0.5f;
            MidXZ = (P0 + P1) * 0.5f;
            MinAnchorY = Mathf.Min(m_anchor0.y, m_anchor1.y);
            MaxAnchorY = Mathf.Max(m_anchor0.y, m_anchor1.y);

            // The stakes' pivots are their feet, since the visual is lifted to sit on them.
            float bottom = Mathf.Min(stake0.transform.position.y, stake1.transform.position.y);
            float top = MaxAnchorY + BarrierHeadroom;
            m_barrier = new GameObject("PB_Barrier");
            m_barrier.layer = PastureBoundsPlugin.BarrierLayer;
            m_barrier.transform.position = new Vector3(MidXZ.x, (bottom + top) * 0.5f, MidXZ.y);
            // Local z is turned onto the segment, so the box's z size is the segment's length.
            m_barrier.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(DirXZ.x, DirXZ.y) * Mathf.Rad2Deg, 0f);
            BarrierCollider = m_barrier.AddComponent<BoxCollider>();
            BarrierCollider.size = new Vector3(BarrierThickness, top - bottom, HalfLengthXZ * 2f);

            m_line = PastureStake.AddLine(m_barrier);
            UpdateLine();
        }

        public BoxCollider BarrierCollider { get; }

        // A destroyed stake compares equal to null.
        public bool IsActive => Stake0 != null && Stake1 != null;

        public void TriggerBumpPulse()
        {
            m_pulseStartTime = Time.time;
        }

        private float CurrentAlpha()
        {
            float alpha = 0f;
            Player player = Player.m_localPlayer;
            if (player != null && PastureStake.IsHoldingHammer(player))
            {
                Vector3 pos = player.transform.position;
                Vector2 p = new Vector2(pos.x, pos.z);
                AnimalContainmentPatches.ClosestPointOnSegment(P0, P1, p, out _, out Vector2 closest);
                if ((p - closest).sqrMagnitude <= NearbyDistance * NearbyDistance)
                    alpha = PastureBoundsPlugin.HammerLineAlpha.Value;
            }

            // The pulse fades linearly from BumpPulseAlpha to zero over BumpPulseDuration; both are
            // read here, since no handler pushes their changes.
            float remaining = 1f - (Time.time - m_pulseStartTime) / PastureBoundsPlugin.BumpPulseDuration.Value;
            return Mathf.Max(alpha, PastureBoundsPlugin.BumpPulseAlpha.Value * Mathf.Clamp01(remaining));
        }

        public void UpdateLine()
        {
            Color color = PastureBoundsPlugin.LineColor.Value;
            color.a = CurrentAlpha();
            PastureStake.SetLine(m_line, m_anchor0, m_anchor1, color);
        }

        internal void DestroyBarrier()
        {
            Object.Destroy(m_barrier);
        }
    }
}
