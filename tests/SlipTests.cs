/*
 * Covers small slips in lobby bookkeeping and in the web pull. The version tests have client 1
 * request the config and, where shown, send its version, then wait 7 s for the missing-version
 * warning. A host that shuts down and hosts again must treat a rejoining id 1 as new, and a
 * shutdown during the wait must stay silent. The web test compares the pull force at its start
 * with its peak.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SpiderCocoon.Tests
{
    public class SlipTests : RoundTest
    {
        [Fact]
        public void HostThatHostsAgainForgetsTheClientsOfItsLastLobby()
        {
            Round.AddPlayer(1, Round.Indoors + new Vector3(2f, 0f, 0f));
            // The request comes from client 1 with a one-byte payload.
            Round.Net.CustomMessagingManager.Receive(ConfigSync.RequestName, 1, new byte[] { 1 });
            using (FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp))
            {
                // The client answers with this build's own version string.
                w.WriteValueSafe(VersionCheck.Mine(), false);
                Round.Net.CustomMessagingManager.Receive(VersionCheck.Name, 1, w.ToArray());
            }
            // 7 s is longer than the wait, so a missing version would have been logged by now.
            Engine.Run(7f);
            Assert.False(Logged("sent no version"));

            // The host leaves and hosts again; a client with the same id sends no version.
            Round.Net.Shutdown();
            Engine.Frame();
            Round.Net.StartHost();
            Round.Net.ConnectClient(1);
            Engine.Frame();
            Round.Net.CustomMessagingManager.Receive(ConfigSync.RequestName, 1, new byte[] { 1 });
            Engine.Run(7f);
            Assert.True(Logged("(client 1) sent no version"));
        }

        [Fact]
        public void WaitFromALobbyTheHostLeftSaysNothing()
        {
            Round.AddPlayer(1, Round.Indoors + new Vector3(2f, 0f, 0f));
            Round.Net.CustomMessagingManager.Receive(ConfigSync.RequestName, 1, new byte[] { 1 });
            using (FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp))
            {
                w.WriteValueSafe(VersionCheck.Mine(), false);
                Round.Net.CustomMessagingManager.Receive(VersionCheck.Name, 1, w.ToArray());
            }
            Engine.Run(1f);
            Round.Net.Shutdown();
            Engine.Run(7f);
            Assert.False(Logged("sent no version"));
        }

        [Fact]
        public void WebPullPeaksAtItsMultipleOfTheStart()
        {
            PlayerControllerB player = Round.LocalPlayer;
            SandSpiderAI spider = Round.SpawnSpider(Round.Indoors + new Vector3(6f, 0f, 0f));
            Engine.Run(0.5f);
            SpiderWeb.Start(spider, player);
            Engine.Run(0.4f);
            // Zeroing external forces leaves the next frame's value to the pull alone.
            player.externalForces = Vector3.zero;
            Engine.Frame();
            float start = player.externalForces.magnitude;
            Engine.Run(4.6f);
            // The pull has reeled them in by now; the peak is read from where it began.
            Round.MovePlayer(player, Round.Indoors);
            Engine.Frame();
            float peak = player.externalForces.magnitude;
            Assert.True(start > 0f);
            // The peak is about five times the starting pull.
            Assert.InRange(peak / start, 4.9f, 5.05f);
        }
    }
}
