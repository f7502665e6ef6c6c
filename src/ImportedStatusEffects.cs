/*
 * Shows up to five looping auras around a player, one per status slot: poison, stun, strength,
 * heal and counter. Each Tick checks the player's status values slot by slot and releases auras
 * that no longer apply. For those that do, it creates the instance on first use, reshapes its
 * particles into a small readable loop, moves it to the player and advances it by dt. Particles
 * are paused after every step, so they move only through Tick. Clear deactivates every aura
 * without destroying it.
 */
using UnityEngine;

namespace Jalrotec
{
    public sealed class ImportedStatusEffects
    {
        private sealed class Aura
        {
            public GameObject obj;
            public ParticleSystem[] particles;
            public bool active;
        }

        private readonly Transform parent;
        private readonly StatusEffectLibrary library;
        /// <summary>
        /// The index is the status slot: 0 poison, 1 stun, 2 strength, 3 heal, 4 counter. The names
        /// given to instantiated objects follow the same order.
        /// </summary>
        private readonly Aura[] auras = { new Aura(), new Aura(), new Aura(), new Aura(), new Aura() };
        // Gameplay-clock seconds of status-effect simulation.
        public float Clock { get; private set; }
        public bool Ready
        {
            get
            {
                return library != null
                    && library.poison != null
                    && library.stun != null
                    && library.buff != null
                    && library.heal != null;
            }
        }
        public int ActiveCount
        {
            get
            {
                int total = 0;
                foreach (Aura aura in auras) if (aura.active) total++;
                return total;
            }
        }
        public int ParticleCount
        {
            get
            {
                int total = 0;
                foreach (Aura aura in auras)
                    if (aura.active)
                        foreach (ParticleSystem p in aura.particles) total += p.particleCount;
                return total;
            }
        }
        public ImportedStatusEffects(Transform owner) { parent = owner; library = Resources.Load<StatusEffectLibrary>("VFX/StatusEffects"); }

        // Strength and counter both use the buff asset.
        public void Tick(Player player, float dt)
        {
            // Nothing advances, Clock included, while dt is not positive or any of the four assets
            // is missing.
            if (dt <= 0f || !Ready) return;
            Clock += dt;
            for (int slot = 0; slot < auras.Length; slot++)
                { Aura aura = auras[slot];
                // A null or dead player hides every slot. Slot 2 shows for Buff or ChargeReady,
                // and slot 4 for WeaveRemaining, Counter or Gliding.
                bool visible = player != null && !player.Dead && (slot == 0 ? player.PoisonRemaining > 0f : slot == 1 ? player.Stun > 0f : slot == 2 ? player.Buff > 0f || player.ChargeReady > 0f : slot == 3 ? player.HealGlow > 0f : player.WeaveRemaining > 0f || player.Counter > 0f || player.Gliding);
                if (!visible) { if (aura.active) Release(aura); continue; }
                // The instance is made the first time its slot is visible and kept afterwards,
                // since Release only deactivates it.
                if (aura.obj == null)
                {
                    GameObject source = slot == 2 || slot == 4 ? library.buff : (slot == 1 ? library.stun : (slot == 0 ? library.poison : library.heal));
                    aura.obj = Object.Instantiate(source, parent);
                    aura.obj.name = "Status " + new[] { "Poison", "Stun", "Strength", "Heal", "Counter" }[slot];
                    aura.particles = aura.obj.GetComponentsInChildren<ParticleSystem>(true);
                    foreach (ParticleSystemRenderer r in aura.obj.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        r.receiveShadows = false;
                        // Renderers without a material would draw error cards; hide them.
                        if (r.sharedMaterial == null && r.maxParticleSize == 0f) r.renderMode = ParticleSystemRenderMode.None;
                        // Poison materials are set to white so the colour comes from the start
                        // colour alone; reading materials gives per-renderer copies, so the asset
                        // itself is untouched.
                        if (slot == 0) foreach (Material m in r.materials) { if (m == null) continue; if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white); if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white); }
                    }
                    foreach (ParticleSystem p in aura.particles)
                    {
                        p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ParticleSystem.MainModule main = p.main;
                        main.playOnAwake = false;
                        // For any system that keeps emitting, this 64 cap is overwritten with 32
                        // by ConfigureReadableAura right after.
                        main.maxParticles = Mathf.Min(main.maxParticles, 64);
                        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                        ConfigureReadableAura(p, slot);
                    }
                }
                // Stun sits 0.15 up, counter rises by ModelLift while gliding, and every other
                // slot sits at the player's position.
                aura.obj.transform.SetPositionAndRotation(player.Position + Vector3.up * (slot == 1 ? .15f : (slot == 4 && player.Gliding ? player.ModelLift : 0f)), Quaternion.identity);
                aura.obj.transform.localScale = Vector3.one;
                // Activation restarts the system and runs 0.35 s at once; the dt step below then
                // follows in the same tick.
                if (!aura.active)
                {
                    aura.obj.SetActive(true);
                    aura.active = true;
                    ParticleSystem prewarm = aura.obj.GetComponent<ParticleSystem>();
                    // Prewarm briefly so the aura is visible immediately.
                    prewarm.Simulate(0.35f, true, true, false);
                    prewarm.Pause(true);
                }
                ParticleSystem root = aura.obj.GetComponent<ParticleSystem>();
                root.Simulate(dt, true, false, false);
                root.Pause(true);
            }
        }

        // Turns an imported particle system into a small looping aura around the model.
        private static void ConfigureReadableAura(ParticleSystem p, int slot)
        {
            // Sub-emitters are always switched off. A system keeps emitting only if its renderer
            // is enabled, draws something and has a material; the others get emission off and keep
            // their imported settings.
            ParticleSystemRenderer renderer = p.GetComponent<ParticleSystemRenderer>();
            ParticleSystem.SubEmittersModule subEmitters = p.subEmitters;
            subEmitters.enabled = false;
            bool usable = renderer.enabled && renderer.renderMode != ParticleSystemRenderMode.None && renderer.sharedMaterial != null;
            ParticleSystem.EmissionModule emission = p.emission;
            emission.enabled = usable;
            if (!usable) return;

            ParticleSystem.MainModule main = p.main;
            main.loop = true;
            main.simulationSpeed = 1f;
            main.startDelay = 0f;
            main.startLifetime = slot == 1 ? .7f : 1.1f;
            // Zero start speed leaves all motion to velocity over lifetime: a rise of 0.6, and an
            // orbit around Y of 3 for stun and 5 for counter.
            main.startSpeed = 0f;
            main.startSize = slot == 4 ? .34f : slot == 1 ? .26f : slot == 0 ? .65f : .25f;
            main.maxParticles = 32;
            if (slot == 2) main.startColor = new Color(1f, .85f, .35f, .9f);
            else if (slot == 4) main.startColor = new Color(.4f, .85f, 1f, .95f);
            else if (slot == 1) main.startColor = Color.white;
            else if (slot == 0) main.startColor = new Color(.5f, 1f, .15f, .4f);
            else main.startColor = new Color(.35f, 1, .6f, .8f);
            ParticleSystem.ColorOverLifetimeModule color = p.colorOverLifetime;
            color.enabled = false;
            ParticleSystem.SizeOverLifetimeModule size = p.sizeOverLifetime;
            size.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule velocity = p.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = 0f;
            // Stun and counter stay level; the other auras rise gently.
            velocity.y = slot == 1 || slot == 4 ? 0f : .6f;
            velocity.z = 0f;
            velocity.orbitalY = slot == 1 ? 3f : slot == 4 ? 5f : 0f;
            ParticleSystem.ShapeModule shape = p.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = slot == 1 ? .55f : .75f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            shape.position = Vector3.zero;
            p.transform.localScale = Vector3.one;
            // Emitter heights above the aura root are 2.2 for stun, 1.1 for counter and 0.15 for
            // the rest, with circle radius 0.55 for stun and 0.75 otherwise.
            p.transform.localPosition = new Vector3(0f, slot == 4 ? 1.1f : slot == 1 ? 2.2f : .15f, 0f);
            p.transform.localRotation = Quaternion.identity;
            // Imported bursts are removed, leaving a steady rate. Stun at 10 per second with a 0.7
            // s lifetime keeps about 7 particles alive; the others at 12 with 1.1 s keep about 13,
            // both under the cap of 32.
            emission.rateOverTime = slot == 1 ? 10 : 12;
            emission.SetBursts(new ParticleSystem.Burst[0]);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            foreach (Material m in renderer.materials)
            {
                if (m == null) continue;
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
            }
        }
        /// <summary>
        /// Stops and clears every child system before hiding the object, so a reactivated aura
        /// starts empty.
        /// </summary>
        private static void Release(Aura aura)
        {
            foreach (ParticleSystem p in aura.particles) p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            aura.active = false; aura.obj.SetActive(false);
        }
        public void Clear()
        {
            foreach (Aura aura in auras) if (aura.active) Release(aura);
        }
    }
}
