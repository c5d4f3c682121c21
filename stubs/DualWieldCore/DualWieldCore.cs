// Stand-in for DualWieldCore (Ketanol.DualWieldCore, a mod letting players wield two one-handed weapons):
// its plugin entry and the Equipment.SupportedWeapon check other mods patch.
using System.Runtime.CompilerServices;
using BepInEx;

namespace DualWieldCore
{
    [BepInPlugin("Ketanol.DualWieldCore", "DualWieldCore", "1.0.0")]
    public class DualWieldCorePlugin : BaseUnityPlugin { }

    public static class Equipment
    {
        /// <summary>Whether a weapon may be dual-wielded: one-handed weapons.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SupportedWeapon(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
    }
}
