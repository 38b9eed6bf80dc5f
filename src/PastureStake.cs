/*
 * The component on every Pasture Stake. A placed stake (its ZNetView is valid) joins
 * ActiveStakeList when it wakes and leaves it when it is destroyed, and each change relinks
 * ActiveSegments. Two stakes link when their anchors lie within MaxLinkDistance of each other on
 * the ground plane and no third stake is nearer than that to both, so a square pen links along
 * its sides and not across. A placement ghost (its ZNetView is not valid) is never listed and has
 * no barrier.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PastureBounds
{
    public class PastureStake : MonoBehaviour
    {
        public static readonly List<PastureStake> ActiveStakeList = new List<PastureStake>();
        public static readonly List<PastureSegment> ActiveSegments = new List<PastureSegment>();

        private const float LineWidth = 0.05f;

        private ZNetView m_nview;
        private Transform m_anchor;

        public Vector3 AnchorPosition => (m_anchor != null ? m_anchor : transform).position;

        private bool IsGhost => m_nview == null || !m_nview.IsValid();

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_anchor = transform.Find("PB_LineAnchor");
            if (IsGhost)
            {
                return;
            }

            ActiveStakeList.Add(this);
            RefreshAllStakeSegments();
        }

        private void Update()
        {
            // Each segment is drawn by its first stake, so every line updates once a frame.
            foreach (PastureSegment seg in ActiveSegments)
            {
                if (seg.Stake0 == this)
                {
                    seg.UpdateLine();
                }
            }
        }

        private void OnDestroy()
        {
            if (ActiveStakeList.Remove(this))
            {
                RefreshAllStakeSegments();
            }
        }

        /// <summary>
        /// Rebuilds every segment from the listed stakes with the current MaxLinkDistance, then
        /// clears the containment state so every character resyncs against the new barriers.
        /// </summary>
        public static void RefreshAllStakeSegments()
        {
            foreach (PastureSegment seg in ActiveSegments)
            {
                seg.DestroyBarrier();
            }
            ActiveSegments.Clear();

            List<Vector2> points = AnchorPointsXZ();
            float maxDistance = PastureBoundsPlugin.MaxLinkDistance.Value;
            for (int i = 0; i < points.Count; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    if (ShouldLink(points, i, j, maxDistance))
                    {
                        ActiveSegments.Add(new PastureSegment(ActiveStakeList[i], ActiveStakeList[j]));
                    }
                }
            }

            // An end is open when its stake has no other segment, so an animal can walk round it.
            foreach (PastureSegment seg in ActiveSegments)
            {
                seg.OpenEnd0 = CountSegments(seg.Stake0) == 1;
                seg.OpenEnd1 = CountSegments(seg.Stake1) == 1;
            }

            AnimalContainmentPatches.ResetState();
        }

        public static void RefreshAllVisualStyles()
        {
            foreach (PastureSegment seg in ActiveSegments)
            {
                seg.UpdateLine();
            }
        }

        public static void RefreshAllCharacterCollisions()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                AnimalContainmentPatches.SyncCharacterAgainstAllSegments(character);
            }
        }

        /// <summary>
        /// Points i and j link when they are at most maxDistance apart and no third point is nearer
        /// than that to both. Example: in a row a, b, c one metre apart, a and c do not link,
        /// because b lies one metre from each and they are two apart.
        /// </summary>
        private static bool ShouldLink(List<Vector2> points, int i, int j, float maxDistance)
        {
            float d = (points[i] - points[j]).magnitude;
            if (d > maxDistance)
            {
                return false;
            }
            for (int k = 0; k < points.Count; k++)
            {
                if (k != i && k != j && (points[k] - points[i]).magnitude < d && (points[k] - points[j]).magnitude < d)
                {
                    return false;
                }
            }
            return true;
        }

        private static List<Vector2> AnchorPointsXZ()
        {
            var points = new List<Vector2>(ActiveStakeList.Count + 1);
            foreach (PastureStake stake in ActiveStakeList)
            {
                Vector3 anchor = stake.AnchorPosition;
                points.Add(new Vector2(anchor.x, anchor.z));
            }
            return points;
        }

        private static int CountSegments(PastureStake stake)
        {
            int count = 0;
            foreach (PastureSegment seg in ActiveSegments)
            {
                if (seg.Stake0 == stake || seg.Stake1 == stake)
                {
                    count++;
                }
            }
            return count;
        }

        internal static bool IsHoldingHammer(Player player)
        {
            ItemDrop.ItemData item = player.GetRightItem();
            return item != null && item.m_shared.m_name == "$item_hammer";
        }

        internal static LineRenderer AddLine(GameObject host)
        {
            var line = host.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = LineWidth;
            // Null on a device that cannot draw; the line then keeps no material.
            line.sharedMaterial = PastureBoundsPlugin.GetOrCreateLineMaterial();
            return line;
        }

        /// <summary>
        /// A line whose alpha is zero is not drawn at all.
        /// </summary>
        internal static void SetLine(LineRenderer line, Vector3 from, Vector3 to, Color color)
        {
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.startColor = color;
            line.endColor = color;
            line.enabled = color.a > 0f;
        }
    }
}
