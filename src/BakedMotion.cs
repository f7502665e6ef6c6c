/*
 * Poses a character rig by sampling baked animation clips through a manually evaluated
 * PlayableGraph, setting one clip to a chosen normalized phase rather than letting time run. The
 * constructor finds the named bones and loads the clips for the strikes, the guard and the extras,
 * in that order. When a blade mesh name is given, it also derives the palm sockets and the blade
 * tip and creates two tip-trail line renderers. The Begin methods pick a clip and four phase
 * durations, Advance accumulates time and reports the impact moment once, and Apply maps elapsed
 * time onto the clip, blends in from the remembered pose, re-applies the two-handed grip and
 * extends the trail. While no action is active, Apply loops the guard clip with a procedural walk
 * on top, and the hurt methods bend a flinch onto the guard's first frame.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Jalrotec
{
    public sealed class BakedMotion : System.IDisposable
    {
        /// <summary>
        /// Order fixes the indices used everywhere as bones[n]: 0 Body, 1 Head, 2 ArmR, 3 ArmL, 4
        /// ForearmR, 5 ForearmL, 6 HandR, 7 HandL, 8 LegR, 9 LegL, 10 Root, 11 ShinR, 12 ShinL, 13
        /// FootR, 14 FootL; reordering silently retargets every such reference.
        /// </summary>
        static readonly string[] Names =
        {
            "Body", "Head", "ArmR", "ArmL", "ForearmR", "ForearmL", "HandR", "HandL",
            "LegR", "LegL", "Root", "ShinR", "ShinL", "FootR", "FootL"
        };
        readonly Transform[] bones = new Transform[Names.Length];
        readonly Transform model;
        /// <summary>
        /// Restored by Sample after each evaluation, so hurt pushes and walk bobs never accumulate
        /// on the model transform.
        /// </summary>
        readonly Vector3 modelScale;
        /// <summary>
        /// Pose captured by Remember at the start of an action or idle frame; Apply blends from it.
        /// </summary>
        readonly Quaternion[] start = new Quaternion[Names.Length];
        readonly Quaternion[] hurtBase = new Quaternion[Names.Length];
        /// <summary>
        /// Rest rotations and scales read before the graph first runs; Sample resets every bone to
        /// them, clearing last frame's pose and the arm stretch EnforceGrip writes.
        /// </summary>
        readonly Quaternion[] bind = new Quaternion[Names.Length];
        readonly Vector3[] bindScale = new Vector3[Names.Length];
        readonly Vector3[] startPosition = new Vector3[Names.Length];
        readonly LineRenderer trail;
        readonly LineRenderer haze;
        readonly System.Collections.Generic.List<Vector3> trailPoints = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Tip and palms are points in the hand bones' local space; the axes are grip directions in
        /// the same spaces.
        /// </summary>
        Vector3 tipInHand, rightPalm, leftPalm, rightAxis, leftAxis;
        /// <summary>
        /// Arm lengths are stored divided by the model's x scale and multiplied back in
        /// EnforceGrip, so they follow later rescaling; gripSpacing is how far along the grip axis
        /// from the right palm the left palm sits.
        /// </summary>
        float leftUpperLength, leftForearmLength, gripSpacing = 0.18f;
        bool hit, hurting, heavyMotion, horizontalHeavy, prepared;
        readonly int strikeCount;
        readonly bool taekwondo, boxing;
        readonly AnimationClip[] clips;
        readonly AnimationClipPlayable[] motions;
        PlayableGraph graph;
        AnimationMixerPlayable mixer;
        /// <summary>
        /// Index into clips and motions of the running action.
        /// </summary>
        int clip;
        /// <summary>
        /// Distance left between the left palm and its grip target, in model-scale units; zero when
        /// there is no blade.
        /// </summary>
        public float PalmGap => trail ? Vector3.Distance(bones[7].TransformPoint(leftPalm),
            bones[6].TransformPoint(rightPalm) - bones[6].TransformVector(rightAxis) * gripSpacing) / model.lossyScale.x : 0f;

        /// <summary>
        /// With three strikes and two extras the clip layout is 0–2 strikes, 3 guard, 4–5 extras;
        /// bones match by exact name and clips by name suffix, and a missing one throws, so a built
        /// instance always has every bone and clip.
        /// </summary>
        public BakedMotion(Transform root, string resource, string[] strikes, string guard, string[] extras,
            string bladeMesh = null)
        {
            model = root;
            modelScale = model.localScale;
            taekwondo = resource == "SeaTaekwondo";
            boxing = resource == "HanseokBoxer";
            strikeCount = strikes.Length;
            string[] actions = new string[strikes.Length + 1 + extras.Length];
            strikes.CopyTo(actions, 0);
            actions[strikeCount] = guard;
            extras.CopyTo(actions, strikeCount + 1);
            clips = new AnimationClip[actions.Length];
            motions = new AnimationClipPlayable[actions.Length];
            foreach (var bone in root.GetComponentsInChildren<Transform>())
                for (int n = 0; n < Names.Length; n++)
                    if (bone.name == Names[n]) bones[n] = bone;
            for (int n = 0; n < bones.Length; n++)
                if (!bones[n]) throw new System.InvalidOperationException(resource + " rig is missing " + Names[n]);
            // Each clip is stored in every slot whose action name its name ends with, and a later
            // match overwrites an earlier one.
            foreach (var candidate in Resources.LoadAll<AnimationClip>("Models/" + resource))
                for (int n = 0; n < actions.Length; n++)
                    if (candidate.name.EndsWith(actions[n])) clips[n] = candidate;
            for (int n = 0; n < clips.Length; n++)
                if (!clips[n]) throw new System.InvalidOperationException("Missing Blender action: " + resource + " " + actions[n]);
            if (bladeMesh != null)
            {
                // Socket constants are given in the model's local space and converted to each hand
                // bone's bind space.
                rightPalm = BindSocket(bones[6], new Vector3(-0.39f, 0.905f, 0.025f), false);
                leftPalm = BindSocket(bones[7], new Vector3(0.39f, 0.905f, 0.025f), false);
                rightAxis = BindSocket(bones[6], Vector3.forward, true);
                leftAxis = BindSocket(bones[7], Vector3.forward, true);
                // Measured on the rig's initial pose, before any clip is sampled.
                leftUpperLength = Vector3.Distance(bones[3].position, bones[5].position) / model.lossyScale.x;
                leftForearmLength = Vector3.Distance(bones[5].position, bones[7].position) / model.lossyScale.x;
                bool found = false;
                // The tip is the vertex of the matching baked mesh farthest from the right hand,
                // kept in that hand's local space so it follows the hand.
                foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!renderer.name.Replace('_', ' ').StartsWith(bladeMesh)) continue;
                    var mesh = new Mesh();
                    renderer.BakeMesh(mesh);
                    float best = 0f;
                    foreach (var vertex in mesh.vertices)
                    {
                        var point = renderer.transform.TransformPoint(vertex);
                        float distance = (point - bones[6].position).sqrMagnitude;
                        if (distance > best) { best = distance; tipInHand = bones[6].InverseTransformPoint(point); found = true; }
                    }
                    Object.Destroy(mesh);
                }
                if (!found) throw new System.InvalidOperationException(bladeMesh + " is missing on " + resource);
                // Both lines hang under the model but draw world-space points; start alpha is
                // zero, so the oldest trail point fades out.
                haze = Art.Line("Strike sweep", new Vector3[0], new Color(0.42f, 0.7f, 1f, 0.5f), 0.2f, false);
                haze.transform.SetParent(model, false);
                haze.useWorldSpace = true;
                haze.startColor = new Color(0.3f, 0.55f, 1f, 0);
                haze.endColor = new Color(0.62f, 0.86f, 1f, 0.5f);
                haze.startWidth = 0.05f; haze.endWidth = 0.26f;
                haze.enabled = false;
                trail = Art.Line("Strike tip trail", new Vector3[0], new Color(0.85f, 0.95f, 1f, 0.95f), 0.09f, false);
                trail.transform.SetParent(model, false);
                trail.useWorldSpace = true;
                trail.startColor = new Color(0.7f, 0.88f, 1f, 0f);
                trail.endColor = new Color(1f, 1f, 1f, 0.98f);
                trail.startWidth = 0.02f; trail.endWidth = 0.1f;
                trail.enabled = false;
            }
            // Captured before the graph plays, so bind reflects the rig as imported.
            for (int n = 0; n < bones.Length; n++) { bind[n] = bones[n].localRotation; bindScale[n] = bones[n].localScale; }
            Animator animator = root.GetComponent<Animator>();
            if (!animator) animator = root.gameObject.AddComponent<Animator>();
            animator.applyRootMotion = false;
            // AlwaysAnimate keeps the Animator posing the rig even when it is off screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            graph = PlayableGraph.Create(resource + " motion");
            // In Manual mode the graph only moves on Evaluate, and clip speed zero keeps each
            // clip's time exactly where SetTime puts it.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            mixer = AnimationMixerPlayable.Create(graph, clips.Length);
            for (int n = 0; n < clips.Length; n++)
            {
                motions[n] = AnimationClipPlayable.Create(graph, clips[n]);
                motions[n].SetSpeed(0);
                graph.Connect(motions[n], 0, mixer, n);
            }
            AnimationPlayableOutput.Create(graph, "Strike pose", animator).SetSourcePlayable(mixer);
            graph.Play();
            // Leaves the rig on the guard's first frame.
            Sample(strikeCount, 0);
        }

        /// <summary>
        /// Only the graph is released; the trail objects stay under the model.
        /// </summary>
        public void Dispose()
        {
            if (graph.IsValid()) graph.Destroy();
        }

        /// <summary>
        /// Looks through the first skinned renderer that lists the bone: model-local space to world
        /// to renderer space to bone bind space; directions skip translation. Throws when no
        /// renderer skins the bone.
        /// </summary>
        Vector3 BindSocket(Transform bone, Vector3 point, bool direction)
        {
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                int index = System.Array.IndexOf(renderer.bones, bone);
                if (index >= 0)
                {
                    var binding = renderer.sharedMesh.bindposes[index]
                        * renderer.transform.worldToLocalMatrix * model.localToWorldMatrix;
                    return direction ? binding.MultiplyVector(point) : binding.MultiplyPoint3x4(point);
                }
            }
            throw new System.InvalidOperationException("Missing bind matrix for " + bone.name);
        }

        public int Step { get; private set; }
        public bool Active { get; private set; }
        public float Elapsed { get; private set; }
        public float Windup { get; private set; }
        public float Swing { get; private set; }
        public float Follow { get; private set; }
        public float Recovery { get; private set; }
        public float Duration => Windup + Swing + Follow + Recovery;
        /// <summary>
        /// With the base 0.12 windup and 0.14 swing, impact lands at 0.12 + 0.0672 = 0.1872 s.
        /// </summary>
        public float ImpactTime => Windup + Swing * 0.48f;
        public float ChainTime => Windup + Swing + Follow * 0.6f;
        /// <summary>
        /// Chaining needs the impact already reported by Advance; a BeginSpecial or BeginTimed step
        /// is strikeCount + 1, so those never chain.
        /// </summary>
        public bool CanChain => Active && !heavyMotion && hit && Elapsed >= ChainTime && Step < Strikes;
        public bool Finished => Active && Elapsed >= Duration;
        public int Strikes => strikeCount;
        public bool HasTrail => trail;
        public Vector3 Tip => bones[6].TransformPoint(tipInHand);
        public Quaternion StrikeArmRotation => bones[2].localRotation;
        /// <summary>
        /// Reports the guard clip while idle.
        /// </summary>
        public string ClipName => clips[Active ? clip : strikeCount].name;
        /// <summary>
        /// Steps are 1-based: with three strikes, step 1 uses clip 0 and times 0.12/0.14/0.09/0.19
        /// (0.54 s). Step 2 lengthens windup to 0.14, and step 3 is the finisher at
        /// 0.38/0.18/0.15/0.26. Taekwondo and the boxing finisher replace these, and heavy adds on
        /// top.
        /// </summary>
        public void Begin(int step, bool heavy)
        {
            heavyMotion = heavy;
            horizontalHeavy = false;
            prepared = false;
            // Must run before Step and clip change so Apply can blend from the pose shown just
            // before.
            Remember();
            Step = step;
            clip = Mathf.Clamp(step - 1, 0, strikeCount - 1);
            Elapsed = 0;
            hit = false;
            Active = true;
            bool finisher = step >= Strikes;
            bool preFinisher = step == Strikes - 1;
            Windup = finisher ? 0.38f : preFinisher ? 0.14f : 0.12f;
            Swing = finisher ? 0.18f : 0.14f;
            Follow = finisher ? 0.15f : 0.09f;
            Recovery = finisher ? 0.26f : 0.19f;
            if (taekwondo)
            {
                Windup = finisher ? 0.28f : 0.14f;
                Swing = finisher ? 0.24f : 0.20f;
                Follow = finisher ? 0.18f : 0.16f;
                Recovery = finisher ? 0.24f : 0.18f;
            }
            if (boxing && finisher)
            {
                Windup = 0.22f; Swing = 0.12f; Follow = 0.12f; Recovery = 0.26f;
            }
            if (heavy)
            {
                Windup += 0.16f; Swing += 0.025f; Follow += 0.035f; Recovery += 0.1f;
            }
            if (heavy && (taekwondo || boxing)) Windup += 0.1f;
            trailPoints.Clear();
            if (trail)
            {
                trail.enabled = false;
                haze.enabled = false;
            }
        }

        /// <summary>
        /// Plays the extra-th clip after the guard; the index is not checked here, so callers use
        /// HasSpecial first.
        /// </summary>
        public void BeginSpecial(int extra, float windup, float swing, float follow, float recovery)
        {
            heavyMotion = false;
            horizontalHeavy = false;
            prepared = false;
            Remember();
            Step = strikeCount + 1;
            clip = strikeCount + 1 + extra;
            Elapsed = 0;
            hit = false;
            Active = true;
            Windup = windup; Swing = swing; Follow = follow; Recovery = recovery;
            trailPoints.Clear();
            if (trail)
            {
                trail.enabled = false;
                haze.enabled = false;
            }
        }

        public bool HasSpecial(int extra) { return strikeCount + 1 + extra < clips.Length; }

        /// <summary>
        /// Uses extra 0 with fixed timings; horizontalHeavy switches Apply to its own phase curve
        /// and whole-windup blend, and heavyMotion blocks chaining.
        /// </summary>
        public void BeginHeavySweep(int comboStep = 0)
        {
            BeginSpecial(0, 0.26f, 0.22f, 0.14f, 0.30f);
            if (comboStep > 0) Step = comboStep;
            horizontalHeavy = true;
            heavyMotion = true;
        }

        /// <summary>
        /// Poses one still frame of an extra without starting an action or touching Elapsed.
        /// </summary>
        public void HoldSpecial(int extra, float phase)
        {
            Sample(strikeCount + 1 + extra, phase);
            EnforceGrip();
            if (trail) { trail.enabled = false; haze.enabled = false; }
        }

        /// <summary>
        /// prepared makes Apply hold the windup at phase 0.28, so the clip starts from the end of
        /// its windup.
        /// </summary>
        public void BeginPreparedSpecial(int extra, float windup, float swing, float follow,
            float recovery)
        {
            BeginSpecial(extra, windup, swing, follow, recovery);
            prepared = true;
        }

        /// <summary>
        /// Plays a strike clip with caller timings; as with specials, Step is set past Strikes, so
        /// CanChain stays false.
        /// </summary>
        public void BeginTimed(int step, float windup, float swing, float follow, float recovery)
        {
            heavyMotion = false;
            horizontalHeavy = false;
            prepared = false;
            Remember();
            Step = strikeCount + 1;
            clip = Mathf.Clamp(step - 1, 0, strikeCount - 1);
            Elapsed = 0;
            hit = false;
            Active = true;
            Windup = windup; Swing = swing; Follow = follow; Recovery = recovery;
            trailPoints.Clear();
            if (trail)
            {
                trail.enabled = false;
                haze.enabled = false;
            }
        }

        /// <summary>
        /// Returns true exactly once per action, on the first call reaching ImpactTime; Elapsed
        /// keeps growing past Duration until End.
        /// </summary>
        public bool Advance(float dt)
        {
            if (!Active) return false;
            Elapsed += dt;
            if (!hit && Elapsed >= ImpactTime)
            {
                hit = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Leaves the pose alone; the next idle Apply blends from it back to the guard loop.
        /// </summary>
        public void End()
        {
            Active = false;
            Step = 0;
            if (trail)
            {
                trail.enabled = false;
                haze.enabled = false;
            }
            trailPoints.Clear();
        }

        public void Cancel() { End(); }

        /// <summary>
        /// Records the guard's first frame as the base that every ApplyHurt rebuilds from.
        /// </summary>
        public void BeginHurt()
        {
            Sample(strikeCount, 0f);
            for (int n = 0; n < bones.Length; n++) hurtBase[n] = bones[n].localRotation;
            hurting = true;
            ApplyHurt(1f);
        }

        /// <summary>
        /// Rebuilding from hurtBase each call keeps the offsets from stacking: remaining 0.5 gives
        /// weight 0.5, a −9°/5° body turn and a 0.05 push back.
        /// </summary>
        public void ApplyHurt(float remaining)
        {
            Sample(strikeCount, 0f);
            // Calling ApplyHurt without BeginHurt starts the reaction; the nested full-weight pass
            // is then overwritten below.
            if (!hurting) BeginHurt();
            for (int n = 0; n < bones.Length; n++) bones[n].localRotation = hurtBase[n];
            // The reaction eases out instead of hardening into a pose for the whole stun.
            float weight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(remaining));
            bones[0].localRotation *= Quaternion.Euler(-18f * weight, 0, 10f * weight);
            bones[1].localRotation *= Quaternion.Euler(-7f * weight, 0, 4f * weight);
            model.localPosition = Vector3.back * 0.1f * weight;
        }

        void Remember()
        {
            for (int n = 0; n < bones.Length; n++)
            {
                start[n] = bones[n].localRotation;
                startPosition[n] = bones[n].localPosition;
            }
        }

        /// <summary>
        /// Only clears the flag; the flinch stays until the next Apply or Sample repose the rig.
        /// </summary>
        public void EndHurt()
        {
            hurting = false;
        }

        /// <summary>
        /// For extra 0 with a blade, the left hand slides along the grip: pull rises over phase
        /// 0–0.20, holds to 0.30 and drops back by 0.40. Phase 0.35 gives pull 0.5, smoothed 0.5,
        /// so spacing is 0.02.
        /// </summary>
        void Sample(int index, float phase)
        {
            gripSpacing = 0.18f;
            if (trail && index == strikeCount + 1)
            {
                float pull = phase <= 0.30f ? Mathf.Clamp01(phase / 0.20f)
                    : Mathf.Clamp01(1f - (phase - 0.30f) / 0.10f);
                pull = Mathf.SmoothStep(0f, 1f, pull);
                gripSpacing = Mathf.Lerp(0.18f, -0.14f, pull);
            }
            for (int n = 0; n < bones.Length; n++) { bones[n].localRotation = bind[n]; bones[n].localScale = bindScale[n]; }
            // Exactly one mixer input gets full weight, so each sample shows a single clip
            // unmixed.
            for (int n = 0; n < clips.Length; n++) mixer.SetInputWeight(n, n == index ? 1f : 0f);
            motions[index].SetTime(Mathf.Clamp01(phase) * clips[index].length);
            // Zero delta applies the pose at the set time without advancing anything.
            graph.Evaluate(0f);
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            model.localScale = modelScale;
        }

        // Keeps both hands on one rigid grip.
        void EnforceGrip()
        {
            // Left-arm IK: aligns the left hand's grip axis with the right's, finds where the left
            // hand must sit, then solves shoulder–elbow–hand with the law of cosines.
            if (!trail) return;
            var arm = bones[3]; var forearm = bones[5]; var hand = bones[7];
            var axis = bones[6].TransformVector(rightAxis);
            hand.rotation = Quaternion.FromToRotation(hand.TransformVector(leftAxis), axis) * hand.rotation;
            var hold = hand.rotation;
            var palm = bones[6].TransformPoint(rightPalm) - axis * gripSpacing;
            // Hand origin placed so its palm socket lands on the grip point.
            var goal = palm - hand.TransformVector(leftPalm);
            var shoulder = arm.position; var reach = goal - shoulder;
            float distance = reach.magnitude;
            if (distance < 0.00001f) return;
            var toward = reach / distance;
            // The forearm's current offset from the shoulder, made perpendicular to the reach,
            // sets the bend direction, keeping the elbow on the side the clip put it.
            var side = forearm.position - shoulder;
            side -= toward * Vector3.Dot(side, toward);
            if (side.sqrMagnitude < 0.000001f) side = Vector3.Cross(toward, model.forward);
            side.Normalize();
            float upperLength = leftUpperLength * model.lossyScale.x;
            float forearmLength = leftForearmLength * model.lossyScale.x;
            // Out of reach, both bones stretch by the same factor: lengths 0.3 and 0.25 at
            // distance 0.66 give scale 1.2, a = 0.36, b = 0.3, along = 0.36 and a straight arm.
            float scale = Mathf.Max(1f, distance / (upperLength + forearmLength) + 0.00001f);
            float a = upperLength * scale, b = forearmLength * scale;
            // Distance from the shoulder, along the reach, to the foot of the elbow.
            float along = (a * a - b * b + distance * distance) / (2f * distance);
            var elbow = shoulder + toward * along
                + side * Mathf.Sqrt(Mathf.Max(0f, a * a - along * along));
            // The bones' up axis is treated as their length direction.
            arm.rotation = Quaternion.FromToRotation(arm.up, elbow - shoulder) * arm.rotation;
            forearm.rotation = Quaternion.FromToRotation(forearm.up, goal - elbow) * forearm.rotation;
            var scaleUpper = bindScale[3];
            var scaleLower = bindScale[5];
            scaleUpper.y *= scale; arm.localScale = scaleUpper;
            scaleLower.y *= scale; forearm.localScale = scaleLower;
            // Rotating and stretching the upper arm only moves the forearm approximately, so its
            // position is forced onto the solved elbow and the hand's world rotation restored.
            forearm.position = elbow; hand.rotation = hold;
            // The hand is a child of both arm bones, so their turn and stretch above also turn and
            // skew it: its grip axis is aligned again in the forearm's space, where the stretch is
            // undone, and then its palm is put back on the grip.
            hand.localRotation = Quaternion.FromToRotation(hand.localRotation * Vector3.Scale(hand.localScale, leftAxis),
                hand.parent.worldToLocalMatrix.MultiplyVector(axis)) * hand.localRotation;
            hand.position = palm - hand.TransformVector(leftPalm);
        }

        /// <summary>
        /// Idle: loops the guard clip once per about 2.2 s and eases toward it by 1 − e^(−18·dt),
        /// 26% at 60 fps and a snap when dt is zero. Then it layers a walk of ±15°·walk at 8.8
        /// rad/s on the legs, plus the arms only without a blade, where the grip would override
        /// them.
        /// </summary>
        public void Apply(float dt, float walk, bool blocking, float clock)
        {
            if (!Active)
            {
                Remember();
                Sample(strikeCount, Mathf.Repeat(clock * 0.45f, 1f));
                float response = dt == 0f ? 1f : 1f - Mathf.Exp(-dt * 18f);
                for (int n = 0; n < bones.Length; n++)
                {
                    bones[n].localRotation = Quaternion.Slerp(start[n], bones[n].localRotation, response);
                    bones[n].localPosition = Vector3.Lerp(startPosition[n], bones[n].localPosition, response);
                }
                float gait = clock * 8.8f;
                float stride = Mathf.Sin(gait) * 15f * walk;
                bones[8].localRotation *= Quaternion.Euler(stride, 0, 0);
                bones[9].localRotation *= Quaternion.Euler(-stride, 0, 0);
                if (!trail)
                {
                    bones[2].localRotation *= Quaternion.Euler(-stride * 0.62f, 0, 0);
                    bones[3].localRotation *= Quaternion.Euler(stride * 0.62f, 0, 0);
                    bones[4].localRotation *= Quaternion.Euler(-Mathf.Abs(stride) * 0.26f, 0, 0);
                    bones[5].localRotation *= Quaternion.Euler(-Mathf.Abs(stride) * 0.26f, 0, 0);
                }
                bones[0].localRotation *= Quaternion.Euler(Mathf.Abs(stride) * 0.08f, -stride * 0.22f, 0);
                // Knees and ankles bend a fixed amount plus extra on whichever leg is swinging
                // forward.
                bones[11].localRotation *= Quaternion.Euler(4f + Mathf.Max(0f, stride) * 1.05f, 0, 0);
                bones[12].localRotation *= Quaternion.Euler(4f + Mathf.Max(0f, -stride) * 1.05f, 0, 0);
                bones[13].localRotation *= Quaternion.Euler(-5f - Mathf.Max(0f, stride) * 0.55f, 0, 0);
                bones[14].localRotation *= Quaternion.Euler(-5f - Mathf.Max(0f, -stride) * 0.55f, 0, 0);
                model.localPosition = Vector3.up * (Mathf.Abs(Mathf.Cos(gait)) * 0.028f * walk);
                EnforceGrip();
                return;
            }
            // Time maps onto clip phase as windup 0–0.28, swing 0.28–0.60, follow 0.60–0.72 and
            // recovery 0.72–1, so the clips are timed to those marks.
            float swingEnd = Windup + Swing;
            float recoveryStart = swingEnd + Follow;
            float phase;
            if (Elapsed < Windup) phase = prepared ? 0.28f : Mathf.Lerp(0f, 0.28f, Elapsed / Windup);
            else if (Elapsed < swingEnd) phase = Mathf.Lerp(0.28f, 0.60f, (Elapsed - Windup) / Swing);
            else if (Elapsed < recoveryStart) phase = Mathf.Lerp(0.60f, 0.72f, (Elapsed - swingEnd) / Follow);
            else phase = Mathf.Lerp(0.72f, 1f, (Elapsed - recoveryStart) / Recovery);
            // Skips the guard and extra 0. Impact is at swing fraction 0.48, phase 0.28 + 0.32 ×
            // 0.48 = 0.4336, so the hold starts without a jump, creeps to 0.535 by mid-follow and
            // then catches up to 0.72.
            if (taekwondo && (clip < strikeCount || clip >= strikeCount + 2))
            {
                float holdEnd = swingEnd + Follow * 0.5f;
                if (Elapsed >= ImpactTime && Elapsed < holdEnd)
                    phase = Mathf.Lerp(0.4336f, 0.535f, (Elapsed - ImpactTime) / (holdEnd - ImpactTime));
                else if (Elapsed >= holdEnd && Elapsed < recoveryStart)
                    phase = Mathf.Lerp(0.535f, 0.72f, (Elapsed - holdEnd) / (recoveryStart - holdEnd));
            }
            // The sweep holds frame 0.36 through the whole windup, and the blend below lasts that
            // windup so the rig eases into it.
            if (horizontalHeavy) phase = Elapsed < Windup ? 0.36f
                : Elapsed < swingEnd ? Mathf.Lerp(0.36f, 0.5133333f, (Elapsed - Windup) / Swing)
                : Elapsed < recoveryStart ? Mathf.Lerp(0.5133333f, 0.6f, (Elapsed - swingEnd) / Follow)
                : Mathf.Lerp(0.6f, 1f, (Elapsed - recoveryStart) / Recovery);
            Sample(clip, phase);
            float blend = horizontalHeavy ? Windup : 0.07f;
            // Blending from the remembered pose hides the pop from whatever pose was showing when
            // the action began.
            if (Elapsed < blend)
            {
                float t = Mathf.SmoothStep(0f, 1f, Elapsed / blend);
                for (int n = 0; n < bones.Length; n++)
                {
                    bones[n].localRotation = Quaternion.Slerp(start[n], bones[n].localRotation, t);
                    bones[n].localPosition = Vector3.Lerp(startPosition[n], bones[n].localPosition, t);
                }
            }
            EnforceGrip();
            if (!trail) return;
            // Tip points are collected from windup end until 0.035 s after the swing; skipping dt
            // of zero avoids stacking duplicates while paused, and only the newest 18 are kept.
            bool visible = Elapsed >= Windup && Elapsed <= swingEnd + 0.035f;
            if (visible && dt > 0f)
            {
                trailPoints.Add(Tip);
                if (trailPoints.Count > 18) trailPoints.RemoveAt(0);
                var points = trailPoints.ToArray();
                trail.positionCount = points.Length;
                trail.SetPositions(points);
                haze.positionCount = points.Length;
                haze.SetPositions(points);
            }
            // A line needs at least two points, so both stay hidden until then.
            trail.enabled = haze.enabled = visible && trailPoints.Count > 1;
        }
    }
}
