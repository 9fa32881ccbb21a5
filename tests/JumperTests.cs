/*
 * Exercises the jumping spider: where it waits, how it grows curious, stares, hunts, rears, leaps
 * and bites, how hunger turns it toward manticoils and tulip snakes, and what happens when it
 * dies. LandWithOneJumper loads the level with exactly one jumper and the trapdoor setting off,
 * then returns that spider. StandBy places the local player relative to the spider. The tests then
 * run time forward and check log lines, health and positions. A player bite is expected to cost 25
 * of 100 health.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class JumperTests : RoundTest
    {

        private SandSpiderAI LandWithOneJumper()
        {
            Plugin.JumpingSpiders.Value = 1;
            Plugin.TrapdoorEnabled.Value = false;
            Round.LoadLevel();
            Engine.Run(1f, 0.05f);
            // Single throws unless exactly one spider passes Jumper.Is, so placing none or several
            // fails here rather than later.
            return Object.FindObjectsOfType<SandSpiderAI>().Single(Jumper.Is);
        }

        // Stands the player on the ground `metres` from the spider (away from the tree it clings to),
        // looking away from it or at it.
        private PlayerControllerB StandBy(SandSpiderAI s, float metres, bool looking)
        {
            PlayerControllerB me = Round.LocalPlayer;
            Vector3 at = s.meshContainer.position;
            // The nearest tree spot is subtracted from the spider's position, and the result is
            // flattened, so the player stands on the far side of the spider from its trunk. If the
            // spider sits exactly above a tree spot, the flattened vector is zero, normalized
            // stays zero, and the player lands right under it.
            Vector3 away = at - StandInRound.TreeSpots.OrderBy(t => (t - at).sqrMagnitude).First();
            away.y = 0f;
            Vector3 spot = new Vector3(at.x, 0f, at.z) + away.normalized * metres;
            Round.MovePlayer(me, spot);
            // With looking false, the player faces straight away from the spider, so it is behind
            // them.
            Vector3 look = looking ? at - spot : spot - at;
            look.y = 0f;
            me.transform.rotation = Quaternion.LookRotation(look);
            return me;
        }

        // A tree like the level's (the stand-in round's own maker).
        private void PlantTree(Vector3 at)
        {
            // Calls StandInRound's private static Tree through reflection, passing a name, the
            // first tree's parent and a position. If that method cannot be found, GetMethod
            // returns null and Invoke throws a NullReferenceException.
            typeof(StandInRound).GetMethod("Tree", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { "ExtraTree", Round.Trees[0].transform.parent, at });
        }

        /// <summary>
        /// Horizontal distance only. For example, (3, 9, 4) against (0, 0, 0) gives 5, whatever the
        /// height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        [Fact]
        public void JumperWaitsUpATreeThenStaresHuntsLeapsAndBites()
        {
            // With hunger off, players are its prey. A 100% hunt chance turns every bout of
            // curiosity into a hunt. The 0.5 scale is checked to three decimals.
            Plugin.JumpingSpiderScale.Value = 0.5f;
            Plugin.JumpingSpiderHunger.Value = false;
            Plugin.JumpingSpiderHuntChance.Value = 100;
            SandSpiderAI s = LandWithOneJumper();
            Assert.True(Logged("Jumping spider 1 of 1 placed at"));
            Assert.True(Logged("Jumping spider: waits up a tree at"));
            Assert.Equal(0.5f, s.transform.localScale.x, 3);
            // A mesh above 3 m shows it is waiting up a tree rather than on the ground.
            Assert.True(s.meshContainer.position.y > 3f);

            // At 2.5 m with its back turned, the player is unseen and close. Over 16 s this must
            // run the whole chain from curiosity to the bite, leaving 100 - 25 = 75 health.
            PlayerControllerB me = StandBy(s, 2.5f, false);
            Engine.Run(16f, 0.05f);
            Assert.True(Logged("Jumping spider: gets curious"));
            Assert.True(Logged("Jumping spider: decides to hunt."));
            Assert.True(Logged("Jumping spider: rears up"));
            Assert.True(Logged("Jumping spider: bites Player #0 for 25."));
            Assert.True(Logged("Jumping spider: landed and bit. Runs for cover."));
            Assert.Equal(75, me.health);
        }

        [Fact]
        public void WatchedJumperFreezesAndRearsOnlyOnceUnseen()
        {
            Plugin.JumpingSpiderHunger.Value = false;
            Plugin.JumpingSpiderHuntChance.Value = 100;
            SandSpiderAI s = LandWithOneJumper();
            PlayerControllerB me = StandBy(s, 2.5f, false);
            Transform eye = me.gameplayCamera.transform;
            // Only the camera is turned toward the spider. That gaze alone must stop the rear-up
            // while the hunt decision still happens. Resetting the camera to the body's facing,
            // away from the spider, lets it rear within 2 s.
            eye.rotation = Quaternion.LookRotation(s.meshContainer.position - eye.position);
            Engine.Run(16f, 0.05f);
            Assert.True(Logged("Jumping spider: decides to hunt."));
            Assert.False(Logged("Jumping spider: rears up"));
            eye.rotation = me.transform.rotation;
            Engine.Run(2f, 0.05f);
            Assert.True(Logged("Jumping spider: rears up"));
        }

        [Fact]
        public void HungryJumperHuntsAManticoilEatsItOffAndThenLeavesPlayersAlone()
        {
            // The spider is left hungry, which is the default here. The manticoil sits about 7.8 m
            // away on the ground, since the square root of 6² + 5² is about 7.8. A 2 s meal must
            // lower hunger by 43 to 47.
            Plugin.JumpingSpiderEatSeconds.Value = 2f;
            SandSpiderAI s = LandWithOneJumper();
            Vector3 at = s.meshContainer.position;
            DoublewingAI bird = Round.SpawnManticoil(new Vector3(at.x + 6f, 0f, at.z + 5f));
            Engine.Run(12f, 0.05f);
            Assert.True(Logged("Jumping spider: spots a manticoil, hunts it."));
            Assert.True(bird.isEnemyDead);
            string start = Log.First(l => l.Contains("starts eating (hunger "));
            string end = Log.First(l => l.Contains("finishes eating (hunger "));
            // Parses the number after the last "hunger " and trims ')' and '.', so "... (hunger
            // 80.5)." gives 80.5.
            float Hunger(string l) => float.Parse(l.Substring(l.LastIndexOf("hunger ") + 7).TrimEnd(')', '.'));
            Assert.InRange(Hunger(start) - Hunger(end), 43f, 47f);

            // Once fed, the spider should ignore both a player 15 m away and a second manticoil:
            // no curiosity line and only one sighting logged.
            StandBy(s, 15f, false);
            Round.SpawnManticoil(new Vector3(at.x - 6f, 0f, at.z + 5f));
            Engine.Run(8f, 0.05f);
            Assert.False(Logged("gets curious"));
            Assert.Single(Log, l => l.Contains("spots a manticoil"));
        }

        [Fact]
        public void WithoutTreesTheJumperWaitsOnTheGroundCreepsUpAndLeaps()
        {
            // With trees off, it must wait on the ground (y below 1). From 10 m it has to creep
            // in, and RunUntil gives it up to 16 s to rear.
            Plugin.JumpingSpiderTrees.Value = false;
            Plugin.JumpingSpiderHunger.Value = false;
            Plugin.JumpingSpiderHuntChance.Value = 100;
            SandSpiderAI s = LandWithOneJumper();
            Assert.False(Logged("waits up a tree"));
            Assert.True(s.meshContainer.position.y < 1f);
            PlayerControllerB me = StandBy(s, 10f, false);
            Assert.True(RunUntil(() => Logged("Jumping spider: rears up"), 16f));
            // Reared up, its front legs are lifted above its back legs (7: front left, 4: back left).
            Engine.Run(0.3f, 0.05f);
            // The 0.3 s run lets the rearing pose build before the height gap, which must exceed
            // 0.3 m, is measured.
            Assert.True(s.legTargets[7].position.y - s.legTargets[4].position.y > 0.3f);
            Engine.Run(16f, 0.05f);
            Assert.True(Logged("Jumping spider: bites Player #0 for 25."));
            Assert.Equal(75, me.health);
        }

        [Fact]
        public void JumperThatRollsNoHuntLosesInterest()
        {
            Plugin.JumpingSpiderHunger.Value = false;
            // A hunt chance of 0 makes curiosity always end in lost interest, so health stays 100.
            Plugin.JumpingSpiderHuntChance.Value = 0;
            SandSpiderAI s = LandWithOneJumper();
            PlayerControllerB me = StandBy(s, 2.5f, false);
            Engine.Run(16f, 0.05f);
            Assert.True(Logged("Jumping spider: loses interest."));
            Assert.Equal(100, me.health);
        }

        [Fact]
        public void StalkingJumperHopsToATreeNearerItsPrey()
        {
            Plugin.JumpingSpiderHunger.Value = false;
            Plugin.JumpingSpiderHuntChance.Value = 100;
            // A planted tree at (20, 0, -50.5) gives the spider a perch 7.5 m from where the
            // player will stand. The spider must start at TreeSpots[3] and, while stalking, end up
            // over this new tree, still above 3 m.
            Vector3 near = new Vector3(20f, 0f, -50.5f);
            PlantTree(near);
            SandSpiderAI s = LandWithOneJumper();
            Assert.True(Flat(s.meshContainer.position, StandInRound.TreeSpots[3]) < 1f);
            PlayerControllerB me = Round.LocalPlayer;
            Round.MovePlayer(me, new Vector3(20f, 0f, -58f));
            me.transform.rotation = Quaternion.LookRotation(Vector3.back);
            Engine.Run(16f, 0.05f);
            Assert.True(Logged("Jumping spider: decides to hunt."));
            Assert.True(Flat(s.meshContainer.position, near) < 1f);
            Assert.True(s.meshContainer.position.y > 3f);
        }

        [Fact]
        public void MoonWithTenTreesGetsItsTreeMoonJumpers()
        {
            // Five planted trees, together with the level's own, make the ten that the log
            // reports. Two tree-moon jumpers are required even though the base jumper count is 0.
            Plugin.JumpingSpidersOnTreeMoons.Value = 2;
            Plugin.JumpingSpiders.Value = 0;
            for (int i = 0; i < 5; i++) PlantTree(new Vector3(-10f + 20f * i, 0f, 45f));
            Round.LoadLevel();
            Engine.Frame();
            Assert.True(Logged("Jumping spiders: this moon has trees (10), at least 2 are placed."));
            Assert.Equal(2, Object.FindObjectsOfType<SandSpiderAI>().Count(Jumper.Is));
        }

        [Fact]
        public void TulipSnakeClingingToANearbyPlayerIsStillHuntedAndCaught()
        {
            SandSpiderAI s = LandWithOneJumper();
            PlayerControllerB me = StandBy(s, 4f, true);
            // The snake is spawned on the player, its agent is disabled so it cannot walk off, and
            // it is marked as clinging 1.8 m up. StandBy with looking true puts the player 4 m
            // away facing the spider. The spider must catch the snake, then drop the meal because
            // the player is near, and never hurt the player.
            FlowerSnakeEnemy snake = Round.SpawnTulipSnake(me.transform.position);
            snake.agent.enabled = false;
            snake.clingingToPlayer = me;
            snake.transform.position = me.transform.position + Vector3.up * 1.8f;
            Engine.Run(4f, 0.05f);
            Assert.True(Logged("Jumping spider: spots a tulip snake clinging to a player, hunts it."));
            Assert.True(Logged("Jumping spider: catches a tulip snake that was clinging to a player."));
            Assert.True(Logged("Jumping spider: a player came too close, it abandons its meal."));
            Assert.True(snake.isEnemyDead);
            Assert.Equal(100, me.health);
        }

        [Fact]
        public void JumperKilledUpATreeFallsToTheGround()
        {
            SandSpiderAI s = LandWithOneJumper();
            Assert.True(s.meshContainer.position.y > 3f);
            // Killed while up a tree, its mesh must be back at height 0, to two decimals, within 2
            // s.
            s.KillEnemyOnOwnerClient();
            Engine.Run(2f, 0.05f);
            Assert.Equal(0f, s.meshContainer.position.y, 2);
        }

        [Fact]
        public void DeadManticoilIsPutInItsLandedPoseAndStoppedAfterTwoAndAHalfSeconds()
        {
            // The bird is made to glide and fall freely, then killed. The landed pose (gliding
            // false, elevation 0.02) must apply at once. The body stays simulated at 2.3 s and is
            // kinematic with zero velocity by 2.7 s, which brackets the 2.5 s in the test name.
            DoublewingAI bird = Round.SpawnManticoil(Round.Outdoors);
            Engine.Frame();
            bird.creatureAnimator.SetBool("gliding", true);
            bird.birdRigidbody.isKinematic = false;
            bird.birdRigidbody.velocity = new Vector3(0f, -4f, 2f);
            bird.KillEnemyOnOwnerClient();
            Assert.False(bird.creatureAnimator.GetBool("gliding"));
            Assert.Equal(0.02f, bird.bodyAnimator.GetFloat("elevation"));
            Engine.Run(2.3f, 0.05f);
            Assert.False(bird.birdRigidbody.isKinematic);
            Engine.Run(0.4f, 0.05f);
            Assert.True(bird.birdRigidbody.isKinematic);
            Assert.Equal(Vector3.zero, bird.birdRigidbody.velocity);
        }
    }
}
