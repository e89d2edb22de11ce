/*
 * Pushes the server's settings to each client and applies them there. On every new connection a
 * handler for the sync RPC is registered on the peer's channel. When a server sends peer info, it
 * also writes sixteen values into one package and invokes that RPC. The client reads them back and
 * passes them to SyncedConfig.OverrideServerConfig, so writer and reader must list the fields in
 * the same order with the same types. The debug HUD settings and the hotkey are never sent and
 * stay local. Destroying ZNet returns SyncedConfig to the local settings.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TorvaNex
{
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    public static class ZNet_OnNewConnection_Patch
    {
        public static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;

            // The handler is registered on servers too; it returns early there.
            peer.m_rpc.Register<ZPackage>("OdinOttiSyncConfig", RPC_OdinOttiSyncConfig);
        }

        private static void RPC_OdinOttiSyncConfig(ZRpc rpc, ZPackage pkg)
        {
            // A server keeps its own settings, and when ZNet.instance is null the values still
            // apply.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;

            // A short or malformed package throws during the reads, before the override call, so
            // SyncedConfig stays unchanged and only the error is logged.
            try
            {
                float threatThreshold = pkg.ReadSingle();
                float multiplayerRange = pkg.ReadSingle();
                float spawnerDefenseRange = pkg.ReadSingle();
                float spawnerDefenseMult = pkg.ReadSingle();
                float chaosCourageBoost = pkg.ReadSingle();
                float skillThreshold = pkg.ReadSingle();
                float staticThreatWeight = pkg.ReadSingle();
                float skillWeaponWeight = pkg.ReadSingle();
                float skillDefenseWeight = pkg.ReadSingle();
                float biomeTierDiff = pkg.ReadSingle();
                float bossDefeatedMult = pkg.ReadSingle();
                bool dungeonsExcluded = pkg.ReadBool();
                bool raidsExcluded = pkg.ReadBool();
                bool activeBossesExcluded = pkg.ReadBool();
                string tamedCombatCompanions = pkg.ReadString();
                string fleeBlacklist = pkg.ReadString();

                // The argument order must match the read order above.
                SyncedConfig.OverrideServerConfig(
                    threatThreshold,
                    multiplayerRange,
                    spawnerDefenseRange,
                    spawnerDefenseMult,
                    chaosCourageBoost,
                    skillThreshold,
                    staticThreatWeight,
                    skillWeaponWeight,
                    skillDefenseWeight,
                    biomeTierDiff,
                    bossDefeatedMult,
                    dungeonsExcluded,
                    raidsExcluded,
                    activeBossesExcluded,
                    tamedCombatCompanions,
                    fleeBlacklist
                );

                OdinOttiPlugin.Log.LogInfo("[Odin's Otti] Successfully synchronized configuration from server!");
            }
            catch (Exception ex)
            {
                OdinOttiPlugin.Log.LogError($"[Odin's Otti] Failed to deserialize server configuration sync: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "SendPeerInfo")]
    public static class ZNet_SendPeerInfo_Patch
    {
        public static void Postfix(ZNet __instance, ZRpc rpc)
        {
            // Only a server or dedicated host sends. The values come from the local ConfigEntry
            // objects, not from SyncedConfig.
            if (__instance.IsServer() || __instance.IsDedicated())
            {
                ZPackage pkg = new ZPackage();
                // The write order here defines the wire format that RPC_OdinOttiSyncConfig reads.
                pkg.Write(OdinOttiPlugin.ThreatThreshold.Value);
                pkg.Write(OdinOttiPlugin.MultiplayerRange.Value);
                pkg.Write(OdinOttiPlugin.SpawnerDefenseRange.Value);
                pkg.Write(OdinOttiPlugin.SpawnerDefenseMultiplier.Value);
                pkg.Write(OdinOttiPlugin.ChaosCourageBoost.Value);
                pkg.Write(OdinOttiPlugin.SkillThreshold.Value);
                pkg.Write(OdinOttiPlugin.StaticThreatWeight.Value);
                pkg.Write(OdinOttiPlugin.SkillWeaponWeight.Value);
                pkg.Write(OdinOttiPlugin.SkillDefenseWeight.Value);
                pkg.Write(OdinOttiPlugin.BiomeTierDifferenceMultiplier.Value);
                pkg.Write(OdinOttiPlugin.BossDefeatedMultiplier.Value);
                pkg.Write(OdinOttiPlugin.DungeonsExcluded.Value);
                pkg.Write(OdinOttiPlugin.RaidsExcluded.Value);
                pkg.Write(OdinOttiPlugin.ActiveBossesExcluded.Value);
                pkg.Write(OdinOttiPlugin.TamedCombatCompanions.Value);
                pkg.Write(OdinOttiPlugin.FleeBlacklist.Value);

                // The RPC name must match the one registered in the OnNewConnection patch.
                rpc.Invoke("OdinOttiSyncConfig", pkg);

                OdinOttiPlugin.Log.LogInfo($"[Odin's Otti] Sent server configuration to peer: {rpc.GetSocket().GetHostName()}");
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    public static class ZNet_OnDestroy_Patch
    {
        public static void Postfix()
        {
            // Runs on each ZNet teardown, so values pushed by a server do not carry over into the
            // next session.
            SyncedConfig.ResetConfigToLocal();
            OdinOttiPlugin.Log.LogInfo("[Odin's Otti] Disconnected from server. Resetting to local configuration.");
        }
    }
}
