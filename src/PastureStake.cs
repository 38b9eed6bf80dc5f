/*
 * The component on every Pasture Stake. A placed stake (its ZNetView is valid) joins
 * ActiveStakeList when it wakes and leaves it when it is destroyed, and each change relinks
 * ActiveSegments. Two stakes link when their anchors lie within MaxLinkDistance of each other on
 * the ground plane and no third stake is nearer than that to both, so a square pen links along
 * its sides and not across. A placement ghost (its ZNetView is not valid) is never listed and has
 * no barrier; it draws preview lines to the stakes it would link to where it stands. A stake that
 * the local player has just placed tells the player what it linked to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PastureBounds
{
    public class PastureStake : MonoBehaviour
    {
        public static readonly List<PastureStake> ActiveStakeList = new List<PastureStake>();
        public static readonly List<PastureSegment> ActiveSegments = new List<PastureSegment>();
        // Live ghosts, so that RefreshAllVisualStyles recolours their preview lines too.
        private static readonly List<PastureStake> s_ghosts = new List<PastureStake>();

        private const float LineWidth = 0.05f;

        private ZNetView m_nview;
        private Piece m_piece;
        private Transform m_anchor;
        private bool m_hadCreatorOnAwake;
        private readonly List<LineRenderer> m_previewLines = new List<LineRenderer>();

        public Vector3 AnchorPosition => (m_anchor != null ? m_anchor : transform).position;

        private bool IsGhost => m_nview == null || !m_nview.IsValid();

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_piece = GetComponent<Piece>();
            m_anchor = transform.Find("PB_LineAnchor");
            if (IsGhost)
            {
                s_ghosts.Add(this);
                return;
            }

            // A stake that the world loads already has its creator here; a fresh placement gets it
            // only after waking.
            m_hadCreatorOnAwake = m_piece != null && m_piece.GetCreator() != 0L;
            ActiveStakeList.Add(this);
            RefreshAllStakeSegments();
        }

        private void Start()
        {
            Player player = Player.m_localPlayer;
            if (IsGhost || m_hadCreatorOnAwake || player == null || m_piece == null || m_piece.GetCreator() != player.GetPlayerID())
            {
                return;
            }

            int links = CountSegments(this);
            string msg = links > 0
                ? $"Pasture Stake linked to {links} stake(s)."
                : $"No other Pasture Stake within {PastureBoundsPlugin.MaxLinkDistance.Value} m.";
            PastureBoundsPlugin.ShowMessage(player, MessageHud.MessageType.Center, msg);
        }

        private void Update()
        {
            if (IsGhost)
            {
                UpdatePreview();
                return;
            }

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
            s_ghosts.Remove(this);
            if (ActiveStakeList.Remove(this))
            {
                RefreshAllStakeSegments();
            }
        }

        /// <summary>
        /// Draws one line to each listed stake that the ghost would link to, with the ghost counted
        /// as one more stake. Lines left over from an earlier spot are hidden.
        /// </summary>
        private void UpdatePreview()
        {
            List<Vector2> points = AnchorPointsXZ();
            Vector3 anchor = AnchorPosition;
            points.Add(new Vector2(anchor.x, anchor.z));
            int ghost = points.Count - 1;
            float maxDistance = PastureBoundsPlugin.MaxLinkDistance.Value;

            int used = 0;
            for (int j = 0; j < ghost; j++)
            {
                if (!ShouldLink(points, ghost, j, maxDistance))
                {
                    continue;
                }
                if (used == m_previewLines.Count)
                {
                    // Children of the ghost, so they go when it goes.
                    var lineObject = new GameObject("PB_PreviewLine");
                    lineObject.transform.SetParent(transform, false);
                    m_previewLines.Add(AddLine(lineObject));
                }
                LineRenderer line = m_previewLines[used++];
                line.gameObject.SetActive(true);
                SetLine(line, anchor, ActiveStakeList[j].AnchorPosition, PastureBoundsPlugin.LineColor.Value);
            }
            for (int i = used; i < m_previewLines.Count; i++)
            {
                m_previewLines[i].gameObject.SetActive(false);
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
            foreach (PastureStake ghost in s_ghosts)
            {
                ghost.UpdatePreview();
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
