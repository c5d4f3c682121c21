// Stand-in for the Unity engine (UnityEngine.CoreModule): Time, plus the host's frame loop
// (Time.Step) and world reset (Time.Reset), which are this stand-in's own additions.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        static double s_Time;
        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float deltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        // One frame: FixedUpdate, Update, LateUpdate on every runnable MonoBehaviour (creation order,
        // Start first), particle simulation, then due destroys.
        public static void Step(float dt)
        {
            deltaTime = fixedDeltaTime = dt;
            s_Time += dt;
            frameCount++;
            var snapshot = new List<MonoBehaviour>(MonoBehaviour.s_All.Values);
            foreach (var mb in snapshot) mb.StepMessage("FixedUpdate");
            foreach (var mb in snapshot) mb.StepMessage("Update");
            foreach (var mb in snapshot) mb.StepMessage("LateUpdate");
            ParticleSystem.SimulateAll(dt);
            Object.ProcessPendingDestroys();
        }

        // Destroys every live object at once (OnDestroy runs) and rewinds the clock.
        public static void Reset()
        {
            for (int guard = 0; guard < 10 && Object.s_Live.Count > 0; guard++)
            {
                var all = new List<Object>(Object.s_Live.Values);
                foreach (var o in all)
                    if (o is GameObject go && go.transform.m_Parent == null) Object.DestroyNow(go);
                foreach (var o in all)
                    if (o is Component c && !(c is Transform)) Object.DestroyNow(c);
                    else if (!(o is GameObject) && !(o is Transform)) Object.DestroyNow(o);
            }
            Object.s_Pending.Clear();
            s_Time = 0;
            frameCount = 0;
            deltaTime = fixedDeltaTime = 0.02f;
        }
    }
}
