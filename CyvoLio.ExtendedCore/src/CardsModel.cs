/*
 * CardDefinition holds what a mod supplies for one card, including optional callbacks.
 * CoreCards.Register copies it into a CardHandle. The catalog build later fills in the handle's
 * source obstacle and cloned ObstacleDescription.
 */
using System;
using Obstacles;
using UnityEngine;

namespace CyvoLio.ExtendedCore;
public sealed class CardDefinition { public string Id{get;set;} public string ModuleId{get;set;} public string Name{get;set;} public string Description{get;set;} public ObstacleDescription.ObstacleRarity Rarity{get;set;}=ObstacleDescription.ObstacleRarity.Common; public Func<ObstacleDescription.ObstacleRarity> ResolveRarity{get;set;} public CardTemplate Template{get;set;} public bool Hidden{get;set;}public int? LegacyAffixTag{get;set;}public Func<Texture2D> LoadArtwork{get;set;}public Action<CorePlacedObject> Attach{get;set;}public Action<Obstacle> NetworkSpawned{get;set;}public Action<Player.PlayerData> ModifierSelected{get;set;} }
/// <summary>
/// AffixTag is assigned at registration. Spawned obstacles carry it as their affix index, which is
/// how patches map a network object back to its card.
/// </summary>
public sealed class CardHandle{ internal readonly CardDefinition Definition;internal ObstacleDescription Source;public string Id=>Definition.Id;public int AffixTag{get;internal set;}public ObstacleDescription Description{get;internal set;}internal CardHandle(CardDefinition d){Definition=d;}}
/// <summary>
/// The template decides what is cloned: Pickup uses one fixed game entry, DeleteTool uses an
/// obstacle whose prefab has ObstacleDelete, and Modifier uses the first turret.
/// </summary>
public enum CardTemplate{Pickup,DeleteTool,Modifier}
