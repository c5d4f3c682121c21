/*
 * Derives accent colors from game effect prefabs and plays pooled slash effects near the local
 * player. EffectPalette samples a color once per effect and caches it, falling back to a fixed
 * color when the prefab is missing or yields no saturated color. SlashFeedback clones a strike
 * prefab into up to twelve pooled slots, stripping scripts, colliders, rigidbodies, audio and
 * lights and tinting particles and materials with the Excevior color. Update must run every frame
 * to recycle slots, warm new ones and step queued bursts, and Clear destroys the pool and its
 * material copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
namespace AscendantEnchantments;

internal static class EffectPalette
{
    /// <summary>
    /// Null until first read; each property then keeps its first result, sampled or fallback, for
    /// later calls.
    /// </summary>
    static Color? seravi,excevior,quel;
    internal static Color Quel=>quel??=Sample(Visuals.QuelImpact,new Color(.40f,.90f,1f));
    internal static Color Seravi=>seravi??=Sample("Seravi_DeificStrike1",new Color(1f,.75f,.15f));
    internal static Color Excevior=>excevior??=Sample("Excevior_SpecialStrike",new Color(.60f,.15f,1f));
    internal static Color Sample(string name,Color fallback)
    {
        var prefab=Visuals.Resolve(name);
        if(!prefab)return fallback;
        // First pass: emission color on any renderer material, inactive children included.
        foreach(var material in prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r=>r.sharedMaterials))
            if(material&&material.HasProperty("_EmissionColor"))
            {
                var color=material.GetColor("_EmissionColor");
                if(Saturated(color))return Normalize(color);
            }
        // Particle effects carry their tint on the component rather than on a renderer
        // material. Read the prefab value only; never mutate it.
        foreach(var component in prefab.GetComponentsInChildren<Component>(true))
            if(component&&component.GetType().FullName=="UnityEngine.ParticleSystem")
            {
                // Reflection reads main.startColor and tries colorMax, then colorMin, then color,
                // taking the first saturated one.
                var main=component.GetType().GetProperty("main").GetValue(component,null);
                var minmax=main.GetType().GetProperty("startColor").GetValue(main,null);
                foreach(var propertyName in new[]{"colorMax","colorMin","color"})
                {
                    var p=minmax.GetType().GetProperty(propertyName);
                    if(p!=null)
                    {
                        var color=(Color)p.GetValue(minmax,null);
                        if(Saturated(color))return Normalize(color);
                    }
                }
            }
        // Last pass widens the material search to emission, tint and base color properties.
        foreach(var material in prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r=>r.sharedMaterials))
        {
            if(!material)continue;
            foreach(var propertyName in new[]{"_EmissionColor","_TintColor","_Color"})
            {
                if(!material.HasProperty(propertyName))continue;
                var color=material.GetColor(propertyName);
                if(Saturated(color))return Normalize(color);
            }
        }
        return fallback;
    }
    /// <summary>
    /// Saturated means the spread between the largest and smallest channel exceeds 0.12, so greys
    /// and whites fail; (1,.75,.15) spreads .85 and passes.
    /// </summary>
    static bool Saturated(Color c)=>Mathf.Max(c.r,Mathf.Max(c.g,c.b))-Mathf.Min(c.r,Mathf.Min(c.g,c.b))>.12f;
    /// <summary>
    /// Scales the largest channel to 1 and fixes alpha at 0.8: (.5,.25,.05) becomes (1,.5,.1,.8).
    /// Callers pass only saturated colors, whose max exceeds 0.12, so there is no division by zero.
    /// </summary>
    static Color Normalize(Color c){var max=Mathf.Max(c.r,Mathf.Max(c.g,c.b));return new Color(c.r/max,c.g/max,c.b/max,.8f);}
}

internal static class SlashFeedback
{
    /// <summary>
    /// Frame is the creation frame, End the time the current play stops, and Ready marks a clone
    /// with no forbidden components left.
    /// </summary>
    sealed class Slot{public GameObject Go;public readonly List<Material> Materials=new();public Component[] Particles;public int Frame;public double End;public bool Ready;}
    /// <summary>
    /// A burst of Left slashes at one point, Delay seconds apart; Index sets each slash's roll.
    /// </summary>
    sealed class Sequence{public Vector3 Point,Direction;public int Left,Index;public float Delay,Radius;public double Next;}
    static readonly List<Slot> slots=new();
    static readonly List<Sequence> sequences=new();
    static GameObject staging;
    static double retry;
    /// <summary>
    /// Components stripped from clones so a visual copy runs no scripts, physics, audio or lights.
    /// </summary>
    static bool Forbidden(Component c)=>c&&(c is MonoBehaviour||c.GetType().Name.Contains("Collider")||c.GetType().Name=="Rigidbody"||c.GetType().Name=="AudioSource"||c.GetType().Name=="Light");
    /// <summary>
    /// Dropped with no local player, beyond 65 units from it, or with 16 bursts pending; a
    /// near-zero direction becomes forward so LookRotation gets a usable axis.
    /// </summary>
    internal static void Enqueue(Vector3 point,Vector3 direction,int count,float delay,float radius)
    {if(!Player.m_localPlayer||Vector3.Distance(point,Player.m_localPlayer.transform.position)>65||sequences.Count>=16)return;sequences.Add(new Sequence{Point=point,Direction=direction.sqrMagnitude>.01f?direction:Vector3.forward,Left=count,Delay=delay,Radius=radius,Next=Plugin.Now});}
    static void Warm()
    {
        // Adds at most one slot per call, only while the local player is not attacking and no
        // burst is pending.
        if(slots.Count>=12||Plugin.Now<retry||Player.m_localPlayer.InAttack()||sequences.Count>0)return;
        var prefab=Visuals.Resolve("Seravi_DeificStrike1");
        // A missing prefab is retried after three seconds.
        if(!prefab){retry=Plugin.Now+3;return;}
        // Clones are made under an inactive staging object so they stay inactive while components
        // are stripped.
        if(!staging){staging=new GameObject("AAE_SlashStaging");staging.SetActive(false);}
        var go=UnityEngine.Object.Instantiate(prefab,staging.transform,false);go.SetActive(false);
        var slot=new Slot{Go=go,Frame=Time.frameCount};slots.Add(slot);
        foreach(var c in go.GetComponentsInChildren<Component>(true))
            if(Forbidden(c)){if(c is Behaviour behaviour)behaviour.enabled=false;UnityEngine.Object.Destroy(c);}
        slot.Particles=go.GetComponentsInChildren<Component>(true).Where(c=>c&&c.GetType().FullName=="UnityEngine.ParticleSystem").ToArray();
        foreach(var p in slot.Particles)
        {
            var main=p.GetType().GetProperty("main").GetValue(p,null);
            // Caps each particle system at 64 particles and replaces its start color; color over
            // lifetime is disabled so the tint holds.
            main.GetType().GetProperty("maxParticles").SetValue(main,64,null);
            var property=main.GetType().GetProperty("startColor");
            property.SetValue(main,Activator.CreateInstance(property.PropertyType,new object[]{new Color(EffectPalette.Excevior.r,EffectPalette.Excevior.g,EffectPalette.Excevior.b)}),null);
            var life=p.GetType().GetProperty("colorOverLifetime").GetValue(p,null);
            life.GetType().GetProperty("enabled").SetValue(life,false,null);
        }
        foreach(var r in go.GetComponentsInChildren<Renderer>(true))
        {
            r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;
            // Renderer.materials returns per-renderer copies; they are kept so they can be
            // destroyed with the slot.
            foreach(var m in r.materials)
            {
                slot.Materials.Add(m);
                foreach(var name in new[]{"_Color","_TintColor","_BaseColor","_EmissionColor","_color1","_color2","_RendererColor"})
                    if(m.HasProperty(name))m.SetColor(name,new Color(EffectPalette.Excevior.r*1.35f,EffectPalette.Excevior.g*1.35f,EffectPalette.Excevior.b*1.35f));
            }
        }
    }
    internal static void Update()
    {
        // With no local player, pending bursts are dropped but the pool is kept.
        if(!Player.m_localPlayer)
        {
            sequences.Clear();
            return;
        }
        // Slots whose clone was destroyed elsewhere are removed along with their materials;
        // walking backwards keeps RemoveAt indices valid.
        for(var i=slots.Count-1;i>=0;i--)
        {
            if(!slots[i].Go)
            {
                foreach(var m in slots[i].Materials)
                    if(m)UnityEngine.Object.Destroy(m);
                slots.RemoveAt(i);
            }
        }
        // A warm-up exception delays the next attempt by 30 seconds.
        try{Warm();}catch(Exception e){retry=Plugin.Now+30;Plugin.Log.LogWarning("Slash warmup failed: "+e.Message);}
        foreach(var slot in slots)
        {
            if(!slot.Go)continue;
            if(!slot.Ready&&Time.frameCount>slot.Frame)
            {if(!slot.Go.GetComponentsInChildren<Component>(true).Any(Forbidden)){slot.Ready=true;slot.Go.transform.SetParent(null,true);}}
            // Hides a slot after its 0.28-second play window.
            if(slot.End<=Plugin.Now&&slot.Go.activeSelf)slot.Go.SetActive(false);
        }
        for(var i=sequences.Count-1;i>=0;i--)
        {
            var s=sequences[i];if(Plugin.Now<s.Next)continue;
            // A free slot is ready, alive and not playing.
            var slot=slots.Find(z=>z.Ready&&z.Go&&z.End<=Plugin.Now);
            if(slot!=null)
            {
                slot.Go.transform.position=s.Point;
                // Index%5-2 rolls successive slashes through -44, -22, 0, 22 and 44 degrees.
                slot.Go.transform.rotation=Quaternion.LookRotation(s.Direction)*Quaternion.Euler(0,0,(s.Index%5-2)*22);
                // Scale is Radius/4 clamped to 0.25..3, so radius 6 gives 1.5.
                slot.Go.transform.localScale=Vector3.one*Mathf.Clamp(s.Radius/4,.25f,3);
                slot.End=Plugin.Now+.28;slot.Go.SetActive(true);
                foreach(var p in slot.Particles)if(p){p.GetType().GetMethod("Clear",new[]{typeof(bool)})?.Invoke(p,new object[]{false});p.GetType().GetMethod("Play",new[]{typeof(bool)})?.Invoke(p,new object[]{false});}
            }
            // Sound and the countdown advance even when no slot is free, so a burst never waits
            // for the pool.
            AudioFeedback.Enqueue("Slash",s.Point);
            s.Left--;s.Index++;s.Next=Plugin.Now+s.Delay;if(s.Left<=0)sequences.RemoveAt(i);
        }
    }
    /// <summary>
    /// Zeroing retry lets warming start again right away.
    /// </summary>
    internal static void Clear()
    {
        foreach(var slot in slots)
        {
            if(slot.Go)UnityEngine.Object.Destroy(slot.Go);
            foreach(var m in slot.Materials)if(m)UnityEngine.Object.Destroy(m);
        }
        slots.Clear();sequences.Clear();
        if(staging)UnityEngine.Object.Destroy(staging);
        retry=0;
    }
}
