/*
 * Runs client-side cosmetic effects as entries in one shared list, which Update walks each frame
 * through preparation, activation, motion and expiry before ticking the related feedback systems.
 * Spawn and Motion add entries under per-name caps, and ReplaceRulerField and Motion tag them with
 * a MotionKey so later calls can find or end them. Prepare clones a prefab found by Resolve under
 * a hidden inactive holder and strips physics, audio and script components. Activate finishes that
 * stripping over later frames, retints materials and particles, and places the clone. Remove and
 * Clear destroy clones and the material copies made for them.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Text.RegularExpressions; using HarmonyLib; using UnityEngine;
namespace AscendantEnchantments
{
/// <summary>
/// Spawn drops any name not in Allowed. Every method here reads and edits the active list, and
/// setting an entry's End to zero makes Update remove it on its next pass. The fields dictionary
/// keeps the newest ruler-field generation seen for each actor.
/// </summary>
internal static class Visuals { internal const string Annihilation="AAE_AnnihilationRound"; internal const string BowAura="AAE_BowAura"; internal const string QuelImpact="AAE_QuelImpact"; internal const string LightSlash="AAE_LightSlash"; internal const string OracleField="AAE_OracleField"; internal const string SpearImpact="AAE_SpearImpact"; internal const string IceShock="AAE_IceShock"; internal const string RulerGround="AAE_RulerGround"; internal const string Ignition="AAE_Ignition"; internal const string FlameBurst="AAE_FlameBurst"; internal const string FlameShock="AAE_FlameShock"; internal const string FlameExplosion="AAE_FlameExplosion"; internal static readonly HashSet<string> Allowed=new HashSet<string>{"QuelTaliaAwakened_CL","HastielRageborn_Projectile","Ignavius_BasicStrike","Ravalon_UltraExplosion","Ziralux_ScatterLightning","Excevior_ShredSpecial","Prisvallia_Explosion1","Prisvallia_Explosion2","Prisvallia_Aoe","Ravalon_FiringShot",Annihilation,BowAura,QuelImpact,LightSlash,OracleField,SpearImpact,IceShock,RulerGround,Ignition,FlameBurst,FlameShock,FlameExplosion}; static GameObject staging; static readonly List<Entry> active=new List<Entry>(); static readonly Dictionary<ZDOID,long> fields=new Dictionary<ZDOID,long>(); sealed class Entry { public string Name; public GameObject Go; public List<Material> Materials=new List<Material>(); public double End; public ZDOID Follow;
public Vector3 Position; public Vector3 Offset;
/// <summary>
/// Prepared, PhysicalRemoved and Live mark three lifecycle steps, always reached in that order.
/// PreparedFrame records the frame of the latest step so the next step waits at least one frame.
/// Axis is multiplied after a LookRotation so the spear's long axis points along its facing.
/// </summary>
public Vector3 Velocity; public Vector3 InitialScale; public double Start; public double RevealAt; public Color Color; public float Size; public int PreparedFrame; public bool Prepared; public bool PhysicalRemoved; public bool Live; public bool Sword; public bool Aura; public bool Moving; public bool Orbit; public string MotionKey; public long MotionId; public Vector3? Destination; public Transform SwordTip; public ZDOID Target; public ZDOID Actor; public float Speed; public Quaternion Axis=Quaternion.identity; }
 /// <summary>
 /// Returns without a local player. IceShock and FlameShock never become entries and go to
 /// Shockwave instead. Caps are checked before adding: 96 entries in total, 24 Ignition entries,
 /// and 12 each of FlameExplosion and FlameBurst. Offset keeps the spawn point relative to the
 /// followed actor's center, so Update can carry the visual along with that actor.
 /// </summary>
 internal static void Spawn(string name,Vector3 pos,Color color,float life,float size,ZDOID follow){ if(!Player.m_localPlayer)return; if(name==LightSlash)return; if(name==IceShock){ Shockwave.Enqueue(pos,size); return; } if(name==FlameShock){ Shockwave.Enqueue(pos,size,new Color(1f,.30f,.025f,.85f),.45f); return; } if(active.Count>=96||!Allowed.Contains(name))return; if(name==Ignition&&active.Count(x=>x.Name==Ignition)>=24)return; if((name==FlameExplosion||name==FlameBurst)&&active.Count(x=>x.Name==name)>=12)return; var actor=Plugin.Find(follow); active.Add(new Entry{Name=name,Position=pos,Color=color,Size=size,End=Plugin.Now+life,Start=Plugin.Now,Follow=follow,Offset=actor?pos-actor.GetCenterPoint():Vector3.zero,Sword=name=="QuelTaliaAwakened_CL",Aura=name==BowAura}); }
/// <summary>
/// A generation at or below the stored one is ignored, so late or repeated messages cannot restore
/// an older field. Older fields sharing the key get End=0 and disappear on the next Update. The
/// size is the ruler radius divided by five, with a floor of 0.01; a radius of 10 gives size 2. The
/// key is set only when Spawn actually appended an entry, because a capped spawn leaves the count
/// unchanged.
/// </summary>
internal static void ReplaceRulerField(ZDOID actor,long generation,Vector3 pos,float duration){long old;if(fields.TryGetValue(actor,out old)&&generation<=old)return;fields[actor]=generation;string key="field:"+actor;foreach(var item in active)if(item.MotionKey==key)item.End=0;int before=active.Count;Spawn(RulerGround,pos+Vector3.up*.1f,Color.white,duration,Mathf.Max(.01f,Plugin.Rule(Kind.Ruler).Radius/5f),default(ZDOID));if(active.Count>before)active[active.Count-1].MotionKey=key; }
 /// <summary>
 /// Maps visual names to prefabs or child objects of weapon item prefabs, each lookup stepping
 /// through the item's attack projectile and its hit effects. Each branch returns null when any
 /// link in that chain is missing, and Prepare then ends the entry.
 /// </summary>
 internal static GameObject Resolve(string name){ if(name==FlameExplosion)return Resolve("Ravalon_UltraExplosion"); if(name==Ignition){var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("IgnaviusInfernal_CL"):null; var legacy=prefab?prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="IgnaviusFlames"):null; return legacy?legacy.gameObject:null;} if(name==FlameBurst){var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("IgnaviusInfernal_CL"):null;var projectile=prefab?prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack.m_attackProjectile:null; if(!projectile)return null;var p=projectile.GetComponent<Projectile>(); return p?p.m_hitEffects.m_effectPrefabs.FirstOrDefault(x=>x.m_prefab&&x.m_prefab.name=="Ignavius_InfernalStrike")?.m_prefab:null;}
if(name==RulerGround){var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("MavanharFearborn_CL"):null;return prefab?prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack.m_spawnOnHit:null;} if(name==OracleField)return Resolve("Prisvallia_Aoe");
 // These two names fall through to the generic prefab lookup below when the hit effect is not
 // found on the weapon.
 if((name=="Seravi_DeificStrike1"||name=="Excevior_SpecialStrike")){var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(name=="Seravi_DeificStrike1"?"SeraviDeific_CL":"ExceviorPenumbral_CL"):null; var projectile=prefab?prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack.m_attackProjectile:null; var p=projectile?projectile.GetComponent<Projectile>():null; var effect=p?.m_hitEffects.m_effectPrefabs.FirstOrDefault(x=>x.m_prefab&&x.m_prefab.name==name)?.m_prefab; if(effect)return effect;}
 // Takes the first hit effect that has a renderer anywhere in its children, so effects made only
 // of sound or logic are skipped.
 if(name==SpearImpact){var source=Resolve("HastielRageborn_Projectile"); if(!source)return null;var p=source.GetComponent<Projectile>(); return p?p.m_hitEffects.m_effectPrefabs.FirstOrDefault(x=>x.m_prefab&&x.m_prefab.GetComponentInChildren<Renderer>(true))?.m_prefab:null;}
 if(name==QuelImpact){var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("QuelTaliaAwakened_CL"):null;var projectile=prefab?prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack.m_attackProjectile:null;var p=projectile?projectile.GetComponent<Projectile>():null;return p?p.m_hitEffects.m_effectPrefabs.FirstOrDefault(x=>x.m_prefab&&x.m_prefab.GetComponentInChildren<Renderer>(true))?.m_prefab:null;}
 // BowAura has no source prefab because Prepare builds it. Any other name is looked up as a
 // network prefab first and then as an item prefab.
 if(name==Annihilation){var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("RavalonGunboltT3_CL"):null;var item=prefab?prefab.GetComponent<ItemDrop>():null;return item?item.m_itemData.m_shared.m_attack.m_attackProjectile:null;} if(name==BowAura)return null;var found=ZNetScene.instance?ZNetScene.instance.GetPrefab(name):null; if(!found&&ObjectDB.instance)found=ObjectDB.instance.GetItemPrefab(name);return found; }
 /// <summary>
 /// Marks components that could move, collide, run script logic or play sound on a purely cosmetic
 /// clone.
 /// </summary>
 static bool Forbidden(Component c)=>c&&(c is MonoBehaviour||c.GetType().Name.Contains("Collider")||c.GetType().Name=="Rigidbody"||c.GetType().Name=="AudioSource");
 /// <summary>
 /// An entry whose source cannot be resolved is ended here instead of being retried every frame.
 /// </summary>
 static void Prepare(Entry e){var source=e.Aura?null:Resolve(e.Name); if(!e.Aura&&!source){e.End=0;return;}
 // Clones are made under an inactive, persistent holder and are inactive themselves, so their
 // components stay dormant while they are stripped.
 if(!staging){staging=new GameObject("AAE_InactiveVisualStaging");staging.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(staging);}if(e.Aura){e.Go=new GameObject("AAE_BowSparkles");e.Go.SetActive(false);e.Go.transform.SetParent(staging.transform,false);BuildAura(e.Go);}else{e.Go=UnityEngine.Object.Instantiate(source,staging.transform,false);e.Go.SetActive(false);}
 // Forbidden components are disabled directly or through a writable bool enabled property, and
 // script components are queued for destruction. ZNetView is kept at this stage and is removed in
 // Activate's first pass.
 foreach (var c in e.Go.GetComponentsInChildren<Component>(true)) if(Forbidden(c)){if(c is Behaviour b)b.enabled=false;var pr=c.GetType().GetProperty("enabled");if(pr!=null&&pr.CanWrite&&pr.PropertyType==typeof(bool))pr.SetValue(c,false,null);if(c is MonoBehaviour&&!(c is ZNetView))UnityEngine.Object.Destroy(c);} if(e.Name==OracleField)e.Color=EffectPalette.Seravi; if(e.Name==RulerGround)e.Color=EffectPalette.Quel; if(e.Name=="HastielRageborn_Projectile")e.Color=new Color(.055f,.065f,.08f,.42f); e.Prepared=true;e.PreparedFrame=Time.frameCount;}
 /// <summary>
 /// Builds the bow sparkle particle system entirely through reflection, wrapping each float in the
 /// property's own type. The result is short-lived tiny particles capped at 24, with the emitter
 /// shape turned off.
 /// </summary>
 static void BuildAura(GameObject go){var psType=AccessTools.TypeByName("UnityEngine.ParticleSystem")??throw new Exception("ParticleSystem unavailable");var ps=go.AddComponent(psType);var main=psType.GetProperty("main").GetValue(ps,null);foreach(var item in new[]{new{Key="startLifetime",Value=.25f},new{Key="startSize",Value=.065f},new{Key="startSpeed",Value=.25f}}){var p=main.GetType().GetProperty(item.Key);p.SetValue(main,Activator.CreateInstance(p.PropertyType,new object[]{item.Value}),null);}main.GetType().GetProperty("maxParticles").SetValue(main,24,null);
 // Uses an additive particle shader when one is found, otherwise a standard unlit particle shader.
 // If neither exists, the renderer keeps its default material.
 var emission=psType.GetProperty("emission").GetValue(ps,null);var rate=emission.GetType().GetProperty("rateOverTime");rate.SetValue(emission,Activator.CreateInstance(rate.PropertyType,new object[]{40f}),null);var shape=psType.GetProperty("shape").GetValue(ps,null);shape.GetType().GetProperty("enabled").SetValue(shape,false,null);var renderer=go.GetComponent<Renderer>();var shader=Shader.Find("Legacy Shaders/Particles/Additive")??Shader.Find("Particles/Standard Unlit");if(renderer&&shader)renderer.material=new Material(shader);}
 /// <summary>
 /// The first call destroys every remaining forbidden component and returns, because destruction
 /// takes effect later. A later call returns while any of them remain, and gives up more than three
 /// frames after that pass. Renderer.materials yields per-renderer copies; these are stored so
 /// Remove can destroy them. QuelImpact only has its alpha scaled to 60% and is never retinted.
 /// </summary>
 static void Activate(Entry e){if(!e.PhysicalRemoved){foreach(var c in e.Go.GetComponentsInChildren<Component>(true))if(Forbidden(c))UnityEngine.Object.Destroy(c);e.PhysicalRemoved=true;e.PreparedFrame=Time.frameCount;return;}if(e.Go.GetComponentsInChildren<Component>(true).Any(Forbidden)){if(Time.frameCount>e.PreparedFrame+3)e.End=0;return;} foreach(var r in e.Go.GetComponentsInChildren<Renderer>(true)) foreach(var m in r.materials){e.Materials.Add(m);if(e.Name==QuelImpact){foreach(var key in new[]{"_Color","_TintColor","_BaseColor"})if(m.HasProperty(key)){var c=m.GetColor(key);c.a*=.6f;m.SetColor(key,c);}continue;} if(e.Color!=Color.white){if((e.Sword||e.Name=="HastielRageborn_Projectile")&&r.GetType().Name!="ParticleSystemRenderer"){var shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Transparent/Diffuse");if(shader)m.shader=shader;}foreach(var key in new[]{"_Color","_TintColor","_BaseColor","_color1","_color2","_RendererColor"})if(m.HasProperty(key))m.SetColor(key,e.Color);
 // Emission is set 25% brighter than the tint, so emissive parts stay visible against the base
 // color.
 if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",e.Color*1.25f);
 // For a translucent tint on sword or spear meshes, switches the Standard material to
 // alpha-blended transparency in the transparent render queue. Without this, the lowered alpha
 // would have no visible effect.
 if(e.Color.a<1&&(e.Sword||e.Name=="HastielRageborn_Projectile")&&r.GetType().Name!="ParticleSystemRenderer"){m.SetFloat("_Mode",3);m.SetInt("_SrcBlend",5);m.SetInt("_DstBlend",10);m.SetInt("_ZWrite",0);m.DisableKeyword("_ALPHATEST_ON");m.DisableKeyword("_ALPHAPREMULTIPLY_ON");m.EnableKeyword("_ALPHABLEND_ON");m.SetOverrideTag("RenderType","Transparent");m.renderQueue=3000;}}}
 // Particle systems are reached by type name and reflection. Fire visuals raise their particle cap
 // to 96, and Ignition is made to loop with a 0.45 s particle life so it lasts as long as the
 // entry.
 if(e.Color!=Color.white) foreach(var c in e.Go.GetComponentsInChildren<Component>(true)) if(c&&c.GetType().FullName=="UnityEngine.ParticleSystem"){var main=c.GetType().GetProperty("main").GetValue(c,null); if(e.Name==Ignition||e.Name==FlameExplosion||e.Name==FlameBurst)main.GetType().GetProperty("maxParticles").SetValue(main,96,null);if(e.Name==Ignition){main.GetType().GetProperty("loop").SetValue(main,true,null);var life=main.GetType().GetProperty("startLifetime");life.SetValue(main,Activator.CreateInstance(life.PropertyType,new object[]{.45f}),null);}
 // Disabling color over lifetime stops the prefab's own gradient from overriding the start color
 // set here.
 var pr=main.GetType().GetProperty("startColor");pr.SetValue(main,Activator.CreateInstance(pr.PropertyType,new object[]{e.Color}),null); var colorOverLifetime=c.GetType().GetProperty("colorOverLifetime").GetValue(c,null); colorOverLifetime.GetType().GetProperty("enabled").SetValue(colorOverLifetime,false,null);}
 // Detaching with world position kept takes the clone out of the inactive holder. Scale multiplies
 // the prefab's own scale.
 e.Go.transform.position=e.Position;e.Go.transform.localScale*=e.Size;e.Go.transform.SetParent(null,true);
 // Rotates the sword so its tip-to-base direction points down, then shifts it so the tip sits
 // exactly at the spawn point. Without a tip and base pair it is simply aimed downward.
 if(e.Sword){var tip=e.Go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="tip"&&t.parent&&t.parent.Find("base"));if(tip){var tipDelta=tip.position-tip.parent.Find("base").position;e.Go.transform.rotation=Quaternion.FromToRotation(tipDelta.normalized,Vector3.down)*e.Go.transform.rotation;e.SwordTip=tip;e.Go.transform.position+=e.Position-tip.position;}else e.Go.transform.rotation=Quaternion.LookRotation(Vector3.down,Vector3.forward);}
 // Derives Axis, which maps the spear's long direction onto forward. It prefers the vector from
 // the pole mesh center to the blade mesh center, then the tip-to-base pair, then the longest
 // bounds dimension of any mesh. For a mesh sized 0.1 by 2 by 0.1, the up axis is chosen.
 if(e.Name=="HastielRageborn_Projectile"){var tip=e.Go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="tip"&&t.parent&&t.parent.Find("base"));var meshes=e.Go.GetComponentsInChildren<MeshFilter>(true);var blade=meshes.FirstOrDefault(f=>f.name=="Blade"&&f.sharedMesh);var pole=meshes.FirstOrDefault(f=>f.name=="PoleHandle"&&f.sharedMesh);var any=meshes.FirstOrDefault(f=>f.sharedMesh);if(blade&&pole){Vector3 world=blade.transform.TransformPoint(blade.sharedMesh.bounds.center)-pole.transform.TransformPoint(pole.sharedMesh.bounds.center);e.Axis=Quaternion.FromToRotation(e.Go.transform.InverseTransformDirection(world).normalized,Vector3.forward);}else if(tip){Vector3 local=e.Go.transform.InverseTransformDirection(tip.position-tip.parent.Find("base").position);e.Axis=Quaternion.FromToRotation(-local.normalized,Vector3.forward);}else if(any){var size=any.sharedMesh.bounds.size;var axis=size.x>size.y&&size.x>size.z?Vector3.right:size.y>size.z?Vector3.up:Vector3.forward;Vector3 local=e.Go.transform.InverseTransformDirection(any.transform.TransformDirection(axis));e.Axis=Quaternion.FromToRotation(-local.normalized,Vector3.forward);}}
 // A resting orbit spear is placed at its hover point from the first frame. It faces a living
 // target only if it has speed, and otherwise faces the owner's forward direction.
 if(e.Name=="HastielRageborn_Projectile"&&e.Moving&&e.Orbit){var owner=Plugin.Find(e.Actor);var target=Plugin.Find(e.Target);if(owner){if(e.Speed<=0f){e.Position=HoverPoint(owner,e.MotionId);e.Go.transform.position=e.Position;e.Velocity=Vector3.zero;}Vector3 facing=e.Speed>0f&&target&&!target.IsDead()?target.GetCenterPoint()-e.Go.transform.position:owner.transform.forward;if(facing.sqrMagnitude>.0001f)e.Go.transform.rotation=Quaternion.LookRotation(facing)*e.Axis;}}
 if(e.Name==Ignition)e.Go.transform.rotation=Quaternion.identity;
 // InitialScale is the base for Ignition's growth in Update. The spear stays hidden for 0.12 s
 // while the smoke burst plays, and Update reveals it at RevealAt.
 e.InitialScale=e.Go.transform.localScale;e.Live=true;if(e.Name=="HastielRageborn_Projectile"){SpearSmoke.Burst(e.Go);e.RevealAt=Plugin.Now+.12;}else e.Go.SetActive(true);}
/// <summary>
/// Motion entries are keyed by actor and id. A duration of zero ends the entry. If the object is
/// not placed by Activate yet, the position is stored for Activate to use.
/// </summary>
internal static void Motion(ZDOID actor,long id,string visual,Vector3 pos,ZDOID target,float duration,float speed,bool orbit,Vector3? destination=null){string key=actor+":"+id;var item=active.FirstOrDefault(x=>x.MotionKey==key);if(duration==0f){if(item!=null)item.End=0;return;}if(item==null){int before=active.Count;Spawn(visual,pos,Color.white,duration,orbit?.38f:1f,default(ZDOID));if(active.Count==before)return;item=active[active.Count-1];}if(item.Live&&item.Go)item.Go.transform.position=pos;else item.Position=pos;item.MotionKey=key;item.MotionId=id;item.Destination=destination;item.Target=target;item.Actor=actor;item.Speed=speed;item.Moving=true;item.Orbit=orbit;item.End=Plugin.Now+duration;}
 /// <summary>
 /// Smoke feedback only applies to a spear that has been shown; Clear passes false to suppress it.
 /// The material copies from Activate are destroyed here as well, since destroying the object does
 /// not release them.
 /// </summary>
 static void Remove(Entry e,bool feedback=true){if(feedback&&e.Live&&e.Go&&e.Name=="HastielRageborn_Projectile")SpearSmoke.Burst(e.Go);if(e.Go)UnityEngine.Object.Destroy(e.Go);foreach(var m in e.Materials)if(m)UnityEngine.Object.Destroy(m);active.Remove(e);}
 /// <summary>
 /// Iterates over a copy so entries can be removed inside the loop. An aura also ends when
 /// ControlState no longer reports its follow actor as active. Each entry needs at least three
 /// frames to appear: prepare, strip, then activate, because the frame check defers each step. Any
 /// exception removes only the failing entry and logs a warning, and the other feedback systems
 /// still update afterwards.
 /// </summary>
 internal static void Update(){foreach(var p in active.ToArray())try{if(Plugin.Now>=p.End||(p.Aura&&!ControlState.Active(Plugin.Find(p.Follow),"aae_storm_end"))){Remove(p);continue;}if(!p.Prepared){Prepare(p);continue;}if(!p.Go){Remove(p);continue;}if(!p.Live){if(Time.frameCount>p.PreparedFrame)Activate(p);continue;}if(!p.Go.activeSelf&&Plugin.Now>=p.RevealAt)p.Go.SetActive(true);
 // A homing visual ends within 0.6 m of its target (squared 0.36). Destination tracks the target,
 // so a spear whose target dies keeps flying to the last known point unless it orbits. An orbiting
 // spear with no speed hovers by its owner even while its target lives. The slerp
 // factor 1-exp(-9·dt) makes turning independent of frame rate.
 if(p.Moving){var target=Plugin.Find(p.Target);var owner=Plugin.Find(p.Actor);if(target&&!target.IsDead()&&(p.Speed>0f||!p.Orbit)){if(p.Destination.HasValue)p.Destination=target.GetCenterPoint();p.Go.transform.position=Vector3.MoveTowards(p.Go.transform.position,target.GetCenterPoint(),p.Speed*Time.deltaTime);Vector3 sight=target.GetCenterPoint()-p.Go.transform.position;if(sight.sqrMagnitude>.01f)p.Go.transform.rotation=Quaternion.LookRotation(sight)*p.Axis;if(sight.sqrMagnitude<.36f)p.End=0;}else if(p.Orbit&&owner){p.Go.transform.position=Vector3.SmoothDamp(p.Go.transform.position,HoverPoint(owner,p.MotionId),ref p.Velocity,.22f);p.Go.transform.rotation=Quaternion.Slerp(p.Go.transform.rotation,Quaternion.LookRotation(owner.transform.forward,Vector3.up)*p.Axis,1f-Mathf.Exp(-Time.deltaTime*9f));}else if(p.Destination.HasValue){Vector3 sight=p.Destination.Value-p.Go.transform.position;p.Go.transform.position=Vector3.MoveTowards(p.Go.transform.position,p.Destination.Value,p.Speed*Time.deltaTime);if(sight.sqrMagnitude>.01f)p.Go.transform.rotation=Quaternion.LookRotation(sight)*p.Axis;if(sight.sqrMagnitude<.36f)p.End=0;}else p.End=0;}
 // An aura sticks to the left-hand equipped item, or to the player if none is found. Other visuals
 // follow their actor plus the stored offset. Ignition grows from 0.7 to 1.3 times its initial
 // scale over its life while its emission shifts toward yellow and brightens. At t=0.5 the scale
 // is 1.0 and the emission is (1, 0.38, 0.02) times 3.5.
 var actor=Plugin.Find(p.Follow);if(p.Aura){var anchor=BowAnchor(actor as Player);if(anchor){p.Go.transform.position=anchor.position;p.Go.transform.rotation=anchor.rotation;}else if(actor)p.Go.transform.position=actor.GetCenterPoint();}else if(actor)p.Go.transform.position=actor.GetCenterPoint()+p.Offset;if(p.Name==Ignition){float t=Mathf.Clamp01((float)((Plugin.Now-p.Start)/Math.Max(.01,p.End-p.Start)));p.Go.transform.localScale=p.InitialScale*(.7f+.6f*t);foreach(var material in p.Materials)if(material&&material.HasProperty("_EmissionColor"))material.SetColor("_EmissionColor",new Color(1f,.18f+.4f*t,.02f)*(2f+3f*t));}
 // The sword tip falls along 5·t² meters below the spawn point, reaching 5 m at the end of its
 // life. The whole object is shifted by the tip's error, so the tip follows that path exactly.
 if(p.Sword&&p.SwordTip){float t=Mathf.Clamp01((float)((Plugin.Now-p.Start)/(p.End-p.Start)));var expected=p.Position-Vector3.up*(5f*t*t);p.Go.transform.position+=expected-p.SwordTip.position;} }catch(Exception e){Remove(p);Plugin.Log.LogWarning("Visual skipped safely: "+e.Message);}SlashFeedback.Update();Shockwave.Update();WeaponGlint.Update();SpearSmoke.Update();AudioFeedback.Update();}
/// <summary>
/// For non-negative ids, id%5-2 ranges from -2 to 2, placing up to five spears in a row 0.48 m
/// apart, 0.65 m behind the actor. Outer slots sit higher, at 0.12 m per step: id 7 hovers centered
/// 1.3 m up, and id 4 hovers 0.96 m right and 1.54 m up.
/// </summary>
internal static Vector3 HoverPoint(Character actor,long id){return actor.GetCenterPoint()+Vector3.up*(1.3f+Mathf.Abs(id%5-2)*.12f)+actor.transform.right*((id%5-2)*.48f)-actor.transform.forward*.65f;}
 /// <summary>
 /// Reads the private right-hand item through reflection and looks for the musket section mesh,
 /// preferring one under the loaded parent. It takes both ends of the mesh's longest bounds axis
 /// and returns the end lying further along the player's facing. Without that mesh, it estimates a
 /// point from the weapon's attack height, range and offset, or from 1.2, 1 and 0.2 when no attack
 /// exists.
 /// </summary>
 internal static Vector3 Muzzle(Player p){var equipment=AccessTools.Field(typeof(Humanoid),"m_visEquipment").GetValue(p) as VisEquipment;var right=equipment?AccessTools.Field(typeof(VisEquipment),"m_rightItemInstance").GetValue(equipment) as GameObject:null;if(right){var meshes=right.GetComponentsInChildren<MeshFilter>(true);var muzzle=meshes.FirstOrDefault(f=>f.name=="EliteMusketSection"&&f.transform.parent&&f.transform.parent.name=="Loaded")??meshes.FirstOrDefault(f=>f.name=="EliteMusketSection");if(muzzle&&muzzle.sharedMesh){var bounds=muzzle.sharedMesh.bounds;Vector3 size=bounds.size;Vector3 axis=size.x>size.y&&size.x>size.z?Vector3.right:size.y>size.z?Vector3.up:Vector3.forward;float r=Mathf.Max(bounds.extents.x,Mathf.Max(bounds.extents.y,bounds.extents.z));Vector3 above=muzzle.transform.TransformPoint(bounds.center+axis*r),below=muzzle.transform.TransformPoint(bounds.center-axis*r);return Vector3.Dot(above-below,p.transform.forward)>=0f?above:below;}}var a=p.GetCurrentWeapon()?.m_shared.m_attack;return p.transform.position+Vector3.up*(a!=null?a.m_attackHeight:1.2f)+p.transform.forward*(a!=null?a.m_attackRange:1f)+p.transform.right*(a!=null?a.m_attackOffset:.2f);}
 /// <summary>
 /// Returns null only when there is no player, and falls back to the player's own transform when
 /// equipment data or the left-hand item is missing.
 /// </summary>
 internal static Transform BowAnchor(Player p){if(!p)return null;var equipment=AccessTools.Field(typeof(Humanoid),"m_visEquipment").GetValue(p) as VisEquipment;if(!equipment)return p.transform;var left=AccessTools.Field(typeof(VisEquipment),"m_leftItemInstance")?.GetValue(equipment) as GameObject;return left?left.transform:p.transform;}
 /// <summary>
 /// Destroying the holder is not final, because Prepare recreates it the next time one is needed.
 /// Entries are removed without feedback, so no smoke is left behind.
 /// </summary>
 internal static void Clear(){fields.Clear();foreach(var p in active.ToArray())Remove(p,false); if(staging)UnityEngine.Object.Destroy(staging);SlashFeedback.Clear();Shockwave.Clear();WeaponGlint.Clear();SpearSmoke.Clear();AudioFeedback.Clear();}
}}
