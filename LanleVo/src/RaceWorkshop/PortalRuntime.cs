/*
 * Plain data holders: two linked identifiers with an id, a per-player draft, and a position with
 * expiry.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanleVo.RaceWorkshop;

sealed class PortalPair
{
 internal ulong a,b; internal int id;
}
sealed class PortalDraft
{
 internal ulong tool,first,client; internal int player;
}
sealed class PortalTransit
{
 internal Vector3 position; internal float expires;
}
