/*
 * Temporarily points HitSource.FiringWeapon at the weapon behind a stamp, switches a weapon's
 * attack over to needing a reload, and turns a held button into single presses. SourceWeaponScope
 * is meant for a using block: the constructor swaps the firing weapon in and Dispose puts the old
 * one back. Errors are passed to CombatFault.Report and never rethrown.
 */
namespace AscendantEnchantments; using EpicLoot.src.Magic.MagicItemEffects.Helpers; using HarmonyLib; using Jotunn.Utils; using System; using System.Collections.Generic; using System.Reflection; using UnityEngine;
internal sealed class SourceWeaponScope:IDisposable{ private static readonly MethodInfo setter=AccessTools.PropertySetter(typeof(HitSource),"FiringWeapon"); private readonly ItemDrop.ItemData previous; private readonly bool entered; internal SourceWeaponScope(Stamp stamp){ try{
 // The weapon is looked up in order: the stamp's own reference, then the same field again after
 // SourceWeapons.Restore, then the local player's current weapon if its drop prefab name equals
 // stamp.Weapon.
 if(stamp==null)return; ItemDrop.ItemData weapon=stamp.SourceWeapon; if(weapon==null){SourceWeapons.Restore(stamp);weapon=stamp.SourceWeapon;}
 if(weapon==null&&Player.m_localPlayer){ItemDrop.ItemData current=Player.m_localPlayer.GetCurrentWeapon();if(current?.m_dropPrefab&&current.m_dropPrefab.name==stamp.Weapon)weapon=current;}
 // entered is set only after a successful swap, so a scope that found no weapon does nothing when
 // disposed.
 if(weapon==null||setter==null)return;previous=HitSource.FiringWeapon;setter.Invoke(null,new object[]{weapon});entered=true; }catch(Exception ex){CombatFault.Report("Source weapon attribution",ex);} }
 public void Dispose(){ if(entered){ try{setter.Invoke(null,new object[]{previous});}catch(Exception ex){CombatFault.Report("Source weapon context restore",ex);} } }
}
internal static class CrossbowCompatibility { internal static bool Begin(ItemDrop.ItemData item){ if(item?.m_shared?.m_attack==null)return false;
 // An attack that already requires a reload skips to clearing the flags. Otherwise the method goes
 // on only when "crossbowLoaded_changed" parses as true.
 if(!item.m_shared.m_attack.m_requiresReload){if(!item.m_customData.TryGetValue("crossbowLoaded_changed",out string previousValue)||!bool.TryParse(previousValue,out bool changed)||!changed)return false;
 // The item gets a shallow copy of its shared data and a cloned attack, so the original SharedData
 // object is left unchanged.
 ItemDrop.ItemData.SharedData requirement=(ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object),"MemberwiseClone").Invoke(item.m_shared,null);
 requirement.m_attack=item.m_shared.m_attack.Clone();requirement.m_attack.m_requiresReload=true;item.m_shared=requirement;}
 item.m_customData.Remove("crossbowLoaded_changed");if(item.m_customData.ContainsKey("crossbowLoaded"))item.m_customData["crossbowLoaded"]="false";return true; } }
/// <summary>
/// Poll returns true only when the button goes from up to pressed or held. For example, the calls
/// (true,false), (false,true), (false,false) return true, false, false.
/// </summary>
internal sealed class SpecialPressGate { private bool down; internal bool Poll(bool pressed,bool held){bool now=pressed||held;bool fresh=now&&!down;down=now;return fresh;} internal void Reset(){down=false;} }
