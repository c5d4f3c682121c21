/*
 * Reads and writes Rule objects as JSON holding only the fields its kind uses, and checks those
 * fields against allowed ranges. The kind is never stored; it is found by matching the rule's
 * Weapon against the default settings, so Weapon must equal a default weapon. Reading starts from
 * a fresh default rule for that kind and overwrites only the properties present, so absent fields
 * keep default values. Validate is a separate step that the converter does not call.
 */
using System;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace AscendantEnchantments;

internal static class RuleFields
{
    /// <summary>
    /// Per kind, the Rule fields that are written, read and validated; the array order is the
    /// property order on write.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<Kind,string[]> Used=new()
    {
        [Kind.Ruler]=new[]{"Weapon","Chance","Multiplier","Radius","Duration","Delay","FieldDuration","FieldMultiplier","Slow"},
        [Kind.Rampage]=new[]{"Weapon","Chance","GeneratedProcChance","Multiplier","Duration","Count","MaxCount"},
        [Kind.FlameKing]=new[]{"Weapon","Chance","Multiplier","Radius","Delay"},
        [Kind.Oracle]=new[]{"Weapon","Multiplier","Radius","Duration","Heal"},
        [Kind.DeepSleep]=new[]{"Weapon","Chance","Multiplier"},
        [Kind.Flurry]=new[]{"Weapon","Multiplier","Radius","Delay","Count","MaxCount"},
        [Kind.Overdrive]=new[]{"Weapon","Chance","Multiplier","Duration","HasteStep","HasteMax"},
        [Kind.Impact]=new[]{"Weapon","Chance","Multiplier","Radius","Duration","Delay","Count","SecondaryMultiplier","ReloadSpeed"},
        [Kind.Gale]=new[]{"Weapon","Multiplier","Duration","Delay","Cooldown","ActionSpeed"},
        [Kind.Chariot]=new[]{"Weapon","Multiplier","Radius","Count","SecondaryMultiplier","Cooldown"}
    };
    internal static Kind KindFor(string weapon)
    {
        // Matches default weapons only, so a rule whose Weapon differs from every default cannot
        // be written or read.
        foreach(var kv in Settings.Defaults().Effects)if(kv.Value.Weapon==weapon)return kv.Key;
        throw new JsonSerializationException("Unknown effect weapon: "+weapon);
    }
    /// <summary>
    /// Null for a name that is not a public instance field of Rule, which then throws at the
    /// caller's GetValue or SetValue.
    /// </summary>
    internal static FieldInfo Field(string name)=>typeof(Rule).GetField(name,BindingFlags.Public|BindingFlags.Instance);
    internal static void Validate(Kind kind,Rule rule)
    {
        foreach(var name in Used[kind])
        {
            if(name=="Weapon")continue;
            // Every used field but Weapon becomes a double, so one set of checks covers integer
            // and float fields.
            var value=Convert.ToDouble(Field(name).GetValue(rule),CultureInfo.InvariantCulture);
            if(double.IsNaN(value)||double.IsInfinity(value)||value<0)throw new Exception("Invalid "+kind+"."+name);
            bool bad=false;
            switch(name)
            {
                case "Chance":case "GeneratedProcChance":bad=value>1;break;
                // Slow must stay below 1 because speed is later scaled by 1-Slow; 0.3 leaves 70%,
                // while 1 would stop movement entirely.
                case "Slow":bad=value>=1;break;
                case "Delay":case "Duration":bad=value<=0;break;
                case "FieldDuration":bad=value<=0||value>30;break;
                // Counts must lie in 1..20, so zero, which passes the general non-negative check,
                // is rejected here.
                case "Count":case "MaxCount":bad=value<1||value>20;break;
                case "Radius":bad=value>30;break;
                case "HasteMax":bad=value>3;break;
                case "ReloadSpeed":bad=value<1||value>10;break;
                case "ActionSpeed":bad=value<1||value>20;break;
            }
            if(bad)throw new Exception("Unsafe range "+kind+"."+name);
        }
    }
}
public sealed class RuleJsonConverter:JsonConverter
{
    public override bool CanConvert(Type type)=>type==typeof(Rule);
    public override void WriteJson(JsonWriter writer,object value,JsonSerializer serializer)
    {
        if(value==null){writer.WriteNull();return;}
        var rule=(Rule)value;var kind=RuleFields.KindFor(rule.Weapon);
        // Values go through the serializer, so any converters registered on it apply to each
        // field.
        writer.WriteStartObject();foreach(var name in RuleFields.Used[kind]){writer.WritePropertyName(name);serializer.Serialize(writer,RuleFields.Field(name).GetValue(rule));}
        writer.WriteEndObject();
    }
    public override object ReadJson(JsonReader reader,Type type,object existing,JsonSerializer serializer)
    {
        if(reader.TokenType==JsonToken.Null)return null;
        // Weapon is read first to choose the kind and its defaults; a missing or unknown Weapon
        // throws from KindFor.
        var obj=JObject.Load(reader);var kind=RuleFields.KindFor((string)obj["Weapon"]);var rule=Settings.Defaults().Effects[kind];
        foreach(var name in RuleFields.Used[kind])
            if(obj.TryGetValue(name,out var token)){var field=RuleFields.Field(name);field.SetValue(rule,token.ToObject(field.FieldType,serializer));}
        return rule;
    }
}
