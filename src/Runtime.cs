/*
 * Runs the local player's enchantment effects each frame: delayed jobs, hovering and homing
 * spears, falling missiles, tracked crossbow shells and timed buffs. Update has to be called every
 * frame. It resets all state when the local player changes, or when the weapon changes while
 * effects are running. After that it runs due jobs, prunes stale records and moves missiles and
 * spears. Hit is the entry point for weapon hits and dispatches on the stamp's Kind, while
 * Activate starts the Gale and Chariot specials. All damage goes through Deal, which tags each
 * HitData with a copy of the stamp marked as generated.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AscendantEnchantments;

internal static class Runtime
{
	/// <summary>
	/// A delayed action that Update runs once Plugin.Now reaches At.
	/// </summary>
	private sealed class Job
	{
		public double At;
		public Action Run = null!;
	}

	/// <summary>
	/// Hovers beside the player until LaunchAt and only launches if it has an enemy target. Once
	/// launched it homes in on that target, and it is dropped once End passes.
	/// </summary>
	private sealed class Spear
	{
		public long Id;
		public Stamp Stamp = null!;
		public double End;
		public double LaunchAt;
		public bool Launched;
		public Character? Target;
		public Vector3 Position;
		public Vector3 Velocity;
	}

	/// <summary>
	/// Generation is compared with spearGeneration, so a confirmation that arrives after a reset is
	/// ignored.
	/// </summary>
	private sealed class SpearHit
	{
		internal Stamp Stamp = null!;
		internal ItemDrop.ItemData? Item;
		internal long Generation;
	}

	/// <summary>
	/// A Chariot missile that falls toward Goal. Goal is refreshed from Target each frame while
	/// Target is still an enemy.
	/// </summary>
	private sealed class Missile
	{
		public long Id;
		public Stamp Stamp = null!;
		public Character? Target;
		public Vector3 Position;
		public Vector3 Goal;
		public double End;
		public float Mult;
		public string Visual = "";
	}

	/// <summary>
	/// LastPosition is the fallback impact point if the projectile vanishes or End passes.
	/// </summary>
	private sealed class ShellFlight
	{
		public Projectile Projectile = null!;
		public Stamp Stamp = null!;
		public Vector3 LastPosition;
		public double End;
	}

	/// <summary>
	/// Pending spear strikes, tracked with the owner of the target's ZDO and the target's ZDOID,
	/// and claimed by SpearConfirmed through Take.
	/// </summary>
	private static readonly SpearReceipts<ZDOID, SpearHit> spearHits = new();
	private static long spearGeneration;
	/// <summary>
	/// Bumping the generation also invalidates confirmation jobs already queued through Later, not
	/// only the entries cleared here.
	/// </summary>
	private static void ResetSpearHits()
	{
		++spearGeneration;
		spearHits.Clear();
	}

	/// <summary>
	/// Expired spears are removed first, so SpawnCount caps against live spears only. Each new
	/// spear launches one second after spawning and lives for rule.Duration.
	/// </summary>
	private static void SpawnSpears(Stamp stamp, Character? target, int requested)
	{
		var p = Player.m_localPlayer;
		if (!p || p.IsDead())
			return;

		var rule = Plugin.Rule(Kind.Rampage);
		spears.RemoveAll(s => s.End <= Plugin.Now);
		var count = SpearPolicy.SpawnCount(spears.Count, requested, rule.MaxCount);
		for (var i = 0; i < count; i++)
		{
			var spear = new Spear
			{
				Id = Net.NextTicket(),
				Stamp = stamp.Copy(),
				End = Plugin.Now + rule.Duration,
				LaunchAt = Plugin.Now + 1,
				Target = target
			};
			spear.Position = Visuals.HoverPoint(p, spear.Id);
			spears.Add(spear);
			Net.Motion(spear.Id, "HastielRageborn_Projectile", spear.Position, null, (float)rule.Duration, 0, true);
		}
	}

	/// <summary>
	/// The follow-up is deferred through Later. It then checks that the player, generation and
	/// weapon are still the ones that struck, and that the weapon still holds Rampage. A kill
	/// spawns MaxCount untargeted spears; otherwise, with GeneratedProcChance, rule.Count spears
	/// spawn aimed at the struck enemy.
	/// </summary>
	internal static void SpearConfirmed(long sender, long ticket, ZDOID target, bool killed)
	{
		if (!spearHits.Take(ticket, sender, target, Plugin.Now, out var hit))
			return;

		Later(0, () =>
		{
			var player = Player.m_localPlayer;
			if (!player || player.IsDead() || hit.Generation != spearGeneration ||
				player.GetZDOID() != hit.Stamp.Player || player.GetCurrentWeapon() != hit.Item)
				return;

			var current = Plugin.Snapshot(player, hit.Item, false);
			if (current == null || current.Kind != Kind.Rampage)
				return;

			var rule = Plugin.Rule(Kind.Rampage);
			if (killed)
				SpawnSpears(hit.Stamp, null, rule.MaxCount);
			else if (UnityEngine.Random.value < rule.GeneratedProcChance)
			{
				var enemy = Plugin.Find(target);
				SpawnSpears(hit.Stamp, Plugin.Enemy(enemy, player) ? enemy : null, rule.Count);
			}
		});
	}

	/// <summary>
	/// The pending hit is tracked before damage is dealt, with the ticket set to the spear id, so
	/// that the target owner's confirmation can match it.
	/// </summary>
	private static void StrikeSpear(Spear spear)
	{
		var player = Player.m_localPlayer;
		var view = Plugin.View(spear.Target);
		if (!Plugin.Enemy(spear.Target, player) || view == null || !view.IsValid())
			return;

		var stamp = spear.Stamp.Copy();
		stamp.Ticket = spear.Id;
		spearHits.Track(stamp.Ticket, view.GetZDO().GetOwner(), spear.Target!.GetZDOID(),
			new SpearHit
			{
				Stamp = stamp,
				Item = player.GetCurrentWeapon(),
				Generation = spearGeneration
			}, Plugin.Now);
		Deal(stamp, spear.Target!, Plugin.Rule(Kind.Rampage).Multiplier);
	}
	/// <summary>
	/// Jobs queued by Later and consumed in Update.
	/// </summary>
	private static readonly List<Job> jobs = [];
	private static readonly List<Spear> spears = [];
	/// <summary>
	/// Maps a hit ticket to the time Hit first processed it. Entries older than 20 seconds are
	/// pruned once per second.
	/// </summary>
	private static readonly Dictionary<long, double> seen = [];
	/// <summary>
	/// Characters that already have the AAE_Heal RPC registered. The table is weak, so destroyed
	/// characters do not stay in it.
	/// </summary>
	private static readonly ConditionalWeakTable<Character, object> registered = new();
	/// <summary>
	/// flurry is the counter DamagePolicy.TickCount advances by ref. hasteStacks counts Overdrive
	/// hits during the haste window.
	/// </summary>
	private static int flurry, hasteStacks;
	private static double hasteEnd, stormEnd, stormReady, registerAt, cleanupAt;
	internal static bool StormActive => Plugin.Now < stormEnd;
	/// <summary>
	/// Stacks times HasteStep, capped at HasteMax, while the haste window is open. For example, 5
	/// stacks at a step of 0.05 give 0.25 unless HasteMax is lower.
	/// </summary>
	internal static float Haste => Plugin.Now < hasteEnd
		? Math.Min(Plugin.Rule(Kind.Overdrive).HasteMax,
			hasteStacks * Plugin.Rule(Kind.Overdrive).HasteStep)
		: 0;
	/// <summary>
	/// equipped and equippedItem hold the last seen prefab name and item, which Update compares to
	/// detect a weapon change.
	/// </summary>
	private static string? equipped;
	private static ItemDrop.ItemData? equippedItem;
	private static Player? local;
	private static readonly ShotCooldown shellCooldown = new();
	/// <summary>
	/// shell means a Chariot shell is loaded in shellItem; shellPending means a reload was queued
	/// to load one.
	/// </summary>
	private static bool shell, shellPending;
	private static ItemDrop.ItemData? shellItem;
	/// <summary>
	/// Resets every piece of runtime state, including helper classes, and clears the networked
	/// glint flag on the player.
	/// </summary>
	internal static void Clear()
	{
		SourceWeapons.Clear();
		ResetSpearHits();
		CombatQueue.Clear();
		RulerField.Clear();
		ImpactReload.Clear();
		oracleTicket = 0;
		registerAt = cleanupAt = 0;
		jobs.Clear();
		shellFlights.Clear();
		SpecialInput.Reset();
		spears.Clear();
		missiles.Clear();
		seen.Clear();
		flurry = hasteStacks = 0;
		stormReady = stormEnd = hasteEnd = 0;
		shellCooldown.Clear();
		shell = shellPending = false;
		shellItem = null;
		if (Player.m_localPlayer)
			Plugin.View(Player.m_localPlayer)?.GetZDO()?.Set("aae_chariot_glint", false);
		equipped = null;
	}

	/// <summary>
	/// Even with a delay of 0, the job runs on a later pass of the job loop, because that loop's
	/// bound is fixed when it starts.
	/// </summary>
	internal static void Later(float delay, Action action) => jobs.Add(new Job
	{
		At = Plugin.Now + delay,
		Run = action
	});

	internal static void Update()
	{
		var p = Player.m_localPlayer;
		// A new or missing local player discards all state built for the previous one.
		if (p != local)
		{
			Clear();
			local = p;
		}
		// Heal RPC registration runs once per second and also runs while no player exists.
		if (Plugin.Now >= registerAt)
		{
			registerAt = Plugin.Now + 1;
			foreach (var c in Character.GetAllCharacters())
				Register(c);
		}
		if (!p)
		{
			return;
		}
		UpdateShellFlights();
		ImpactReload.Update(p);
		var weapon = p.GetCurrentWeapon();
		var name = weapon?.m_dropPrefab ? weapon.m_dropPrefab.name : "";
		// Resets when the item object or its prefab name changes, when the player dies, or when a
		// timed or shell effect is active but the weapon no longer yields a snapshot. Spear
		// visuals get a final motion update before the list is cleared.
		if (!ReferenceEquals(weapon, equippedItem) || name != equipped ||
			p.IsDead() || ((StormActive || Plugin.Now < hasteEnd || shell || shellPending) &&
				Plugin.Snapshot(p, weapon, false) == null))
		{
			ImpactReload.Clear();
			oracleTicket = 0;
			flurry = hasteStacks = 0;
			hasteEnd = stormEnd = 0;
			Plugin.View(p)?.GetZDO()?.Set("aae_storm_end", 0L);
			Plugin.View(p)?.GetZDO()?.Set("aae_haste_end", 0L);
			shell = shellPending = false;
			shellItem = null;
			if (Player.m_localPlayer)
				Plugin.View(Player.m_localPlayer)?.GetZDO()?.Set("aae_chariot_glint", false);
			foreach (var spear in spears)
				Net.Motion(spear.Id, "HastielRageborn_Projectile", spear.Position, null, 0, 30, true);
			spears.Clear();
			ResetSpearHits();
			equipped = name;
			equippedItem = weapon;
			p.GetSEMan().RemoveStatusEffect("AAE_Acceleration".GetStableHashCode(), true);
			p.GetSEMan().RemoveStatusEffect("AAE_Storm".GetStableHashCode(), true);
		}
		// Called every frame so that a shell stored in the weapon's custom data is reloaded when
		// that weapon is held.
		RestoreShell(p);
		// A pending shell whose reload is no longer queued has either finished loading, which
		// Loaded confirms, or was cancelled, which drops the pending state.
		if (shellPending && !(bool)AccessTools.Method(typeof(Player), "IsReloadActionQueued").Invoke(p, null))
		{
			if ((bool)AccessTools.Method(typeof(Player), "IsWeaponLoaded").Invoke(p, null))
				Loaded(p.GetCurrentWeapon());
			else
			{
				shellPending = false;
				shellItem = null;
				Plugin.View(p)?.GetZDO()?.Set("aae_chariot_glint", false);
			}
		}
		// The index only advances past jobs that are not yet due. The count shrinks on each
		// removal, so jobs queued by running jobs wait for the next frame. Due jobs are discarded
		// while the player is dead, and any exception a job throws is logged.
		for (int i = 0, count = jobs.Count; i < count;)
		{
			var job = jobs[i];
			if (job.At > Plugin.Now)
			{
				++i;
				continue;
			}

			jobs.RemoveAt(i);
			--count;
			if (p.IsDead())
				continue;
			try { job.Run(); }
			catch (Exception e) { Plugin.Log.LogError("Effect action failed: " + e); }
		}
		// Once a second, prunes source weapons, expired spear receipts and old seen tickets.
		if (Plugin.Now >= cleanupAt)
		{
			cleanupAt = Plugin.Now + 1;
			SourceWeapons.Prune();
			spearHits.Prune(Plugin.Now);
			var stale = seen.Where(x => Plugin.Now - x.Value > 20).Select(x => x.Key).ToArray();
			foreach (var key in stale)
				seen.Remove(key);
		}
		// Iterates backward so that removal is safe. Missiles move at 35 units per second and
		// explode within 0.6 units, with the visual scaled by radius / 5.7.
		for (var i = missiles.Count - 1; i >= 0; --i)
		{
			var m = missiles[i];
			if (Plugin.Now >= m.End)
			{
				missiles.RemoveAt(i);
				continue;
			}
			if (Plugin.Enemy(m.Target, p))
				m.Goal = m.Target!.GetCenterPoint();
			var goal = m.Goal;
			m.Position = Vector3.MoveTowards(m.Position, goal, Time.deltaTime*35);
			if (Vector3.Distance(m.Position, goal) < .6f)
			{
				Area(m.Stamp, goal, m.Mult, Plugin.Rule(Kind.Chariot).Radius);
				Net.Visual("Ravalon_UltraExplosion", goal, duration: 1, scale: Plugin.Rule(Kind.Chariot).Radius / 5.7f);
				Net.Sound("Explosion", goal);
				missiles.RemoveAt(i);
			}
		}
		// Unlaunched spears keep easing toward their hover point. A spear still waits past
		// LaunchAt until its target is an enemy. Targeted spears fly at 30 units per second and
		// strike within 0.7 units; a spear whose target stops being an enemy drifts back to hover.
		for (var i = spears.Count - 1; i >= 0; --i)
		{
			var s = spears[i];
			if (s.End <= Plugin.Now)
			{
				spears.RemoveAt(i);
				continue;
			}
			if (!s.Launched)
			{
				s.Position = Vector3.SmoothDamp(s.Position, Visuals.HoverPoint(p, s.Id), ref s.Velocity, .22f);
				if (Plugin.Now < s.LaunchAt)
					continue;
				if (Plugin.Enemy(s.Target, p))
				{
					s.Launched = true;
					Net.Motion(s.Id, "HastielRageborn_Projectile", s.Position, s.Target,
						(float)(s.End - Plugin.Now), 30, true);
				}
			}
			if (s.Target && Plugin.Enemy(s.Target, p))
			{
				var goal = s.Target.GetCenterPoint();
				s.Position = Vector3.MoveTowards(s.Position, goal, Time.deltaTime*30);
				if (Vector3.Distance(s.Position, goal) < .7f)
				{
					var hit = s.Target.GetCenterPoint();
					StrikeSpear(s);
					Net.Visual(Visuals.SpearImpact, hit, scale: .8f, duration: .55f);
					Net.Sound("Spear", hit);
					Net.Motion(s.Id, "HastielRageborn_Projectile", hit, null, 0, 0, true);
					spears.RemoveAt(i);
				}
			}
			else
				s.Position = Vector3.SmoothDamp(s.Position, Visuals.HoverPoint(p, s.Id), ref s.Velocity, .22f);
		}
	}

	/// <summary>
	/// Returns true only when a Gale storm starts or a Chariot shell reload is queued.
	/// </summary>
	internal static bool Activate(Stamp s)
	{
		var p = Player.m_localPlayer;
		if (p == null || p.IsDead() || p.InAttack() || p.IsStaggering())
			return false;
		var r = Plugin.Rule(s.Kind);
		if (s.Kind == Kind.Gale)
		{
			if (StormActive)
				return false;
			if (Plugin.Now < stormReady)
			{
				SpecialInput.Cooldown(Kind.Gale, stormReady - Plugin.Now);
				return false;
			}
			if (AccessTools.Method(typeof(Attack), "FindAmmo").Invoke(null, [p, p.GetCurrentWeapon()]) == null)
				return false;
			// The cooldown counts from the end of the storm, so the next storm is possible at
			// stormEnd + Cooldown. The ZDO value is network time in milliseconds.
			stormEnd = Plugin.Now + r.Duration;
			Plugin.View(p)?.GetZDO()?.Set("aae_storm_end", (long)((ZNet.instance.GetTimeSeconds() + r.Duration) * 1000));
			stormReady = stormEnd + r.Cooldown;
			Buff(p, "AAE_Storm", "$aae_storm", "NyphrionEquip2", r.Duration);
			Net.Visual(Visuals.BowAura, p.GetCenterPoint(), duration: r.Duration, follow: p.GetZDOID());
			Net.Sound("Ready", p.GetCenterPoint());
			return true;
		}
		// The loaded weapon is cleared and a reload is queued so that the shell loads through the
		// normal reload. If queuing fails, the earlier loaded state is put back.
		if (s.Kind == Kind.Chariot)
		{
			RestoreShell(p);
			if (shell || shellPending)
				return false;
			if (Plugin.Now < shellCooldown.ReadyAt)
			{
				SpecialInput.Cooldown(Kind.Chariot, shellCooldown.ReadyAt - Plugin.Now);
				return false;
			}
			var weapon = p.GetCurrentWeapon();
			if (AccessTools.Method(typeof(Attack), "FindAmmo").Invoke(null, [p, weapon]) == null)
				return false;
			var loaded = (bool)AccessTools.Method(typeof(Player), "IsWeaponLoaded").Invoke(p, null);
			if (!CrossbowCompatibility.Begin(weapon))
				return false;
			if (!(bool)AccessTools.Method(typeof(Player), "IsReloadActionQueued").Invoke(p, null))
			{
				AccessTools.Method(typeof(Player), "SetWeaponLoaded").Invoke(p, [null]);
				AccessTools.Method(typeof(Player), "QueueReloadAction").Invoke(p, null);
			}
			if (!(bool)AccessTools.Method(typeof(Player), "IsReloadActionQueued").Invoke(p, null))
			{
				if (loaded) AccessTools.Method(typeof(Player), "SetWeaponLoaded").Invoke(p, [weapon]);
				return false;
			}
			Plugin.View(p)?.GetZDO()?.Set("aae_chariot_glint", false);
			shellPending = true;
			shellItem = weapon;
			return true;
		}
		return false;
	}

	/// <summary>
	/// The custom-data marker survives unequip. It is removed if the weapon's enchantment is no
	/// longer Chariot; otherwise the weapon is marked loaded and the glint is turned on.
	/// </summary>
	internal static void RestoreShell(Player? p)
	{
		if (p == null || p.IsDead())
			return;
		var weapon = p.GetCurrentWeapon();
		if (weapon == null || !ChariotStorage.Ready(weapon.m_customData))
			return;
		var current = Plugin.Snapshot(p, weapon, false);
		if (current == null || current.Kind != Kind.Chariot)
		{
			weapon.m_customData.Remove(ChariotStorage.Key);
			return;
		}
		if (shell && ReferenceEquals(shellItem, weapon))
			return;
		shellItem = weapon;
		shellPending = false;
		shell = true;
		AccessTools.Method(typeof(Player), "SetWeaponLoaded").Invoke(p, [weapon]);
		Plugin.View(p)?.GetZDO()?.Set("aae_chariot_glint", true);
	}

	internal static bool ShellReadyForCurrent =>
		shell && Player.m_localPlayer &&
		ReferenceEquals(Player.m_localPlayer.GetCurrentWeapon(), shellItem);
	internal static bool LockShellReload => (shell || shellPending) && Player.m_localPlayer &&
		ReferenceEquals(Player.m_localPlayer.GetCurrentWeapon(), shellItem);
	internal static bool ShellLoading => shellPending;
	/// <summary>
	/// Confirms the shell only while it is pending for this exact item and the player's
	/// m_weaponLoaded is that same item. The stored marker lets RestoreShell bring the shell back
	/// later.
	/// </summary>
	internal static void Loaded(ItemDrop.ItemData? weapon)
	{
		if (shellPending && ReferenceEquals(weapon, shellItem) && Player.m_localPlayer &&
			AccessTools.Field(typeof(Player), "m_weaponLoaded").GetValue(Player.m_localPlayer) is ItemDrop.ItemData loaded &&
			ReferenceEquals(loaded, weapon))
		{
			shellPending = false;
			shell = true;
			ChariotStorage.Store(weapon!.m_customData);
			var player = Player.m_localPlayer;
			if (player)
			{
				Plugin.View(player)?.GetZDO()?.Set("aae_chariot_glint", true);
				var muzzle = Visuals.Muzzle(player);
				Net.Visual("Ravalon_FiringShot", muzzle);
				Net.Sound("Ready", muzzle);
			}
		}
	}

	/// <summary>
	/// Firing the shell removes its marker and starts the Chariot cooldown, which Activate checks
	/// through ReadyAt.
	/// </summary>
	internal static bool ConsumeShell()
	{
		if (!ShellReadyForCurrent)
			return false;
		ChariotStorage.Consume(shellItem!.m_customData);
		shellCooldown.Fired(Plugin.Now, Plugin.Rule(Kind.Chariot).Cooldown);
		shell = shellPending = false;
		shellItem = null;
		if (Player.m_localPlayer)
			Plugin.View(Player.m_localPlayer)?.GetZDO()?.Set("aae_chariot_glint", false);
		return true;
	}

	/// <summary>
	/// Ignores players, tamed creatures, non-enemies and hits whose stamp weapon differs from the
	/// held prefab. Spears are retargeted before the seen check, so every hit redirects them.
	/// </summary>
	internal static void Hit(Stamp s, Character target, Vector3 point)
	{
		var p = Player.m_localPlayer;
		if (!p || p.IsDead() || !target || target.IsPlayer() || target.IsTamed() || !BaseAI.IsEnemy(p, target))
			return;
		var weapon = p.GetCurrentWeapon();
		if (!weapon?.m_dropPrefab || weapon.m_dropPrefab.name != s.Weapon)
			return;
		foreach (var spear in spears)
			if (spear.Target != target)
			{
				spear.Target = target;
				if (spear.Launched)
					Net.Motion(spear.Id, "HastielRageborn_Projectile", spear.Position, target,
						(float)(spear.End - Plugin.Now), 30, true);
			}
		if (seen.ContainsKey(s.Ticket))
			return;
		seen[s.Ticket] = Plugin.Now;
		var r = Plugin.Rule(s.Kind);
		// Targets are captured at hit time. Each of the Count waves damages only those still
		// hostile and within radius of the hit point.
		if (s.Kind == Kind.Flurry)
		{
			if (DamagePolicy.TickCount(ref flurry, r.MaxCount))
			{
				var center = point;
				var targets = Enemies(center, r.Radius);
				Net.Flurry(center, p.transform.forward, r.Count, r.Delay, r.Radius);
				for (var i = 0; i < r.Count; ++i)
					Later(i * r.Delay, () =>
					{
						foreach (var t in targets)
							if (Plugin.Enemy(t, p) && Vector3.Distance(t.GetCenterPoint(), center) <= r.Radius)
								Deal(s, t, r.Multiplier);
					});
			}
			return;
		}
		// During haste each hit adds a stack; only non-secondary hits also deal damage.
		if (s.Kind == Kind.Overdrive && Plugin.Now < hasteEnd)
		{
			hasteStacks++;
			Plugin.View(p)?.GetZDO()?.Set("aae_haste", Haste);
			if (!s.Secondary)
			{
				Deal(s, target, r.Multiplier);
				Net.Visual("Ziralux_ScatterLightning", point, Color.cyan);
			}
			return;
		}
		// These kinds never proc from ordinary hits here.
		if (s.Kind == Kind.Chariot || s.Kind == Kind.Oracle || s.Kind == Kind.Gale)
			return;
		if (UnityEngine.Random.value >= r.Chance)
			return;
		switch (s.Kind)
		{
			// The visual appears first, and damage, effects and the lingering field follow after
			// r.Delay.
			case Kind.Ruler:
				Net.Visual("QuelTaliaAwakened_CL", point + Vector3.up*5, new Color(.4f,.9f,1,.2f), r.Delay);
				Later(r.Delay, () =>
				{
					Area(s, point, r.Multiplier, r.Radius);
					Net.Visual(Visuals.QuelImpact, point, duration: 1, scale: 1.35f);
					Net.Visual(Visuals.IceShock, point, duration: .6f, scale: r.Radius);
					Net.Sound("Ice", point);
					RulerField.Start(s, point);
				});
				break;
			case Kind.Rampage:
				SpawnSpears(s, target, r.Count);
				break;
			case Kind.FlameKing:
				Chain(s, target, [], 0);
				break;
			case Kind.DeepSleep:
				Deal(s, target, r.Multiplier);
				Net.Visual("Ziralux_ScatterLightning", point, new Color(.5f,.05f,.8f), 1);
				break;
			case Kind.Overdrive:
				hasteEnd = Plugin.Now + r.Duration;
				hasteStacks = 0;
				Plugin.View(p)?.GetZDO()?.Set("aae_haste_end", (long)((ZNet.instance.GetTimeSeconds() + r.Duration) * 1000));
				Plugin.View(p)?.GetZDO()?.Set("aae_haste", 0f);
				Buff(p, "AAE_Acceleration", "$aae_acceleration", "ZiraluxEquip", r.Duration);
				break;
			// n is copied for each closure, so each wave keeps its own hue and alternating
			// explosion variant. The damage field starts after the last wave.
			case Kind.Impact:
				ImpactReload.Grant(s);
				for (var i = 0; i < r.Count; ++i)
				{
					var n = i;
					Later(n * r.Delay, () =>
					{
						Area(s, point, r.Multiplier, r.Radius);
						Net.Visual("Prisvallia_Explosion" + ((n % 2) + 1), point, Color.HSVToRGB((float)n / r.Count, 1, 1), .7f);
					});
				}
				Later(r.Count * r.Delay, () => Field(s, point, false));
				break;
		}
	}

	/// <summary>
	/// visited stops revisits and caps the recursion at 64 characters. Targets are gathered before
	/// the blast damages them, so enemies it kills are still passed on, and Chain's own null check
	/// skips any already gone.
	/// </summary>
	private static void Chain(Stamp s, Character? c, HashSet<ZDOID> visited, int depth)
	{
		if (!c || visited.Count >= 64 || !visited.Add(c.GetZDOID()))
			return;
		var r = Plugin.Rule(s.Kind);
		var pos = c.GetCenterPoint();
		Net.Visual(Visuals.Ignition, pos - Vector3.up*.5f, new Color(1,.35f,.04f,.65f), r.Delay, 1.8f, c.GetZDOID());
		Later(r.Delay, () =>
		{
			if (c) pos = c.GetCenterPoint();
			var targets = Enemies(pos, r.Radius);
			Area(s, pos, r.Multiplier, r.Radius);
			Net.Visual(Visuals.FlameExplosion, pos, new Color(1,.4f,.06f,.65f), 1.1f, 1.35f);
			Net.Visual(Visuals.FlameBurst, pos, new Color(1,.6f,.08f,.75f), .55f, 1.1f);
			Net.Visual(Visuals.FlameShock, pos, duration: .45f, scale: r.Radius);
			Net.Sound("Explosion", pos);
			foreach (var t in targets)
				Chain(s, t, visited, depth + 1);
		});
	}

	/// <summary>
	/// The last Oracle ticket handled, so a repeated call with the same ticket does nothing.
	/// </summary>
	private static long oracleTicket;
	/// <summary>
	/// Acts 0.08 seconds later, at the player's position at that moment.
	/// </summary>
	internal static void Oracle(Stamp s)
	{
		if (Player.m_localPlayer && oracleTicket != s.Ticket)
		{
			oracleTicket = s.Ticket;
			Later(.08f, () =>
			{
				if (Player.m_localPlayer)
				{
					var pos = Player.m_localPlayer.transform.position;
					Area(s, pos, Plugin.Rule(Kind.Oracle).Multiplier, Plugin.Rule(Kind.Oracle).Radius);
					Field(s, pos, true);
				}
			});
		}
	}
	/// <summary>
	/// One tick per whole second of duration: 4.5 seconds gives ticks at 1, 2, 3 and 4 seconds.
	/// Healing ticks send AAE_Heal to nearby friendly players and tamed creatures; damage ticks use
	/// SecondaryMultiplier.
	/// </summary>
	private static void Field(Stamp s, Vector3 pos, bool healing)
	{
		var r = Plugin.Rule(s.Kind);
		Net.Visual(healing ? Visuals.OracleField : "Prisvallia_Aoe", pos + Vector3.up*(healing?.18f:0), duration: r.Duration);
		for (var i = 1; i <= Math.Floor(r.Duration); ++i)
			Later(i, () =>
			{
				if (healing)
				{
					foreach (var c in Character.GetAllCharacters())
						if (c && !c.IsDead() && Vector3.Distance(pos, c.GetCenterPoint()) <= r.Radius &&
							(c.IsPlayer() || c.IsTamed()) && !BaseAI.IsEnemy(Player.m_localPlayer, c))
						{
							Register(c);
							var view = Plugin.View(c);
							if (view != null && view.IsValid())
							{
								var package = new ZPackage();
								package.Write(Player.m_localPlayer!.GetZDOID());
								package.Write(pos);
								view.InvokeRPC("AAE_Heal", package);
							}
						}
				}
				else
					Area(s, pos, r.SecondaryMultiplier, r.Radius);
			});
	}

	private static List<Character> Enemies(Vector3 pos, float radius)
	{
		return Character.GetAllCharacters().Where(c => Plugin.Enemy(c, Player.m_localPlayer) &&
			Vector3.Distance(c.GetCenterPoint(), pos) <= radius).ToList();
	}

	internal static void Area(Stamp s, Vector3 pos, float mult, float radius)
	{
		foreach (var c in Enemies(pos, radius))
			Deal(s, c, mult);
	}

	/// <summary>
	/// Rampage, Chariot and Gale fall through to pierce. The hit cannot be dodged or blocked and is
	/// tagged with a generated copy of the stamp, and Damage runs inside a SourceWeaponScope.
	/// </summary>
	internal static void Deal(Stamp s, Character c, float mult)
	{
		var p = Player.m_localPlayer;
		if (!Plugin.Enemy(c, p))
			return;
		var hit = new HitData();
		var value = s.Power * mult;
		switch (s.Kind)
		{
			case Kind.Ruler: hit.m_damage.m_frost = value; break;
			case Kind.FlameKing or Kind.Impact: hit.m_damage.m_fire = value; break;
			case Kind.DeepSleep or Kind.Overdrive: hit.m_damage.m_lightning = value; break;
			case Kind.Oracle or Kind.Flurry: hit.m_damage.m_slash = value; break;
			default: hit.m_damage.m_pierce = value; break;
		}
		hit.SetAttacker(p);
		hit.m_point = c.GetCenterPoint();
		hit.m_dir = (c.transform.position - p!.transform.position).normalized;
		hit.m_hitType = HitData.HitType.PlayerHit;
		hit.m_dodgeable = hit.m_blockable = false;
		hit.m_backstabBonus = 1;
		var copy = s.Copy();
		copy.Generated = true;
		Plugin.Tag(hit, copy);
		using (new SourceWeaponScope(s))
			c.Damage(hit);
	}

	private static readonly List<Missile> missiles = [];
	private static readonly List<ShellFlight> shellFlights = [];
	/// <summary>
	/// Launches Count missiles 0.15 seconds apart, each 20 + 3i units up and 10 + 2i out, at an
	/// angle of (ticket * 137.508 + 120i) mod 360. Each missile lives 5 seconds.
	/// </summary>
	private static void Bombard(Stamp s, Vector3 point, Character? target = null)
	{
		var r = Plugin.Rule(Kind.Chariot);
		for (var i = 0; i < r.Count; ++i)
		{
			var index = i;
			Later(.15f + i*.15f, () =>
			{
				var missile = new Missile {
					Id = Net.NextTicket(), Stamp = s.Copy(), Target = target, Goal = point,
					Mult = r.SecondaryMultiplier, Visual = Visuals.Annihilation,
					Position = point + Vector3.up * (20 + index * 3)
						+ Quaternion.Euler(0, (s.Ticket*137.508f + index*120)%360, 0)
						* Vector3.forward * (10 + index * 2),
					End = Plugin.Now + 5
				};
				missiles.Add(missile);
				Net.Motion(missile.Id, missile.Visual, missile.Position, Plugin.Enemy(target, Player.m_localPlayer) ? target : null, 5, 35, false, point);
			});
		}
	}

	/// <summary>
	/// A flight lasts the projectile's ttl, at least 1 second, plus 0.5 seconds.
	/// </summary>
	internal static void TrackShell(Projectile projectile, Stamp s)
	{
		shellFlights.Add(new ShellFlight
		{
			Projectile = projectile,
			Stamp = s.Copy(),
			LastPosition = projectile.transform.position,
			End = Plugin.Now + Math.Max(1, projectile.m_ttl) + .5
		});
	}

	/// <summary>
	/// Removing the flight keeps UpdateShellFlights from bombarding a second time for the same
	/// shell.
	/// </summary>
	internal static void ShellImpact(Projectile projectile, Vector3 point, Character? target)
	{
		for (var i = 0; i < shellFlights.Count; ++i)
			if (ReferenceEquals(shellFlights[i].Projectile, projectile))
			{
				var flight = shellFlights[i];
				shellFlights.RemoveAt(i);
				Bombard(flight.Stamp, point, Plugin.Enemy(target, Player.m_localPlayer) ? target : null);
				return;
			}
	}

	/// <summary>
	/// A projectile that was destroyed or outlived End bombards its last recorded position.
	/// </summary>
	private static void UpdateShellFlights()
	{
		for (var i = shellFlights.Count - 1; i >= 0; --i)
		{
			var flight = shellFlights[i];
			if (flight.Projectile && Plugin.Now < flight.End)
			{
				flight.LastPosition = flight.Projectile.transform.position;
				continue;
			}
			shellFlights.RemoveAt(i);
			Bombard(flight.Stamp, flight.LastPosition);
		}
	}

	/// <summary>
	/// Context.Current is cleared during Setup and restored in finally. Spawn-on-hit, respawn and
	/// area settings are disabled, so the echo only deals its pierce damage.
	/// </summary>
	internal static void EchoShot(Stamp s, Vector3 pos, Vector3 velocity, string prefabName)
	{
		var prefab = ZNetScene.instance.GetPrefab(prefabName);
		if (!prefab)
			return;
		var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(velocity.normalized));
		var projectile = go.GetComponent<Projectile>();
		if (!projectile)
		{
			UnityEngine.Object.Destroy(go);
			return;
		}
		var hit = new HitData();
		hit.SetAttacker(Player.m_localPlayer);
		hit.m_damage.m_pierce = s.Power * Plugin.Rule(Kind.Gale).Multiplier;
		var copy = s.Copy();
		copy.Generated = true;
		Plugin.Tag(hit, copy);
		var previous = Context.Current;
		Context.Current = null;
		try
		{
			projectile.Setup(Player.m_localPlayer, velocity, 0, hit, null, s.SourceWeapon);
			Context.Projectiles.Add(projectile, copy);
			projectile.m_spawnOnHit = null;
			projectile.m_randomSpawnOnHit = [];
			projectile.m_spawnOnTtl = false;
			projectile.m_respawnItemOnHit = false;
			projectile.m_aoe = 0;
		}
		finally { Context.Current = previous; }
	}


	/// <summary>
	/// Builds a temporary status effect that borrows the icon of the source effect, and destroys it
	/// 2 seconds after the duration.
	/// </summary>
	private static void Buff(Player p, string id, string label, string source, float duration)
	{
		var effect = ScriptableObject.CreateInstance<StatusEffect>();
		effect.name = id;
		effect.m_name = label;
		effect.m_ttl = duration;
		var original = ObjectDB.instance.GetStatusEffect(source.GetStableHashCode());
		if (original)
			effect.m_icon = original.m_icon;
		p.GetSEMan().AddStatusEffect(effect, true);
		UnityEngine.Object.Destroy(effect, duration + 2);
	}

	/// <summary>
	/// The heal handler acts only on the owner of the character. The sender must own the healer's
	/// view, and the target must be a friendly player or tamed creature within radius. Each
	/// character is healed at most once per 0.95 seconds, for a fraction of its max health.
	/// </summary>
	private static void Register(Character c)
	{
		if (!c || registered.TryGetValue(c, out _))
			return;
		var view = Plugin.View(c);
		if (view == null || !view.IsValid())
			return;
		registered.Add(c, new object());
		var healed = -100d;
		view.Register<ZPackage>("AAE_Heal", (sender, package) =>
		{
			if (!view.IsOwner() || c.IsDead())
				return;
			var player = Plugin.Find(package.ReadZDOID()) as Player;
			var point = package.ReadVector3();
			var actorView = Plugin.View(player);
			var rule = Plugin.Rule(Kind.Oracle);
			if (!player || actorView == null || actorView.GetZDO().GetOwner() != sender || BaseAI.IsEnemy(player, c) ||
				(!c.IsPlayer() && !c.IsTamed()) ||
				Vector3.Distance(c.GetCenterPoint(), point) > rule.Radius ||
				Plugin.Now - healed < .95)
				return;
			healed = Plugin.Now;
			c.Heal(c.GetMaxHealth()*rule.Heal, true);
		});
	}
}
