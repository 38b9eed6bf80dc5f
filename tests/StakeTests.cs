/*
 * Checks how placed stakes link into segments and how those segments act on animals. The tests
 * cover which stakes pair up, open ends, the barrier collider, position correction, and the line's
 * visibility near a hammer or after a bump. The tests build small layouts with Place and Spawn,
 * then step frames with Run. Pen makes a 10 m square centred on the origin, and DriveOut keeps
 * steering boars east, out of it.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace PastureBounds.Tests
{
    public class StakeTests : GameTest
    {
        private static PastureStake[] Pen()
        {
            return new[] { Place(-5f, -5f), Place(5f, -5f), Place(5f, 5f), Place(-5f, 5f) };
        }

        /// <summary>
        /// The boundary is strict, so a boar standing exactly on a side counts as outside.
        /// </summary>
        private static bool Inside(Character c) => Mathf.Abs(c.transform.position.x) < 5f && Mathf.Abs(c.transform.position.z) < 5f;

        private static void DriveOut(params Character[] boars)
        {
            Run(10f, () =>
            {
                foreach (Character boar in boars)
                {
                    // The target (20,0,2) lies outside the pen's east side. The order is re-issued
                    // every frame for about 10 s, so the AI cannot settle on another goal.
                    boar.GetBaseAI().MoveTo(new Vector3(20f, 0f, 2f), 0.5f, false);
                }
            });
        }

        /// <summary>
        /// HalfLengthXZ is half the horizontal length, so each value is the full side length, such
        /// as 10 for the pen.
        /// </summary>
        private static float[] Lengths() => PastureStake.ActiveSegments.Select(s => s.HalfLengthXZ * 2f).ToArray();

        [Fact]
        public void Linking_SidesNotDiagonals_RelinksAndDropsRemovedStakes()
        {
            PastureStake[] pen = Pen();
            Place(100f, 100f);
            // The four 10 m sides link, but the 14.1 m diagonals do not, although they are within
            // 15 m. The stake at (100,100) links to nothing.
            Assert.Equal(new[] { 10f, 10f, 10f, 10f }, Lengths());
            Assert.All(PastureStake.ActiveSegments, s => Assert.False(s.OpenEnd0 || s.OpenEnd1));

            // An 8 m limit is shorter than every side, so all segments drop. Syncing 15 from the
            // server relinks all four.
            PastureBoundsPlugin.MaxLinkDistance.Value = 8f;
            Assert.Empty(PastureStake.ActiveSegments);
            SynchronizationManager.ReceiveServerConfig(Plugin.Config, ("General", "MaxLinkDistance", 15f));
            Assert.Equal(4, PastureStake.ActiveSegments.Count);

            PastureSegment side = PastureStake.ActiveSegments.First(s => s.Stake0 == pen[0] || s.Stake1 == pen[0]);
            // Destroying a corner deactivates its segments at once, leaving the two sides that do
            // not touch it.
            Object.Destroy(pen[0].gameObject);
            Assert.False(side.IsActive);
            Assert.Equal(new[] { 10f, 10f }, Lengths());
        }

        [Fact]
        public void Linking_RowLinksNeighboursWithOpenEnds()
        {
            PastureStake a = Place(0f, 0f);
            PastureStake b = Place(6f, 0f);
            PastureStake c = Place(12f, 0f);

            // a and c are 12 m apart, which is within range, yet only neighbours link.
            Assert.Equal(new[] { 6f, 6f }, Lengths());
            PastureSegment ab = PastureStake.ActiveSegments.Single(s => s.Stake0 == a);
            Assert.Same(b, ab.Stake1);
            // End a is open because a has only one link; end b is closed because b joins both
            // segments.
            Assert.True(ab.OpenEnd0);
            Assert.False(ab.OpenEnd1);
            // DirXZ is the unit direction from Stake0 to Stake1: (6,0) normalised gives (1,0).
            Assert.Equal(new Vector2(1f, 0f), ab.DirXZ);
            Assert.Equal(PastureBoundsPlugin.AnchorHeight, ab.MaxAnchorY, 3);
            Assert.Equal(PastureBoundsPlugin.BarrierLayer, ab.BarrierCollider.gameObject.layer);
            Assert.False(ab.BarrierCollider.isTrigger);
        }

        [Fact]
        public void TamedBoarStaysInPen_UntamedLeaves()
        {
            Pen();
            Character tamed = Spawn(0f, 1f, true);
            Character wild = Spawn(0f, -1f, false);

            DriveOut(tamed, wild);

            // The pen blocks only the tamed boar; the wild one walks out.
            Assert.True(Inside(tamed));
            Assert.False(Inside(wild));
        }

        [Fact]
        public void Follower_PassesOnlyWhileFollowingAnimalsMayPass()
        {
            Pen();
            Character follower = Spawn(0f, 1f, true);
            ((MonsterAI)follower.GetBaseAI()).SetFollowTarget(LocalPlayer.gameObject);
            Character ridden = Spawn(0f, -1f, true);
            ridden.m_rider = LocalPlayer;
            DriveOut(follower, ridden);
            // With AllowFollowingAnimalsToPass on, both a boar following the player and a ridden
            // boar leave the pen.
            Assert.False(Inside(follower));
            Assert.False(Inside(ridden));

            // With the setting off, a following boar is held like any other tamed boar.
            PastureBoundsPlugin.AllowFollowingAnimalsToPass.Value = false;
            Character held = Spawn(0f, 1f, true);
            ((MonsterAI)held.GetBaseAI()).SetFollowTarget(LocalPlayer.gameObject);
            DriveOut(held);
            Assert.True(Inside(held));
        }

        [Fact]
        public void Barrier_IgnoresAllButTamedLivingAnimals()
        {
            Place(-5f, 0f);
            Place(5f, 0f);
            Character tamed = Spawn(0f, 2f, true);
            Character wild = Spawn(0f, 3f, false);
            Character dead = Spawn(0f, 4f, true);
            dead.SetHealth(0f);
            Run(0.02f);

            Collider barrier = PastureStake.ActiveSegments[0].BarrierCollider;
            // The barrier collides only with the tamed, living boar. It ignores the wild boar, the
            // dead boar and the player.
            Assert.False(Physics.GetIgnoreCollision(barrier, tamed.GetCollider()));
            Assert.True(Physics.GetIgnoreCollision(barrier, wild.GetCollider()));
            Assert.True(Physics.GetIgnoreCollision(barrier, dead.GetCollider()));
            Assert.True(Physics.GetIgnoreCollision(barrier, LocalPlayer.GetCollider()));

            // Untaming turns the collision off at once, without running a frame.
            tamed.SetTamed(false);
            Assert.True(Physics.GetIgnoreCollision(barrier, tamed.GetCollider()));
        }

        [Fact]
        public void Correction_PutsBackAnAnimalMovedAcrossASegment()
        {
            Place(-5f, 0f);
            Place(5f, 0f);
            Character tamed = Spawn(1f, -2f, true);
            Run(0.02f);

            // The boar is moved from z = -2 to z = 0.5 between frames, crossing the line from
            // (-5,0) to (5,0) at x = 1; one frame puts it back on its original side.
            tamed.transform.position = new Vector3(1f, 0f, 0.5f);
            Run(0.02f);

            Assert.True(tamed.transform.position.z < 0f);
        }

        [Fact]
        public void OpenEnd_TamedBoarWalksRoundASingleLine()
        {
            Place(-3f, 0f);
            Place(3f, 0f);
            Character tamed = Spawn(0f, -3f, true);

            // The 6 m line has open ends, so the boar can walk round it to the target behind it
            // and finish beyond z = 3.
            Run(8f, () => tamed.GetBaseAI().MoveTo(new Vector3(5f, 0f, 4f), 0.5f, false));

            Assert.True(tamed.transform.position.z > 3f);
        }

        [Fact]
        public void LineAlpha_HammerNearby_AndBumpPulse()
        {
            Place(-5f, 0f);
            Place(5f, 0f);
            PastureSegment seg = PastureStake.ActiveSegments[0];
            LineRenderer line = seg.BarrierCollider.GetComponent<LineRenderer>();
            Run(0.02f);
            // Without a hammer in hand, the line stays hidden.
            Assert.False(line.enabled);

            HoldHammer(true);
            Run(0.02f);
            Assert.True(line.enabled);
            Assert.Equal(0.25f, line.startColor.a);
            // The line's first point sits on the stake at (-5,0), at anchor height.
            Assert.Equal(new Vector3(-5f, PastureBoundsPlugin.AnchorHeight, 0f).ToString(), line.GetPosition(0).ToString());

            PastureBoundsPlugin.LineColor.Value = new Color(1f, 0f, 0f, 1f);
            PastureBoundsPlugin.HammerLineAlpha.Value = 0.5f;
            // Colour and alpha changes apply at once and combine: the colour red with the
            // setting's alpha of 0.5.
            Assert.Equal(new Color(1f, 0f, 0f, 0.5f), line.startColor);

            // Standing farther than NearbyDistance from the line hides it again, even with a
            // hammer.
            LocalPlayer.transform.position = new Vector3(0f, 0f, PastureSegment.NearbyDistance + 1f);
            Run(0.02f);
            Assert.False(line.enabled);

            seg.TriggerBumpPulse();
            PastureStake.RefreshAllVisualStyles();
            // A bump shows the line at BumpPulseAlpha, 0.7.
            Assert.Equal(0.7f, line.startColor.a, 3);
            Run(0.5f);
            // After 0.5 s of the 1 s pulse, the asserted range brackets a linear fade: 0.7 × 0.5 =
            // 0.35.
            Assert.InRange(line.startColor.a, 0.3f, 0.4f);
            Run(0.6f);
            // About 1.1 s after the bump, the pulse has ended, so the line is hidden again.
            Assert.False(line.enabled);
        }
    }
}
