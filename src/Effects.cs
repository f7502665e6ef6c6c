/*
 * Spawns and runs short-lived combat visuals, ground hazards and enemy shots, and damages the hero
 * from the last two. Spawn methods build objects through Art and add a record to one of four
 * lists: effects, dangers, shots or glows. Tick is the only place those records age, move, fade or
 * hit the hero, and it destroys each object when its time is up. Impact first offers the hit to
 * the imported effects and draws its own flash only when that spawn returns false. ClearAll
 * destroys every object the lists still hold.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Jalrotec
{
    /// <summary>
    /// Combat effects: impact reads movement through lasting trails and color.
    /// </summary>
    public class Effects : MonoBehaviour
    {
        /// <summary>
        /// Read for the camera and the hero by Impact, GuardImpact, Burst, Skill and Tick, so it
        /// must be assigned before any of them run.
        /// </summary>
        public Game Game;

        private ImportedHitEffects imported;
        private ImportedStatusEffects status;
        /// <summary>
        /// Tick lifts each label 0.6 units per second and drops it after 1.2 seconds; nothing in
        /// this class draws them.
        /// </summary>
        [System.NonSerialized] public List<FloatingLabel> Labels = new List<FloatingLabel>();

        /// <summary>
        /// Both helpers are created on first use with this object's transform; ClearAll goes
        /// through the fields, so clearing never creates them.
        /// </summary>
        public ImportedHitEffects Imported => imported ?? (imported = new ImportedHitEffects(transform));
        public ImportedStatusEffects Status => status ?? (status = new ImportedStatusEffects(transform));

        public class FloatingLabel
        {
            public Vector3 p;
            public string text;
            public Color color;
            public float age;
        }

        /// <summary>
        /// Each record owns its GameObject. Tick destroys the object and removes the record once
        /// age reaches life, or sooner if the object was destroyed elsewhere.
        /// </summary>
        readonly List<Effect> items = new List<Effect>();
        readonly List<Danger> hazards = new List<Danger>();
        readonly List<Shot> shots = new List<Shot>();
        readonly List<Glow> flares = new List<Glow>();

        class Effect
        {
            public GameObject obj;
            public Vector3 velocity;
            /// <summary>
            /// A negative alpha means the line's starting alpha has not been captured yet; Tick
            /// records it on the first frame.
            /// </summary>
            public float age, life, alpha = -1f;
        }

        class Danger
        {
            public Vector3 p;
            /// <summary>
            /// Tick starts at zero, so the first Tick after spawning already checks whether the
            /// hero stands inside.
            /// </summary>
            public float radius, life, tick, damage;
            public LineRenderer ring;
        }

        class Shot
        {
            public GameObject obj;
            public Vector3 velocity;
            /// <summary>
            /// Counts down from 3 seconds; a hit sets it to zero.
            /// </summary>
            public float life;
            public float damage;
        }

        class Glow
        {
            public Light light;
            /// <summary>
            /// Power sets the light's range at creation and scales its intensity on every Tick.
            /// </summary>
            public float age, life, power;
        }

        public void Label(Vector3 p, string text, Color color) => Labels.Add(new FloatingLabel { p = p, text = text, color = color });

        public void Ripple(Vector3 p, Color color, float radius, float life)
        {
            // Has no velocity, so it stays in place and only fades out through the line branch of
            // Tick.
            var ring = Art.Ring("Impact circle", p, radius, color, 0.05f);
            items.Add(new Effect { obj = ring.gameObject, life = life });
        }

        /// <summary>Paths stretch away from the character and keep visible in motion.</summary>
        public void Slash(Vector3 p, Vector3 direction, float reach, Color color, bool heavy)
        {
            // Angle in the XZ plane from +X toward +Z, matching the cosine and sine placement of
            // each point below.
            float angle = Mathf.Atan2(direction.z, direction.x);
            Color hot = Color.Lerp(color, Color.white, 0.55f);
            for (int layer = 0; layer < 3; layer++)
            {
                // Outer layer 0 sweeps 0.94π at full reach; layer 2 sweeps 0.68π at 0.86 of reach.
                float sweep = 0.94f - layer * 0.13f, radius = reach * (1f - layer * 0.07f);
                float height = 0.07f * layer;
                var path = new Vector3[22];
                for (int i = 0; i < path.Length; i++)
                {
                    // Runs from half the sweep before the facing angle to half after, in 21 equal
                    // steps over the 22 points.
                    float a = angle - Mathf.PI * sweep * 0.5f + i * 1f / (path.Length - 1) * Mathf.PI * sweep;
                    path[i] = p + new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(i * 0.22f) * 0.18f + height, Mathf.Sin(a) * radius);
                }

                // Layer 0 is a wide translucent band, layer 1 the plain color, layer 2 a thin core
                // tinted toward white.
                var shade = layer == 1 ? color : (layer == 0 ? new Color(color.r, color.g, color.b, 0.42f) : hot);
                // For a heavy strike the widths come out 0.3, 0.135 and 0.048.
                float width = (heavy ? 0.3f : 0.17f) * (layer == 1 ? 0.45f : (layer == 0 ? 1f : 0.16f));
                var line = Art.Line("Martial strike trail", path, shade, width);
                // Heavy lives are 0.26, 0.23 and 0.20 seconds, so the inner layers vanish first.
                items.Add(new Effect { obj = line.gameObject, life = (heavy ? 0.26f : 0.19f) - layer * 0.03f });
            }

            for (int i = 0; i < (heavy ? 7 : 4); i++)
            {
                // Embers land within ±0.45π of the facing angle on the rim at full reach.
                float a = angle + Random.Range(-0.45f, 0.45f) * Mathf.PI;
                var at = p + new Vector3(Mathf.Cos(a) * reach, Random.Range(-0.1f, 0.25f), Mathf.Sin(a) * reach);
                var ember = Art.Box("Strike ember", at, Vector3.one * Random.Range(0.04f, 0.1f), Art.Mat("Silver sparks", new Color(0.95f, 0.72f, 0.36f), true));
                // Flies outward at 3 to 7 units per second with a 2 unit upward kick; gravity is
                // added in Tick.
                items.Add(new Effect { obj = ember, velocity = ((at - p).normalized) * Random.Range(3f, 7f) + Vector3.up * 2f, life = Random.Range(0.14f, 0.3f) });
            }
        }

        public void Sparks(Vector3 p, int count)
        {
            for (int i = 0; i < count; i++)
            {
                var shard = Art.Box("Silver fragment", p, Vector3.one * Random.Range(0.025f, 0.085f), Art.Mat("Silver sparks", new Color(0.95f, 0.72f, 0.36f), true));
                // The upward term keeps the velocity nonzero, so every spark falls under Tick's
                // gravity.
                items.Add(new Effect { obj = shard, velocity = Random.insideUnitSphere * 4f + Vector3.up * 3f, life = Random.Range(0.25f, 0.65f) });
            }
        }

        private LineRenderer Burst(string name, Vector3 p, float radius, Color color, float width)
        {
            // Points lie in the plane of the camera's right and up axes, so the circle faces the
            // view at spawn; it does not turn if the camera moves later.
            var right = Game.World.Camera.transform.right;
            var up = Game.World.Camera.transform.up;
            var points = new Vector3[30];
            for (int i = 0; i < points.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / points.Length;
                points[i] = p + right * Mathf.Cos(angle) * radius + up * Mathf.Sin(angle) * radius;
            }
            return Art.Line(name, points, color, width, true);
        }

        /// <summary>The impact is a flash fused to the struck point.</summary>
        public void Impact(Vector3 p, Vector3 direction, float power, Color color)
        {
            // A successful imported spawn replaces all of the procedural flash below.
            if (Imported.Spawn(p, Game.World.Camera.transform.rotation, power, Game.Hero.Character))
            {
                return;
            }

            // Flattened to the ground; a near-zero direction falls back to world forward.
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;

            // At power 1 the flash radius is 0.6 with width 0.16, and the bloom radius is 1.45.
            var flash = Burst("Impact flash", p, 0.22f + 0.38f * power, new Color(1f, 0.93f, 0.78f), 0.05f + 0.11f * power);
            items.Add(new Effect { obj = flash.gameObject, life = 0.11f });
            var halo = Burst("Impact bloom", p, 0.55f + 0.9f * power, color, 0.035f + 0.05f * power);
            items.Add(new Effect { obj = halo.gameObject, life = 0.2f });

            // Power 0 gives 5 shards and power 1 gives 14.
            int shards = Mathf.RoundToInt(5f + 9f * power);
            for (int i = 0; i < shards; i++)
            {
                var shard = Art.Box("Impact shard", p, Vector3.one * Random.Range(0.03f, 0.1f + 0.06f * power), Art.Mat("Silver sparks", new Color(0.95f, 0.72f, 0.36f), true));
                items.Add(new Effect { obj = shard, velocity = direction * Random.Range(4f, 7f + 6f * power) + Random.insideUnitSphere * 3.2f + Vector3.up * 2.4f, life = Random.Range(0.16f, 0.34f + 0.2f * power) });
            }
        }

        /// <summary>Area skills: crystalline flare, true wide slash, and a ring of energy.</summary>
        public void Skill(Vector3 p, Vector3 direction, Color color, float reach, float power)
        {
            // Flattened the same way as in Impact.
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;

            // Lit 1.35 above the point for 0.4 seconds.
            Flare(p + Vector3.up * 1.35f, color, power, 0.4f);

            var hot = Color.Lerp(color, Color.white, 0.45f);
            for (int layer = 0; layer < 3; layer++)
            {
                // Three heavy slashes at heights 0.85, 1.23 and 1.61 and reach 100%, 90% and 80%,
                // shading from the hot color back to the base color; each adds three trails and
                // seven embers.
                Slash(p + Vector3.up * (0.85f + layer * 0.38f), direction, reach * (1f - 0.1f * layer), Color.Lerp(hot, color, layer * 0.4f), true);
            }

            for (int i = 0; i < 3; i++)
            {
                // Radii of 0.34, 0.64 and 0.94 of reach, widths from 0.12 down to 0.07, and lives
                // of 0.18, 0.28 and 0.38 seconds.
                var ring = Burst("Skill ring", p + Vector3.up * (1.1f + i * 0.18f), reach * (0.34f + 0.3f * i), i == 0 ? hot : color, 0.12f - 0.025f * i);
                items.Add(new Effect { obj = ring.gameObject, life = 0.18f + 0.1f * i });
            }
            Ripple(p, color, reach * 0.85f, 0.42f);

            // Power 0.5 gives 27 shards.
            int shards = Mathf.RoundToInt(16f + 22f * power);
            for (int i = 0; i < shards; i++)
            {
                float angle = Random.Range(-0.8f, 0.8f);
                // Range times 60 yields a yaw spread of ±48 degrees around the facing.
                var dir = Quaternion.Euler(0f, angle * 60f, 0f) * direction;
                var shard = Art.Box("Skill shard", p + Vector3.up * 1.1f, Vector3.one * Random.Range(0.05f, 0.15f), Art.Mat("Skill shard", hot, true));
                items.Add(new Effect { obj = shard, velocity = dir * Random.Range(6f, 13f) + Vector3.up * Random.Range(1f, 5f), life = Random.Range(0.22f, 0.5f) });
            }
        }

        /// <summary>A brief bright flash that does not cast shadows.</summary>
        public void Flare(Vector3 p, Color color, float power, float life)
        {
            var host = new GameObject("Skill flare");
            host.transform.position = p;
            var light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 7f + 13f * power;
            // Starts dark; Tick sets the intensity every frame from age.
            light.intensity = 0f;
            flares.Add(new Glow { light = light, life = life, power = power });
        }

        /// <summary>Spawns the imported guard burst at a blocked blow.</summary>
        public void GuardImpact(Vector3 p) => Imported.Spawn(p, Game.World.Camera.transform.rotation, 0.3f, Game.Hero.Character, true);

        /// <summary>
        /// Picks the live hazard the position is deepest inside, counting a 0.45 margin past the
        /// radius, and returns a flat outward direction from its center. Radius 2 at distance 1.5
        /// gives depth 0.95; a position on the center gets Vector3.right.
        /// </summary>
        public bool TryHazardEscape(Vector3 position, out Vector3 direction)
        {
            direction = Vector3.zero;
            float deepest = 0f;
            foreach (var danger in hazards)
            {
                var offset = position - danger.p;
                offset.y = 0f;
                float depth = danger.radius + 0.45f - offset.magnitude;
                // Expired hazards are skipped, and only a strictly deeper hazard replaces the
                // current pick, so the earlier one wins ties.
                if (danger.life <= 0f || depth <= deepest)
                {
                    continue;
                }

                deepest = depth;
                direction = offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.right;
            }
            return deepest > 0f;
        }

        public void Hazard(Vector3 p, float radius, float duration, float damage)
        {
            var ring = Art.Ring("Rotting ground", p, radius, new Color(0.5f, 0.65f, 0.18f), 0.16f);
            hazards.Add(new Danger { p = p, radius = radius, life = duration, damage = damage, ring = ring });
            // The ripple lives as long as the hazard, so it has faded out by the time the hazard
            // ends.
            Ripple(p, new Color(0.4f, 0.52f, 0.15f), radius * 0.65f, duration);
        }

        public void Projectile(Vector3 p, Vector3 direction, float speed, float damage)
        {
            var shard = Art.Sphere("Stone shard", p, Vector3.one * 0.32f, Art.Mat("Stone shard", new Color(0.67f, 0.53f, 0.37f), true));
            // A direction with no horizontal part normalizes to zero, and the shard then stays
            // still for its 3 seconds.
            direction.y = 0f;
            shots.Add(new Shot { obj = shard, velocity = direction.normalized * speed, life = 3f, damage = damage });
        }

        public void Tick(float dt)
        {
            // A paused or zero-length frame leaves everything unchanged, imported and status
            // effects included.
            if (dt <= 0f)
            {
                return;
            }

            Imported.Tick(dt);
            Status.Tick(Game.Hero, dt);

            for (int i = Labels.Count - 1; i >= 0; i--)
            {
                Labels[i].age += dt;
                Labels[i].p += Vector3.up * dt * 0.6f;
                if (Labels[i].age > 1.2f)
                {
                    Labels.RemoveAt(i);
                }
            }

            for (int i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                item.age += dt;
                if (item.age >= item.life || !item.obj)
                {
                    if (item.obj)
                    {
                        Destroy(item.obj);
                    }

                    items.RemoveAt(i);
                    continue;
                }

                // Only moving items get gravity of 10 units per second squared; rings and trails
                // spawn with zero velocity and stay put.
                if (item.velocity.sqrMagnitude > 0f)
                {
                    item.velocity += Vector3.down * dt * 10f;
                    item.obj.transform.position += item.velocity * dt;
                }

                var line = item.obj.GetComponent<LineRenderer>();
                if (line)
                {
                    var color = line.startColor;
                    // Alpha fades linearly from the line's own first alpha to zero over the
                    // effect's life. For example, age 0.1 of 0.2 gives half of it. Both ends take
                    // the start color, so any separate end color is lost after the first frame.
                    if (item.alpha < 0f) item.alpha = color.a;
                    color.a = item.alpha * (1f - item.age / item.life);
                    line.startColor = line.endColor = color;
                }
            }

            for (int i = hazards.Count - 1; i >= 0; i--)
            {
                var danger = hazards[i];
                // Damage is checked every 0.5 seconds. This check uses full 3D distance and no
                // margin, unlike TryHazardEscape.
                danger.life -= dt;
                danger.tick -= dt;
                if (danger.tick <= 0f)
                {
                    danger.tick = 0.5f;
                    if (Vector3.Distance(Game.Hero.Position, danger.p) < danger.radius)
                    {
                        Game.Hero.TakeHit(danger.damage, danger.p, true, Stance.Hard, 5f);
                    }
                }

                if (danger.life <= 0f)
                {
                    // Only the ring belongs to the hazard; its ripple lives in items and expires
                    // by itself.
                    Destroy(danger.ring.gameObject);
                    hazards.RemoveAt(i);
                }
            }

            for (int i = flares.Count - 1; i >= 0; i--)
            {
                var glow = flares[i];
                glow.age += dt;
                if (glow.age >= glow.life || !glow.light)
                {
                    if (glow.light)
                    {
                        Destroy(glow.light.gameObject);
                    }

                    flares.RemoveAt(i);
                    continue;
                }

                // Fades as the square of remaining life: power 1 at half life gives 9 × 0.25 =
                // 2.25.
                float fade = 1f - glow.age / glow.life;
                glow.light.intensity = glow.power * 9f * fade * fade;
            }

            for (int i = shots.Count - 1; i >= 0; i--)
            {
                var shot = shots[i];
                shot.life -= dt;
                shot.obj.transform.position += shot.velocity * dt;
                // Hits within 0.85 of a point 1.3 above the hero; the reported source lies one
                // unit behind the shard along its travel.
                if (Vector3.Distance(Game.Hero.Position + Vector3.up * 1.3f, shot.obj.transform.position) < 0.85f)
                {
                    Game.Hero.TakeHit(shot.damage, shot.obj.transform.position - shot.velocity.normalized, false, Stance.Swift, 0f);
                    // Zero life makes the check below destroy the shot in this same pass.
                    shot.life = 0f;
                }

                if (shot.life <= 0f)
                {
                    Destroy(shot.obj);
                    shots.RemoveAt(i);
                }
            }
        }

        public void ClearAll()
        {
            // Null-conditional calls keep the lazy properties from creating helpers just to clear
            // them.
            imported?.Clear();
            status?.Clear();
            foreach (var glow in flares)
            {
                if (glow.light)
                {
                    Destroy(glow.light.gameObject);
                }
            }
            flares.Clear();

            foreach (var item in items)
            {
                if (item.obj)
                {
                    Destroy(item.obj);
                }
            }
            foreach (var danger in hazards)
            {
                if (danger.ring)
                {
                    Destroy(danger.ring.gameObject);
                }
            }
            foreach (var shot in shots)
            {
                if (shot.obj)
                {
                    Destroy(shot.obj);
                }
            }

            // Lists are emptied only after every object they held has been destroyed.
            items.Clear();
            hazards.Clear();
            shots.Clear();
            Labels.Clear();
        }
    }
}
