/*
 * Checks server-to-client settings sync over a fake ZNet connection. Connecting pushes the
 * server's threshold, flee blacklist and combat companions to the client, and SyncedConfig then
 * reports them in place of the local values. Destroying the client drops them again. A package too
 * short to read is only logged, and a sync that reaches a server changes nothing.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using static TorvaNex.Tests.World;

namespace TorvaNex.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Server and client share one process and so one set of config entries: the server's
        /// values stand in them while it sends, then the client's own come back.
        /// </summary>
        private static ZNetPeer ConnectToServerWith(ZNet server, ZNet client, float threshold, string blacklist, string companions)
        {
            // The client's own values are saved first so they can be put back once the server's
            // have been sent.
            float ownThreshold = OdinOttiPlugin.ThreatThreshold.Value;
            string ownBlacklist = OdinOttiPlugin.FleeBlacklist.Value;
            string ownCompanions = OdinOttiPlugin.TamedCombatCompanions.Value;
            OdinOttiPlugin.ThreatThreshold.Value = threshold;
            OdinOttiPlugin.FleeBlacklist.Value = blacklist;
            OdinOttiPlugin.TamedCombatCompanions.Value = companions;
            // The server's values must be in the entries during this call, because that is when
            // they are sent; restoring them afterwards leaves what the client received untouched.
            ZNetPeer peer = ZNet.Connect(server, client);
            OdinOttiPlugin.ThreatThreshold.Value = ownThreshold;
            OdinOttiPlugin.FleeBlacklist.Value = ownBlacklist;
            OdinOttiPlugin.TamedCombatCompanions.Value = ownCompanions;
            return peer;
        }

        [Fact]
        public void ClientUsesTheServersSettingsUntilItLeaves()
        {
            using var world = new World();
            Player player = world.AddPlayer();
            Character greyling = world.AddCreature("Greyling", 10f, 0f, 10f);
            Character boar = world.AddCreature("Boar", -5f, 0f, 30f);
            boar.m_tamed = true;
            // With the local 1.5 threshold, a 10-courage greyling facing a 30-threat player flees,
            // and a tamed boar is not a combat companion.
            MonoBehaviour.RunFrame();
            Assert.True(ProvocationManager.IsFleeing(greyling));
            Assert.False(ThreatManager.IsCombatTamed(boar));

            ZNet server = world.AddObject<ZNet>("Server", 0f, 0f);
            server.m_isServer = true;
            ZNet client = world.AddObject<ZNet>("Client", 0f, 0f);
            // The server sends threshold 4, blacklists Greyling from fleeing and names Boar as a
            // combat companion.
            ConnectToServerWith(server, client, 4f, "Greyling", "Boar");
            MonoBehaviour.RunFrame();
            Assert.Equal(4f, SyncedConfig.ThreatThreshold);
            Assert.False(ProvocationManager.IsFleeing(greyling));
            // Once blacklisted, the greyling targets the player instead of running.
            Assert.Same(player, AI(greyling).GetTargetCreature());
            Assert.True(ThreatManager.IsCombatTamed(boar));

            // Destroying the client's ZNet reverts SyncedConfig to local values straight away,
            // without another frame.
            UnityEngine.Object.Destroy(client.gameObject);
            Assert.Equal(1.5f, SyncedConfig.ThreatThreshold);
            Assert.False(ThreatManager.IsCombatTamed(boar));
        }

        [Fact]
        public void ShortPackageIsLoggedAndChangesNothing()
        {
            using var world = new World();
            ZNet server = world.AddObject<ZNet>("Server", 0f, 0f);
            server.m_isServer = true;
            ZNetPeer toClient = ConnectToServerWith(server, world.AddObject<ZNet>("Client", 0f, 0f), 4f, "", "");
            // Holds a single float, far less than a full sync payload.
            var shortPackage = new ZPackage();
            shortPackage.Write(9f);
            // The failure is written to the console, so output is captured and then restored in
            // finally, so later tests still write to the real console.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                toClient.m_rpc.Invoke("OdinOttiSyncConfig", shortPackage);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Failed to deserialize server configuration sync", log.ToString());
            // The values synced on connect survive the bad package.
            Assert.Equal(4f, SyncedConfig.ThreatThreshold);
        }

        [Fact]
        public void SyncReachingAServerIsIgnored()
        {
            using var world = new World();
            ZNet client = world.AddObject<ZNet>("Client", 0f, 0f);
            ZNet server = world.AddObject<ZNet>("Server", 0f, 0f);
            server.m_isServer = true;
            ConnectToServerWith(server, client, 4f, "", "");
            // The 4 sent here is not applied: SyncedConfig still reports the local 1.5.
            Assert.Equal(1.5f, SyncedConfig.ThreatThreshold);
        }
    }
}
