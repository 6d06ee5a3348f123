/*
 * Holds one bounded integer setting and its config entry.
 */
using BepInEx.Configuration;
namespace LanleVo.RaceWorkshop {
public sealed class WorkshopOption { public string key,title; public int value,defaultValue,min,max; public ConfigEntry<int> config; }
}
