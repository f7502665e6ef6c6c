/*
 * Plays short hit and guard bursts from prefabs loaded out of Resources, reusing a pool of at most
 * 24 instances. Spawn picks a prefab slot from guard, power and fighter, prefers a free burst of
 * the same kind, restarts its particles at time zero and pauses them. Tick must then be called
 * with the game's delta time: it advances each live burst by hand and releases it once its life
 * runs out. Released bursts are only deactivated, keeping their instance for a later Spawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalrotec
{
    // Pooled one-burst hit effects; released bursts are deactivated for reuse.
    public sealed class ImportedHitEffects
    {
        private sealed class Burst
        {
            public GameObject obj;
            public ParticleSystem[] particles;
            public int kind;
            public bool active;
            public float age;
            public float life;
        }
        private readonly Transform parent;
        private readonly HitEffectLibrary library;
        private readonly List<Burst> bursts = new List<Burst>();

        /// <summary>
        /// Spawn does nothing until the resource has loaded with four hit prefabs and a guard
        /// prefab.
        /// </summary>
        public bool Ready { get { return library != null && library.hits.Length == 4 && library.guard != null; } }
        public int ActiveCount { get { return bursts.FindAll(b => b.active).Count; } }
        public int ParticleCount
        {
            get
            {
                int total = 0;
                foreach (Burst b in bursts)
                    if (b.active)
                        foreach (ParticleSystem p in b.particles)
                            total += p.particleCount;
                return total;
            }
        }
        public int Hits { get; private set; }
        public int Guards { get; private set; }
        public ImportedHitEffects(Transform owner) { parent = owner; library = Resources.Load<HitEffectLibrary>("VFX/HitImpactEffects"); }

        // Strong hits use the heavy slot; guards use the guard slot.
        public bool Spawn(Vector3 position, Quaternion rotation, float power, int fighter, bool guard = false)
        {
            if (!Ready) return false;
            // Kind 4 is the guard. Otherwise power 0.75 or more picks slot 1; below that, fighter
            // 1 picks 0, fighter 0 picks 3 and any other value picks 2. For example, power 0.5
            // with fighter 0 gives kind 3.
            int kind = guard ? 4 : power >= .75f ? 1 : fighter == 1 ? 0 : fighter == 0 ? 3 : 2;
            GameObject source = guard ? library.guard : library.hits[kind];
            if (source == null) return false;

            // Preference order: an idle burst of the same kind, which keeps its instance; then any
            // idle burst, which is rebuilt below; then a new burst while fewer than 24 exist;
            // otherwise the oldest live burst is taken over mid-play.
            Burst burst = bursts.Find(b => !b.active && b.kind == kind);
            if (burst == null) burst = bursts.Find(b => !b.active);
            if (burst == null)
            {
                if (bursts.Count < 24) { burst = new Burst(); bursts.Add(burst); }
                else
                {
                    burst = bursts[0];
                    foreach (Burst candidate in bursts) if (candidate.age > burst.age) burst = candidate;
                }
            }
            // A new burst has no object and a rebuilt one has the wrong kind, so both get a fresh
            // instance parented to the owner.
            if (burst.obj == null || burst.kind != kind)
            {
                if (burst.obj != null) Object.Destroy(burst.obj);
                burst.obj = Object.Instantiate(source, parent);
                burst.kind = kind;
                burst.particles = burst.obj.GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystemRenderer r in burst.obj.GetComponentsInChildren<ParticleSystemRenderer>())
                {
                    // Combat FX need no scene shadow casters.
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    // Renderers without a material would draw error cards; hide them.
                    if (r.sharedMaterial == null && r.maxParticleSize == 0f) r.renderMode = ParticleSystemRenderMode.None;
                }
            }
            burst.obj.SetActive(true);
            burst.obj.transform.SetPositionAndRotation(position, rotation);
            // Hit scale grows with power clamped to 0..1: power 0 gives 1.1, 0.5 gives 1.25, and 1
            // or more gives 1.4.
            burst.obj.transform.localScale = Vector3.one * (guard ? .7f : Mathf.Lerp(1.1f, 1.4f, Mathf.Clamp01(power)));
            // Guard bursts last 0.5 s and hits 0.65 s of summed Tick time, so they freeze while dt
            // is zero.
            burst.age = 0; burst.life = guard ? .5f : .65f; burst.active = true;
            // Particles are stepped manually from Tick so they follow the game clock.
            foreach (ParticleSystem p in burst.particles)
            {
                p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = p.main;
                main.loop = false; main.playOnAwake = false; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.maxParticles = Mathf.Min(main.maxParticles, 128);
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            }
            ParticleSystem root = burst.obj.GetComponent<ParticleSystem>();
            // A tiny restarting simulate puts the root and its children at time zero, and pausing
            // stops Unity's own update from advancing them.
            root.Simulate(.001f, true, true, false);
            root.Pause(true);
            if (guard) Guards++;
            else Hits++;
            return true;
        }
        public void Tick(float dt)
        {
            if (dt <= 0) return;
            foreach (Burst burst in bursts)
            {
                if (!burst.active) continue;
                burst.age += dt;
                if (burst.age >= burst.life) { Release(burst); continue; }
                ParticleSystem root = burst.obj.GetComponent<ParticleSystem>();
                root.Simulate(dt, true, false, false);
                root.Pause(true);
            }
        }
        private static void Release(Burst burst)
        {
            foreach (ParticleSystem p in burst.particles) p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            burst.active = false; burst.obj.SetActive(false);
        }
        public void Clear()
        {
            foreach (Burst burst in bursts) if (burst.active) Release(burst);
        }
    }
}
