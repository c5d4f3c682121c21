/*
 * Holds several small gameplay helpers. Positional sounds are queued by cue with Enqueue and
 * played from a per-frame Update on a pool of reflected audio sources. A migration brings
 * settings.json, per-effect files and localization text up to revision 10, backing up what it
 * changes. A group of Harmony patches replaces the reload eitr drain of one named staff with a
 * flat charge per queued action, using ReloadTuning for the shared checks and its thread-static
 * Checking player to scope one probe patch. A field-lifetime shortener, an additive material
 * builder and two stamina arithmetic checks complete the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace AscendantEnchantments
{
    /// <summary>
    /// Requests are only queued by Enqueue and played later in Update, and the AudioClip and
    /// AudioSource types are reached only through reflection.
    /// </summary>
    internal static class AudioFeedback
    {
        /// <summary>
        /// Maps the cue names Enqueue accepts to the asset names searched for among loaded clips.
        /// Some cues share one asset and differ only by the volume and pitch chosen in Update.
        /// </summary>
        internal static readonly Dictionary<string, string> Clips = new Dictionary<string, string>{
            {"Ice","ZAIceshatterHit"}, {"Explosion","CC_SuperExplosion"}, {"Slash","Player_Movement_Sword_Hit_M_02"},
            {"Spear","Player_Movement_Sword_Hit_M_02"}, {"Ready","Player_Movement_Sword_Hit_Overlay_M_04"},
            {"SpearSmoke","Player_Movement_Sword_Hit_Overlay_M_04"}};
        private sealed class Request { public string Cue; public Vector3 Point;}
        /// <summary>
        /// End is the Plugin.Now time after which the voice counts as free again. A new voice has
        /// End zero, so it is free at once.
        /// </summary>
        private sealed class Voice { public GameObject Go; public Component Source; public double End; }
        private static readonly Queue<Request> pending = new Queue<Request>();
        private static readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Found clips are keyed by asset name, meaning the values of Clips, not by cue.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> clips = new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// Holds the last start time per cue. A repeat of the same cue within 0.04 seconds is
        /// dropped.
        /// </summary>
        private static readonly Dictionary<string, double> lastPlayed = new Dictionary<string, double>();
        /// <summary>
        /// Earliest Plugin.Now at which the next scan of loaded clips may run.
        /// </summary>
        private static double scanAt;
        private static Type clipType, sourceType;

        /// <summary>
        /// Unknown cues are ignored. The queue is capped at 32, and extra requests are dropped
        /// rather than deferred.
        /// </summary>
        internal static void Enqueue(string cue, Vector3 point)
        { if (Clips.ContainsKey(cue) && pending.Count < 32) pending.Enqueue(new Request { Cue = cue, Point = point }); }

        internal static void Update()
        {
            // Without a local player the queue is discarded, so stale positions never play later.
            if (!Player.m_localPlayer) { pending.Clear(); return; }
            // Drops voices whose GameObject was destroyed. Unity's overloaded bool test makes
            // destroyed objects read as false.
            voices.RemoveAll(v => !v.Go);
            // Both types are resolved by name once and cached. If either is missing, nothing plays
            // and the pending requests stay queued.
            clipType = clipType ?? AccessTools.TypeByName("UnityEngine.AudioClip");
            sourceType = sourceType ?? AccessTools.TypeByName("UnityEngine.AudioSource");
            if (clipType == null || sourceType == null) return;
            // The scan of all loaded clips runs at most once per 5 seconds, and only while a
            // request waits or fewer than five clips are cached.
            if (Plugin.Now >= scanAt && (pending.Count > 0 || clips.Count < 5))
            {
                scanAt = Plugin.Now + 5.0;
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(clipType))
                    if (o && Clips.ContainsValue(o.name)) clips[o.name] = o;
            }
            // Grows the pool by at most one voice per frame, up to 16. A voice is added when the
            // player is not attacking, or when a request waits and no voice is free.
            if (voices.Count < 16 && (pending.Count > 0 && !voices.Exists(v => v.Go && v.End <= Plugin.Now) || !Player.m_localPlayer.InAttack()))
            {
                GameObject go = new GameObject("AAE_PooledAudio");
                Component src = go.AddComponent(sourceType);
                // Makes the source fully 3D, with attenuation running from 3 to 45 metres.
                sourceType.GetProperty("playOnAwake").SetValue(src, false, null);
                sourceType.GetProperty("spatialBlend").SetValue(src, 1f, null);
                sourceType.GetProperty("minDistance").SetValue(src, 3f, null);
                sourceType.GetProperty("maxDistance").SetValue(src, 45f, null);
                voices.Add(new Voice { Go = go, Source = src });
            }
            while (pending.Count > 0)
            {
                Request r = pending.Dequeue();
                // Requests more than 60 metres from the local player are consumed without playing.
                if (Vector3.Distance(Player.m_localPlayer.transform.position, r.Point) > 60f) continue;
                double prev;
                // For example, the same cue requested again 0.03 seconds after it started is
                // skipped.
                if (lastPlayed.TryGetValue(r.Cue, out prev) && Plugin.Now - prev < 0.04) continue;
                UnityEngine.Object clip;
                // If the clip is not found yet or was unloaded, the request is consumed, not
                // retried.
                if (!clips.TryGetValue(Clips[r.Cue], out clip) || !clip) continue;
                // With no free voice the request is dropped, because the loop drains the whole
                // queue every frame.
                Voice v = voices.Find(x => x.Go && x.End <= Plugin.Now); if (v == null) continue;
                // Any reflection failure is swallowed. The voice then keeps its old End and
                // lastPlayed is not updated.
                try
                {
                    Transform t = v.Go.transform; t.position = r.Point;
                    sourceType.GetProperty("clip").SetValue(v.Source, clip, null);
                    sourceType.GetProperty("volume").SetValue(v.Source,
                        r.Cue == "SpearSmoke" ? 0.55f : r.Cue == "Slash" ? 0.5f : r.Cue == "Ready" ? 0.8f : 0.85f, null);
                    float pitch = r.Cue == "SpearSmoke" ? 0.7f : r.Cue == "Ready" ? 1.4f : 1f;
                    sourceType.GetProperty("pitch").SetValue(v.Source, pitch, null);
                    sourceType.GetMethod("Play", Type.EmptyTypes).Invoke(v.Source, null);
                    float length = (float)clipType.GetProperty("length").GetValue(clip, null);
                    // Busy time scales with pitch. For example, a 1.4 second clip at pitch 0.7
                    // keeps the voice busy for 1.4 / 0.7 + 0.05 = 2.05 seconds.
                    v.End = Plugin.Now + length / pitch + 0.05;
                    lastPlayed[r.Cue] = Plugin.Now;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Destroys the pooled objects and resets every cache. Because scanAt becomes zero, the
        /// next Update may rescan at once.
        /// </summary>
        internal static void Clear()
        {
            pending.Clear();
            foreach (Voice v in voices) if (v.Go) UnityEngine.Object.Destroy(v.Go);
            voices.Clear(); lastPlayed.Clear(); clips.Clear(); scanAt = 0;
        }
    }

    /// <summary>
    /// Upgrades a settings folder in place from any Revision below 10, copying each file to a
    /// backup folder before it is first rewritten.
    /// </summary>
    internal static class Migration
    {
        internal static void Apply(string folder)
        {
            string path = Path.Combine(folder, "settings.json");
            // With no settings file there is nothing to migrate.
            if (!File.Exists(path)) return;
            Newtonsoft.Json.Linq.JObject root = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
            // A missing Revision counts as 0. Revision 10 or higher returns before anything is
            // touched, which is what keeps the upgrade one-shot.
            int from = (int?)root["Revision"] ?? 0; if (from >= 10) return;
            Newtonsoft.Json.Linq.JObject effects = (Newtonsoft.Json.Linq.JObject)root["Effects"]; if (effects == null) throw new Exception("Missing Effects in settings.json");
            // The backup folder name depends on the starting revision, so each starting point gets
            // its own folder.
            string backup = Path.Combine(folder, from < 2 ? "backup-0.1.0" : from < 3 ? "backup-0.1.1" : from < 4 ? "backup-0.1.3" : from < 5 ? "backup-0.1.4" : from < 6 ? "backup-0.1.5" : from < 7 ? "backup-0.1.6" : from < 8 ? "backup-0.1.7" : from < 9 ? "backup-1.0.0" : "backup-1.0.1");
            // The original is copied only when that backup does not exist yet. A rerun after a
            // failure therefore keeps the first untouched copy.
            Directory.CreateDirectory(backup); if (!File.Exists(Path.Combine(backup, "settings.json"))) File.Copy(path, Path.Combine(backup, "settings.json"));
            // The steps are cumulative and later ones overwrite earlier values. From revision 0,
            // Impact Duration becomes 5, then 4, and the revision-6 step lowers it to 3.
            if (from < 2) { effects["Overdrive"]["Chance"] = 0.1f; effects["Impact"]["Chance"] = 0.4f; effects["Impact"]["Duration"] = 5f; effects["Gale"]["Delay"] = 0.05f; effects["Gale"]["Multiplier"] = 0.2f; effects["Gale"]["ActionSpeed"] = 10f; }
            if (from < 3) { effects["Impact"]["Duration"] = 4f; effects["Gale"]["Delay"] = 0.1f; effects["Gale"]["Duration"] = 5f; }
            if (from < 4) { effects["Ruler"]["Chance"] = 0.3f; effects["Impact"]["Chance"] = 0.4f; effects["Impact"]["ReloadSpeed"] = 4f; }
            if (from < 5) { effects["Rampage"]["Chance"] = 0.5f; effects["Flurry"]["Multiplier"] = 0.4f; effects["Oracle"]["Multiplier"] = 1.6f; }
            // Impact Duration is reduced by 1 and floored at 0.1. A missing value counts as 4, so
            // it becomes 3.
            if (from < 6) { effects["DeepSleep"]["Chance"] = 0.3f; effects["DeepSleep"]["Multiplier"] = 1.8f; effects["Ruler"]["FieldDuration"] = 5f; effects["Ruler"]["FieldMultiplier"] = 0.05f; effects["Impact"]["Duration"] = Math.Max(0.1f, ((float?)effects["Impact"]["Duration"] ?? 4f) - 1f); }
            if (from < 7) { effects["Ruler"]["FieldMultiplier"] = 0.1f; effects["Rampage"]["Multiplier"] = 0.9f; effects["Flurry"]["Multiplier"] = 0.5f; effects["Gale"]["Duration"] = 6f; effects["Gale"]["Multiplier"] = 0.3f; effects["Chariot"]["Radius"] = 5.7f; }
            if (from < 8) { effects["Rampage"]["Count"] = 2; effects["Rampage"]["MaxCount"] = 5; effects["Overdrive"]["Chance"] = 0.15f; effects["Overdrive"]["HasteMax"] = 2; effects["Flurry"]["Multiplier"] = 0.6f; effects["Chariot"]["Cooldown"] = 10; effects["Gale"]["Duration"] = 8; }
            if (from < 9) { effects["Rampage"]["Chance"] = 0.4f; effects["Rampage"]["GeneratedProcChance"] = 0.2f; }
            // Runs for every starting revision below 10, then stamps the current revision.
            effects["Rampage"]["Multiplier"] = 0.8f; root["Revision"] = 10;
            // Round-trips through Settings so that Validate can normalize the values. Each Kind's
            // JSON entry is then replaced by the object Validate leaves.
            Settings normalized = JsonConvert.DeserializeObject<Settings>(root.ToString());
            normalized.Validate();
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
                effects[k.ToString()] = Newtonsoft.Json.Linq.JObject.FromObject(normalized.Effects[k]);
            foreach (Kind k in Enum.GetValues(typeof(Kind)))
            {
                string child = Path.Combine(folder, "effects", k + ".json");
                if (!File.Exists(child)) continue;
                Newtonsoft.Json.Linq.JObject item = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(child));
                double? d = (double?)item["SelectionWeight"];
                // Only a missing weight, or one equal to 0.18 or 0.15 within 1e-6, is replaced
                // with 0.3. Any other value is kept.
                if (d != null && Math.Abs(d.Value - .18) > .000001 && Math.Abs(d.Value - .15) > .000001) continue;
                item["SelectionWeight"] = .3;
                Directory.CreateDirectory(Path.Combine(backup, "effects"));
                string c = Path.Combine(backup, "effects", k + ".json"); if (!File.Exists(c)) File.Copy(child, c);
                File.WriteAllText(child, item.ToString(Formatting.Indented));
            }
            // settings.json is written after the effect files. If the process stops earlier,
            // Revision on disk stays old and a rerun repeats the migration, skipping effect files
            // already at 0.3.
            File.WriteAllText(path, root.ToString(Formatting.Indented));
            // Each change is [key, expected old text, new text]. Text is replaced only on an exact
            // match, so edited translations survive. The calls run in order, so one string can
            // pass through several wordings in one run, as aae_chariot_desc does here and again in
            // the later calls.
            UpdateText(folder, backup, "Korean", new[]{new[]{"aae_ruler_desc","공격 시 일정 확률로 얼음검을 떨어뜨려 주변 적에게 피해를 주고 크게 둔화시킵니다.","공격 시 일정 확률로 얼음검을 떨어뜨려 주변 적을 둔화시키고 얼음 장판을 남깁니다."},new[]{"aae_oracle_desc","특수공격 시 자신과 아군을 치유하는 성역을 생성합니다.","특수공격으로 주변 적을 베고 자신과 아군을 치유하는 성역을 생성합니다."},new[]{"aae_chariot_desc","특수공격으로 다음 한 발을 특수탄으로 바꿉니다. 발사하면 세 발의 추가탄이 쏟아집니다.","특수공격으로 특수탄을 장전합니다. 탄이 닿은 곳에 세 발의 추가탄이 쏟아집니다."},new[]{"aae_flurry_desc","5회 적중할 때마다 적을 빠르게 다섯 번 추가로 베어냅니다.","5회 적중할 때마다 주변 적을 빠르게 다섯 번 베어냅니다."},new[]{"aae_impact_desc","공격 시 일정 확률로 무지개 폭발을 세 번 일으키고 마법 장판을 남깁니다.","공격 시 일정 확률로 무지개 폭발을 세 번 일으키고 마법 장판을 남기며, 다음 재장전이 크게 빨라집니다."},new[]{"aae_chariot_desc","특수공격으로 다음 한 발을 특수탄으로 바꿉니다. 명중하면 세 발의 추적탄이 쏟아집니다.","특수공격으로 특수탄을 장전합니다. 탄이 닿은 곳에 세 발의 추가탄이 쏟아집니다."}});
            UpdateText(folder, backup, "English", new[]{new[]{"aae_ruler_desc","Hits may drop an ice blade, damaging and greatly slowing nearby enemies.","Hits may drop an ice blade, slowing nearby enemies and leaving a damaging frost field."},new[]{"aae_oracle_desc","Secondary attacks create a sanctuary that heals you and allies.","Secondary attacks slash nearby enemies and create a sanctuary that heals you and allies."},new[]{"aae_chariot_desc","Secondary attack empowers your next shot. Firing releases three additional rounds.","Secondary attack loads a special round. Three additional rounds descend on its impact point."},new[]{"aae_flurry_desc","Every fifth hit unleashes five rapid extra slashes.","Every fifth hit unleashes five rapid slashes against nearby enemies."},new[]{"aae_impact_desc","Hits may trigger three rainbow explosions and leave a magic field.","Hits may trigger three rainbow explosions, leave a magic field, and greatly speed up your next reload."},new[]{"aae_chariot_desc","Secondary attack empowers your next shot. On impact, three seeking rounds descend.","Secondary attack loads a special round. Three additional rounds descend on its impact point."}});
            UpdateText(folder, backup, "Korean", new[]{new[]{"aae_impact_desc","공격 시 일정 확률로 무지개 폭발을 세 번 일으키고 마법 장판을 남기며, 다음 재장전이 크게 빨라집니다.","공격 시 일정 확률로 무지개 폭발을 세 번 일으키고 마법 장판을 남기며, 다음 충전이 크게 빨라집니다."}});
            UpdateText(folder, backup, "English", new[]{new[]{"aae_impact_desc","Hits may trigger three rainbow explosions, leave a magic field, and greatly speed up your next reload.","Hits may trigger three rainbow explosions, leave a magic field, and greatly speed up your next recharge."}});
            UpdateText(folder, backup, "Korean", new[]{new[]{"aae_chariot_desc","특수공격으로 특수탄을 장전합니다. 탄이 닿은 곳에 세 발의 추가탄이 쏟아집니다.","특수탄 적중 시 세 발의 폭발탄이 대상을 추적합니다. 빗나가면 착탄 지점을 공격합니다."}});
            UpdateText(folder, backup, "English", new[]{new[]{"aae_chariot_desc","Secondary attack loads a special round. Three additional rounds descend on its impact point.","Special rounds call down three explosive rounds that track the enemy hit, or strike the impact point on a miss."}});
            UpdateText(folder, backup, "Korean", new[]{new[]{"aae_rampage_desc","공격 시 일정 확률로 추적창을 소환합니다. 추적창은 최대 5개까지 유지됩니다.","공격 시 일정 확률로 추적창 2개를 소환합니다. 창으로 적을 처치하면 최대 5개까지 보충됩니다."}});
            UpdateText(folder, backup, "English", new[]{new[]{"aae_rampage_desc","Hits may summon a seeking spear. Up to five spears can remain active.","Hits may summon two seeking spears. Spear kills replenish your spears up to five."}});
            UpdateText(folder, backup, "Korean", new[]{new[]{"aae_rampage_desc","공격 시 일정 확률로 추적창 2개를 소환합니다. 창으로 적을 처치하면 최대 5개까지 보충됩니다.","공격 시 추적창 2개를 소환할 수 있습니다. 창의 적중으로도 발동하며, 창으로 처치하면 최대 5개까지 보충됩니다."}});
            UpdateText(folder, backup, "English", new[]{new[]{"aae_rampage_desc","Hits may summon two seeking spears. Spear kills replenish your spears up to five.","Hits may summon two seeking spears. Spear hits can also trigger this effect; spear kills replenish up to five."}});
        }

        /// <summary>
        /// A missing language file is skipped. A backup is made only when something changed, and
        /// only if none exists yet.
        /// </summary>
        private static void UpdateText(string folder, string backup, string language, string[][] changes)
        {
            string path = Path.Combine(folder, "localizations", language + ".json"); if (!File.Exists(path)) return;
            Newtonsoft.Json.Linq.JObject root = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path)); bool changed = false;
            foreach (string[] c in changes)
            { if ((string)root[c[0]] == c[1]) { root[c[0]] = c[2]; changed = true; } }
            if (!changed) return;
            string b = Path.Combine(backup, "localizations"); Directory.CreateDirectory(b);
            if (!File.Exists(Path.Combine(b, language + ".json"))) File.Copy(path, Path.Combine(b, language + ".json"));
            File.WriteAllText(path, root.ToString(Formatting.Indented));
        }
    }

    /// <summary>
    /// Replaces the staff's continuous reload eitr drain with a flat EitrCost, charged once per
    /// queued action.
    /// </summary>
    internal static class ReloadTuning
    {
        private static readonly System.Reflection.FieldInfo Run = AccessTools.Field(typeof(Character), "m_run");
        private static readonly System.Reflection.FieldInfo Move = AccessTools.Field(typeof(Character), "m_moveDir");
        private static readonly System.Reflection.FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");
        /// <summary>
        /// Records actions already charged. Because the table is weak, entries disappear along with
        /// the action objects.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> paid = new ConditionalWeakTable<object, object>();
        internal const float EitrCost = 30f;
        /// <summary>
        /// Set only while UpdateWeaponLoading runs for the local player with the staff. It is per
        /// thread because of ThreadStatic.
        /// </summary>
        [ThreadStatic] internal static Player Checking;

        /// <summary>
        /// Counts as sprinting when running, or when the run flag is set and move input has squared
        /// length above 0.0001.
        /// </summary>
        internal static bool Sprinting(Player p) { return p.IsRunning() || ((bool)Run.GetValue(p) && ((Vector3)Move.GetValue(p)).sqrMagnitude > .0001f); }
        internal static bool IsStaff(ItemDrop.ItemData w) { return w != null && w.m_dropPrefab && w.m_dropPrefab.name == "PrisvalliaIlluminant_CL"; }
        /// <summary>
        /// Returns the first queued action whose m_type converts to 2 and whose item is the current
        /// weapon, or null when there is none.
        /// </summary>
        internal static object Action(Player p)
        {
            System.Collections.IList queue = Queue.GetValue(p) as System.Collections.IList; if (queue == null) return null;
            foreach (object a in queue) if (Convert.ToInt32(AccessTools.Field(a.GetType(), "m_type").GetValue(a)) == 2 && AccessTools.Field(a.GetType(), "m_item").GetValue(a) == p.GetCurrentWeapon()) return a;
            return null;
        }
        /// <summary>
        /// True only when the player is not attacking, holds one of the two named weapons, and the
        /// matched action heads the queue. The queue must also be unpaused, with the current action
        /// animation equal to that action's animation.
        /// </summary>
        internal static bool Active(Player p)
        {
            if (!p || p.InAttack()) return false; ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (!IsStaff(w) && !(w != null && w.m_dropPrefab && w.m_dropPrefab.name == "RavalonAnnihilating_CL")) return false;
            var queue = Queue.GetValue(p) as System.Collections.IList; object a = Action(p);
            return queue != null && queue.Count > 0 && queue[0] == a && (float)AccessTools.Field(typeof(Player), "m_actionQueuePause").GetValue(p) <= 0f
                && (string)AccessTools.Field(typeof(Player), "m_actionAnimation").GetValue(p) == (string)AccessTools.Field(a.GetType(), "m_animation").GetValue(a);
        }
        /// <summary>
        /// Non-staff weapons are always allowed. The staff needs the player not sprinting, and
        /// either an action already queued or at least 30 eitr.
        /// </summary>
        internal static bool CanQueue(Player p) { return !IsStaff(p.GetCurrentWeapon()) || (!Sprinting(p) && (Action(p) != null || p.GetEitr() >= EitrCost)); }
        internal static void Prepare(Player p)
        {
            if (!IsStaff(p.GetCurrentWeapon())) return;
            // Zeroing the per-action drain stops the base game from also draining eitr, leaving
            // TryCharge as the only cost.
            object a = Action(p); if (a != null) AccessTools.Field(a.GetType(), "m_eitrDrain").SetValue(a, 0f);
        }
        /// <summary>
        /// Charges once per action object. If it is already paid, this returns true at no cost.
        /// Below 30 eitr it returns false. Otherwise it spends 30, so 45 eitr leaves 15, and later
        /// calls for the same action are free.
        /// </summary>
        internal static bool TryCharge(Player p)
        {
            object a = Action(p); if (a == null) return false;
            object b;
            if (paid.TryGetValue(a, out b)) return true;
            if (p.GetEitr() < EitrCost) return false;
            AccessTools.Field(a.GetType(), "m_eitrDrain").SetValue(a, 0f); p.UseEitr(EitrCost); paid.Add(a, new object()); return true;
        }
    }

    /// <summary>
    /// Prefix saves the previous Checking in __state, and the finalizer restores it even when the
    /// original throws, so Checking never stays set. Returning __exception passes any error through
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
    internal static class StaffLoadingScope
    {
        [HarmonyPrefix] static void Prefix(Player __instance, ItemDrop.ItemData weapon, out Player __state)
        { __state = ReloadTuning.Checking; if (Plugin.Ready && ReferenceEquals(__instance, Player.m_localPlayer) && ReloadTuning.IsStaff(weapon)) ReloadTuning.Checking = __instance; }
        [HarmonyFinalizer] static Exception Finalizer(Player __state, Exception __exception) { ReloadTuning.Checking = __state; return __exception; }
    }

    /// <summary>
    /// While Checking is set, a TryUseEitr call for that player whose amount exactly equals the
    /// weapon's reload eitr drain is answered by CanQueue. The original is skipped, so the check
    /// spends nothing.
    /// </summary>
    [HarmonyPatch(typeof(Character), "TryUseEitr")]
    internal static class StaffLoadingProbe
    {
        [HarmonyPrefix] static bool Prefix(Character __instance, float eitrUse, ref bool __result)
        {
            if (ReloadTuning.Checking && ReferenceEquals(__instance, ReloadTuning.Checking) && eitrUse == ReloadTuning.Checking.GetCurrentWeapon().m_shared.m_attack.m_reloadEitrDrain) { __result = ReloadTuning.CanQueue(ReloadTuning.Checking); return false; }
            return true;
        }
    }

    /// <summary>
    /// Blocks queueing for the local player when CanQueue fails. After a successful queue, Prepare
    /// zeroes the new action's drain.
    /// </summary>
    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    internal static class FlatStaffRecharge
    {
        [HarmonyPrefix] static bool Prefix(Player __instance) { return !Plugin.Ready || !ReferenceEquals(__instance, Player.m_localPlayer) || ReloadTuning.CanQueue(__instance); }
        [HarmonyPostfix] static void Postfix(Player __instance) { if (Plugin.Ready && ReferenceEquals(__instance, Player.m_localPlayer)) ReloadTuning.Prepare(__instance); }
    }

    /// <summary>
    /// Runs before each queue update for the local player holding the staff, and acts only when the
    /// staff action heads the queue. The original always runs afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
    internal static class StaffRechargeExecution
    {
        [HarmonyPrefix]
        static bool Prefix(Player __instance, float dt)
        {
            if (!Plugin.Ready || !ReferenceEquals(__instance, Player.m_localPlayer) || !ReloadTuning.IsStaff(__instance.GetCurrentWeapon())) return true;
            ReloadTuning.Prepare(__instance);
            object a = ReloadTuning.Action(__instance);
            System.Collections.IList queue = AccessTools.Field(typeof(Player), "m_actionQueue").GetValue(__instance) as System.Collections.IList;
            if (a == null || queue == null || queue.Count == 0 || queue[0] != a) return true;
            // Sprinting cancels the action before any charge is taken, so nothing is spent.
            if (ReloadTuning.Sprinting(__instance)) { queue.Remove(a); return true; }
            if (dt <= 0f || __instance.InAttack() || (float)AccessTools.Field(typeof(Player), "m_actionQueuePause").GetValue(__instance) > 0f) return true;
            // Charges once the queue would start the action, meaning positive dt, no attack and no
            // pause. If the player cannot pay, the action is removed.
            if (!ReloadTuning.TryCharge(__instance)) queue.Remove(a);
            return true;
        }
    }

    /// <summary>
    /// Matches spawned clones by name and cuts their lifetime by 1 second, floored at 0.1. For
    /// example, 4 becomes 3 and 0.5 becomes 0.1.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "Awake")]
    internal static class ShorterPrisvalliaField
    {
        [HarmonyPostfix]
        static void Postfix(Aoe __instance)
        { if (Plugin.Ready && __instance.gameObject.name == "Prisvallia_Aoe(Clone)") __instance.m_ttl = Math.Max(.1f, __instance.m_ttl - 1f); }
    }

    /// <summary>
    /// Create builds an additive material with SrcAlpha/One blending, no depth writes and render
    /// queue 3100, so it draws after the standard transparent queue of 3000.
    /// </summary>
    internal static class VisualMaterial
    {
        internal static Material Create()
        {
            Shader s = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Standard Unlit");
            if (s)
            {
                Material material = new Material(s); material.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha); material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.One); material.SetInt("_ZWrite",0); material.renderQueue=3100; return material;
            }
            // Fallback when neither shader exists: copies the first particle material from the
            // named prefab, or returns null when there is none.
            GameObject o = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Excevior_ShredSpecial") : null;
            Material fallback = o ? o.GetComponentsInChildren<Renderer>(true).Where(r => r.GetType().Name == "ParticleSystemRenderer").SelectMany(r => r.sharedMaterials).FirstOrDefault(m => m) : null;
            return fallback ? new Material(fallback){renderQueue=3100} : null;
        }
    }

    internal static class StaminaPolicy
    {
        /// <summary>
        /// Matches an amount equal to computed plus 0.1 within 1e-5. Computed 20 matches 20.1,
        /// while zero, negative or NaN computed never matches.
        /// </summary>
        internal static bool IsStartProbe(float amount, float computed) { return computed > 0f && !float.IsNaN(computed) && Math.Abs(amount - (computed + .1f)) < .00001f; }
        /// <summary>
        /// Holding exactly the cost counts as affordable.
        /// </summary>
        internal static bool CanAfford(float current, float cost) { return current >= cost; }
    }
}
