/*
 * Spawns a short dark smoke puff sized to a spear's mesh, then fades it out. Burst queues a sound,
 * then builds a ParticleSystem entirely through reflection. It gives the puff a shared,
 * procedurally drawn texture and its own transparent material, emits 32 particles at once and
 * records the puff. Update, called repeatedly, fades each puff's alpha over half a second and then
 * destroys its object and material. An exception during setup destroys any partly built objects
 * and sets failed. That stops further puffs, though the sound still plays, until Clear resets it
 * and releases everything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace AscendantEnchantments;

internal static class SpearSmoke
{
    private static Texture2D texture;
    private static Type particleType;
    private static bool failed;
    /// <summary>
    /// Builds the property's own type from a single float and assigns it, giving a constant
    /// MinMaxCurve value.
    /// </summary>
    private static void Curve(object module, string name, float value)
    {
        PropertyInfo p = module.GetType().GetProperty(name);
        p.SetValue(module, Activator.CreateInstance(p.PropertyType, new object[] { value }), null);
    }
    internal static void Burst(GameObject spear)
    {
        // Spears more than 65 units from the local player get no sound or smoke, and no more than
        // 32 puffs are ever live.
        if (!spear || !Player.m_localPlayer || active.Count >= 32 || Vector3.Distance(spear.transform.position, Player.m_localPlayer.transform.position) > 65f)
        {
            return;
        }
        AudioFeedback.Enqueue("SpearSmoke", spear.transform.position);
        if (failed)
        {
            return;
        }
        GameObject g = null;
        Material m = null;
        try
        {
            // The type is cached once found. A null lookup returns without setting failed, so it
            // is retried on the next Burst.
            Type pt = particleType ??= AccessTools.TypeByName("UnityEngine.ParticleSystem");
            // Shaders are tried in order and the first one found is used.
            Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            if (pt == null || !sh)
            {
                return;
            }
            // The 32x32 texture is built once and shared by every puff. Its alpha falls from the
            // centre to zero at the inscribed circle. E.g. the corner pixel (0,0) has dx=dy=-1, so
            // 1-1-1 clamps to 0, while a centre pixel gives nearly 1.
            if (!texture)
            {
                texture = new Texture2D(32, 32);
                Color[] pixels = new Color[1024];
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        float dx = (x - 15.5f) / 15.5f, dy = (y - 15.5f) / 15.5f;
                        float feather = Mathf.Clamp01(1f - dx * dx - dy * dy);
                        // Squaring softens the falloff, and the result is scaled by 0.7 plus 0.3
                        // times Perlin noise for a mottled look.
                        feather = feather * feather * (0.7f + 0.3f * Mathf.PerlinNoise(x * 0.24f, y * 0.24f));
                        pixels[(y * 32) + x] = new Color(0.025f, 0.03f, 0.04f, feather);
                    }
                }
                texture.SetPixels(pixels);
                texture.Apply();
                texture.wrapMode = TextureWrapMode.Clamp;
            }
            // This small cube at the origin remains as the bounds only if no child has a mesh.
            Bounds local = new(Vector3.zero, Vector3.one * 0.1f);
            bool seen = false;
            foreach (MeshFilter f in spear.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!f.sharedMesh)
                {
                    continue;
                }
                Bounds b = f.sharedMesh.bounds;
                // Bits 0 to 2 of i pick the sign on x, y and z, which enumerates all eight box
                // corners. Each corner is moved into the spear's local space so that meshes on
                // nested children combine.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 q = spear.transform.InverseTransformPoint(f.transform.TransformPoint(p));
                    if (!seen)
                    {
                        // The first corner seeds the bounds. Starting from the fallback cube would
                        // pull the origin into them.
                        local = new Bounds(q, Vector3.zero);
                        seen = true;
                    }
                    else
                    {
                        local.Encapsulate(q);
                    }
                }
            }
            g = new GameObject("AAE_BlackSpearSmoke");
            // The object stays inactive during setup, so the system cannot start before
            // playOnAwake and loop are turned off.
            g.SetActive(false);
            g.transform.position = spear.transform.TransformPoint(local.center);
            g.transform.rotation = spear.transform.rotation;
            Component c = g.AddComponent(pt);
            object main = pt.GetProperty("main").GetValue(c, null);
            main.GetType().GetProperty("playOnAwake").SetValue(main, false, null);
            main.GetType().GetProperty("loop").SetValue(main, false, null);
            main.GetType().GetProperty("maxParticles").SetValue(main, 32, null);
            Curve(main, "startLifetime", 0.45f);
            Curve(main, "startSize", 0.42f);
            Curve(main, "startSpeed", 0.55f);
            object emission = pt.GetProperty("emission").GetValue(c, null);
            // Emission is off, so every particle comes from the single Emit call below.
            emission.GetType().GetProperty("enabled").SetValue(emission, false, null);
            object shape = pt.GetProperty("shape").GetValue(c, null);
            PropertyInfo sp = shape.GetType().GetProperty("shapeType");
            sp.SetValue(shape, Enum.Parse(sp.PropertyType, "Box"), null);
            // The box covers the mesh bounds at world scale, with each axis at least 0.15 so a
            // flat mesh still spreads the smoke.
            Vector3 reach = Vector3.Scale(local.size, spear.transform.lossyScale);
            reach = new Vector3(Mathf.Max(0.15f, Mathf.Abs(reach.x)), Mathf.Max(0.15f, Mathf.Abs(reach.y)), Mathf.Max(0.15f, Mathf.Abs(reach.z)));
            shape.GetType().GetProperty("scale").SetValue(shape, reach, null);
            m = new Material(sh);
            m.mainTexture = texture;
            // _Mode is set to 2 where the shader has it, and the Standard shader gets 3 instead.
            // The blend, depth-write and keyword settings below make the material alpha-blended.
            if (m.HasProperty("_Mode"))
            {
                m.SetFloat("_Mode", 2f);
            }
            if (sh.name == "Standard")
            {
                m.SetFloat("_Mode", 3f);
            }
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_Cull", (int)CullMode.Off);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            // Queue 3100 draws after Unity's default transparent queue of 3000.
            m.renderQueue = 3100;
            Tint(m, 0.85f);
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            g.SetActive(true);
            pt.GetMethod("Play", Type.EmptyTypes).Invoke(c, null);
            // All 32 particles are emitted at once, matching maxParticles.
            pt.GetMethod("Emit", new[] { typeof(int) }).Invoke(c, new object[] { 32 });
            active.Add(new Puff { Go = g, Material = m, Start = Plugin.Now });
        }
        catch (Exception)
        {
            if (g)
            {
                UnityEngine.Object.Destroy(g);
            }
            if (m)
            {
                UnityEngine.Object.Destroy(m);
            }
            failed = true;
        }
    }
    /// <summary>
    /// Sets alpha on whichever of these colour properties the shader exposes, so tinting works with
    /// every fallback shader.
    /// </summary>
    private static void Tint(Material m, float alpha)
    {
        foreach (string name in new[] { "_TintColor", "_Color", "_BaseColor" })
        {
            if (m.HasProperty(name))
            {
                m.SetColor(name, new Color(1f, 1f, 1f, alpha));
            }
        }
    }
    private static readonly List<Puff> active = new();
    private sealed class Puff { public GameObject Go; public Material Material; public double Start; }
    internal static void Update()
    {
        // Iterating backwards lets RemoveAt drop entries without skipping the next one.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            Puff p = active[i];
            // Age runs from 0 to 1 over 0.5 seconds. E.g. 0.2 s after Start, age is 0.4 and alpha
            // is 0.85*0.6=0.51.
            float age = (float)(Plugin.Now - p.Start) / 0.5f;
            // Puffs whose object was destroyed elsewhere are dropped too, and their material is
            // released.
            if (age >= 1f || !p.Go)
            {
                if (p.Go)
                {
                    UnityEngine.Object.Destroy(p.Go);
                }
                if (p.Material)
                {
                    UnityEngine.Object.Destroy(p.Material);
                }
                active.RemoveAt(i);
            }
            else
            {
                Tint(p.Material, 0.85f * (1f - age));
            }
        }
    }
    internal static void Clear()
    {
        foreach (Puff p in active)
        {
            if (p.Go)
            {
                UnityEngine.Object.Destroy(p.Go);
            }
            if (p.Material)
            {
                UnityEngine.Object.Destroy(p.Material);
            }
        }
        active.Clear();
        // The texture is rebuilt on the next Burst. Clearing failed lets particle creation be
        // tried again.
        if (texture)
        {
            UnityEngine.Object.Destroy(texture);
        }
        failed = false;
    }
}
