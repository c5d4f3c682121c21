/*
 * Keeps a loaded flag in a string dictionary under one key: Store sets it to "1", Ready checks for
 * exactly "1", and Consume removes it and resets any existing crossbowLoaded entry to "false".
 */
using System.Collections.Generic;
namespace AscendantEnchantments;

internal static class ChariotStorage
{
    internal const string Key="aae_chariot_loaded";
    internal static bool Ready(IDictionary<string,string> data)=>data!=null&&data.TryGetValue(Key,out var value)&&value=="1";
    internal static void Store(IDictionary<string,string> data){data[Key]="1";}
    internal static void Consume(IDictionary<string,string> data)
    {
        if(data==null)return;
        data.Remove(Key);
        if(data.ContainsKey("crossbowLoaded"))data["crossbowLoaded"]="false";
    }
}
