/*
 * Checks what the player sees while placing a stake: the placement ghost's preview lines, which
 * follow the ghost's position and the line colour setting, and the HUD messages sent when a stake
 * is placed.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PastureBounds.Tests
{
    public class PlacementTests : GameTest
    {
        [Fact]
        public void Ghost_PreviewsLinesToTheStakesItWouldLinkTo()
        {
            // Stakes at (0,0), (10,0) and (40,0). Only the first two are close enough to link to
            // each other, so one segment exists before the ghost appears.
            Place(0f, 0f);
            Place(10f, 0f);
            Place(40f, 0f);
            GameObject ghost = LocalPlayer.SetupPlacementGhost(StakePrefab);

            ghost.transform.position = new Vector3(0f, 0f, 10f);
            Run(0.02f);
            LineRenderer[] lines = ghost.GetComponentsInChildren<LineRenderer>();
            // With the ghost at (0,10), exactly one preview line is expected, ending at the origin
            // stake at anchor height 0.85.
            Assert.Equal("(0.00, 0.85, 0.00)", Assert.Single(lines).GetPosition(1).ToString());
            Assert.Equal(new Color(0.4f, 1f, 0.8f, 1f), lines[0].startColor);
            // The ghost adds neither a stake nor a segment to the live lists.
            Assert.Equal(3, PastureStake.ActiveStakeList.Count);
            Assert.Single(PastureStake.ActiveSegments);
            // The colour change reaches the existing preview line at once, without running a
            // frame.
            PastureBoundsPlugin.LineColor.Value = new Color(1f, 0f, 0f, 1f);
            Assert.Equal(new Color(1f, 0f, 0f, 1f), lines[0].startColor);

            // At (60,0) the nearest stake is 20 m away, which is beyond the default 15 m, so every
            // preview line is removed.
            ghost.transform.position = new Vector3(60f, 0f, 0f);
            Run(0.02f);
            Assert.Empty(ghost.GetComponentsInChildren<LineRenderer>());
            Object.Destroy(ghost);
        }

        [Fact]
        public void Placing_TellsThePlayerWhatTheStakeLinkedTo()
        {
            GameObject ghost = LocalPlayer.SetupPlacementGhost(StakePrefab);
            LocalPlayer.PlacePiece();
            Run(0.02f);
            ghost.transform.position = new Vector3(10f, 0f, 0f);
            LocalPlayer.PlacePiece();
            Run(0.02f);
            Object.Destroy(ghost);

            // A stake the world loads comes with its creator already set.
            ZNetView.m_initZDO = new ZDO { m_creator = LocalPlayer.GetPlayerID() };
            Object.Instantiate(StakePrefab, new Vector3(0f, 0f, 10f), Quaternion.identity);
            Run(0.02f);

            // Only the two hand-placed stakes produce messages: the first one, which has nothing
            // within 15 m, and the second one, 10 m away. The stake loaded with a creator already
            // set adds none.
            Assert.Equal(new[] { "Center: No other Pasture Stake within 15 m.", "Center: Pasture Stake linked to 1 stake(s)." }, MessageHud.instance.m_messages.ToArray());
        }
    }
}
