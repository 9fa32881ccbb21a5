/*
 * Checks that a still sand spider fades to a set opacity floor, and turns solid again when it
 * chases, moves or has a player within reveal range. Shown reads the alpha the screen would show
 * straight from the renderer materials. Each test sets Plugin values, spawns a spider through
 * Round and advances time in 0.05 s steps with Engine.Run. It then compares Shown with
 * SpiderFadePatch.HiddenState. The asserts treat HiddenState as -1 when fading never applies, 0
 * while the spider counts as visible and 1 once it counts as faded, even if a nearby player still
 * sees it solid.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class FadeTests : RoundTest
    {
        // What the screen shows: the lowest colour alpha among the spider's mesh materials.
        private static float Shown(SandSpiderAI s)
        {
            // The start value of 1 makes a spider with no matching material read as fully solid.
            // Passing true includes inactive children. Taking the minimum means any single faded
            // material shows in the result.
            float a = 1f;
            foreach (Renderer r in s.GetComponentsInChildren<Renderer>(true))
                if (r is SkinnedMeshRenderer || r is MeshRenderer)
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && m.HasProperty("_BaseColor"))
                            a = Mathf.Min(a, m.GetColor("_BaseColor").a);
            return a;
        }

        /// <summary>
        /// Only spawns the spider at the indoor point plus the offset. The tests count on it being
        /// sent nowhere, so it stays still.
        /// </summary>
        private SandSpiderAI StillSpider(Vector3 offset)
        {
            return Round.SpawnSpider(Round.Indoors + offset);
        }

        [Fact]
        public void StillSpiderFadesToItsFloorOverTheFadeSeconds()
        {
            Plugin.WaitingFadeSeconds.Value = 4f;
            Plugin.WaitingOpacityPercent.Value = 20f;
            SandSpiderAI spider = StillSpider(new Vector3(8f, 0f, 0f));
            // This is 2.5 s into a 4 s fade toward 0.2. A linear fade from 1 to 0.2 would read 1 -
            // 0.8 * 2.5 / 4 = 0.5 here, and the 0.5 to 0.7 window allows for a fade still in
            // progress. HiddenState stays 0 until the fade completes.
            Engine.Run(2.5f, 0.05f);
            Assert.InRange(Shown(spider), 0.5f, 0.7f);
            Assert.Equal(0, SpiderFadePatch.HiddenState(spider));
            // At 5 s the 4 s fade is over, so the alpha rests on the 20% floor and the state flips
            // to 1.
            Engine.Run(2.5f, 0.05f);
            Assert.InRange(Shown(spider), 0.19f, 0.21f);
            Assert.Equal(1, SpiderFadePatch.HiddenState(spider));
            // WaitingDissolve (on by default) fades it with the Barber's dissolve shader; off, smoothly.
            Assert.Equal("Shader Graphs/BarberDissolve", spider.spiderNormalMesh.sharedMaterial.shader.name);
            // Turning dissolve off swaps the mesh back to the lit shader within one frame and
            // keeps the 0.2 alpha.
            Plugin.WaitingDissolve.Value = false;
            Engine.Frame(0.05f);
            Assert.Equal("HDRP/Lit", spider.spiderNormalMesh.sharedMaterial.shader.name);
            Assert.InRange(Shown(spider), 0.19f, 0.21f);
        }

        [Fact]
        public void ChasingOrMovingSpiderIsSolidAgain()
        {
            SandSpiderAI spider = StillSpider(new Vector3(8f, 0f, 0f));
            Engine.Run(3f, 0.05f);
            spider.targetPlayer = Round.LocalPlayer;
            // State 2 with a target is the chase. Within 0.6 s the spider must be back at full
            // alpha and state 0.
            spider.SwitchToBehaviourState(2);
            Engine.Run(0.6f, 0.05f);
            Assert.Equal(1f, Shown(spider));
            Assert.Equal(0, SpiderFadePatch.HiddenState(spider));

            spider.targetPlayer = null;
            spider.SwitchToBehaviourState(0);
            Engine.Run(3f, 0.05f);
            Assert.Equal(1, SpiderFadePatch.HiddenState(spider));
            // A destination 16 m across makes it move, and movement alone must undo a state of 1.
            spider.SetDestinationToPosition(Round.Indoors + new Vector3(-8f, 0f, 0f));
            Engine.Run(0.8f, 0.05f);
            Assert.Equal(1f, Shown(spider));
            Assert.Equal(0, SpiderFadePatch.HiddenState(spider));
        }

        [Fact]
        public void PlayerWithinRevealMetersSeesItSolid()
        {
            Plugin.WaitingRevealMeters.Value = 3f;
            // At 2.5 m the spider is inside the 3 m reveal radius. It still reaches state 1, but
            // the local player sees it at alpha 1.
            SandSpiderAI spider = StillSpider(new Vector3(2.5f, 0f, 0f));
            Engine.Run(3f, 0.05f);
            Assert.Equal(1f, Shown(spider));
            Assert.Equal(1, SpiderFadePatch.HiddenState(spider));
        }

        [Fact]
        public void NothingFadesWithTheWaitingFadeOff()
        {
            Plugin.WaitingFadeEnabled.Value = false;
            SandSpiderAI spider = StillSpider(new Vector3(8f, 0f, 0f));
            Engine.Run(3f, 0.05f);
            Assert.Equal(1f, Shown(spider));
            Assert.Equal(-1, SpiderFadePatch.HiddenState(spider));
        }

        [Fact]
        public void CeilingCloakReachesTheRenderers()
        {
            // The waiting fade is off, so a 0.3 alpha can only come from the ceiling cloak, which
            // takes the same opacity percent.
            Plugin.WaitingFadeEnabled.Value = false;
            Plugin.WaitingOpacityPercent.Value = 30f;
            Plugin.CeilingChance.Value = 100f;
            Round.MovePlayer(Round.LocalPlayer, Round.Outdoors);
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(8f, 0f, 0f));
            // Polls in half-second steps for at most 30 s until the ceiling placement is logged.
            // The extra half second after the loop lets the cloak reach the renderers.
            for (int i = 0; i < 60 && !Logged("Ceiling spider: in place, waiting"); i++)
                Engine.Run(0.5f, 0.05f);
            Engine.Run(0.5f, 0.05f);
            Assert.InRange(Shown(spider), 0.29f, 0.31f);
        }

        [Fact]
        public void BrackenInAmbushTreatsAFadedSpiderAsGone()
        {
            // No venom makes the touch wrap at once. A 100% steal chance with no delay lets the
            // Bracken act as soon as its rule allows.
            Plugin.VenomSeconds.Value = 0f;
            Plugin.BrackenStealChancePercent.Value = 100f;
            Plugin.BrackenStealDelaySeconds.Value = 0f;
            PlayerControllerB victim = Round.LocalPlayer;
            Round.MovePlayer(victim, Round.Corridor);
            SandSpiderAI spider = Round.SpawnSpider(Round.Corridor + new Vector3(1f, 0f, 0f));
            Engine.Run(1.5f, 0.05f);
            spider.OnCollideWithPlayer(victim.playerCollider);
            Engine.Run(6f, 0.05f);
            spider.SpiderHangBodyServerRpc();
            Engine.Run(3f, 0.05f);
            // Hung and left 3 s, the spider has faded, and that faded state is what the Bracken's
            // check relies on.
            Assert.Equal(1, SpiderFadePatch.HiddenState(spider));

            // Behind the corridor wall, out of the cocoon's sight; the 3 s stillness rule alone
            // would keep it waiting longer than this.
            Round.SpawnBracken(Round.Corridor + new Vector3(0f, 0f, 10f));
            Engine.Run(1.5f, 0.05f);
            Assert.True(Logged("Bracken leaves its hiding place: the cocoon is hung and the spider is out of sight."));
        }
    }
}
