using System.Collections.Generic;
using UnityEngine;

namespace Jalrotec
{
    /// <summary>Shared body of the hero and the enemies: health, stun, facing, model, bones and hit flash.</summary>
    public class Actor : MonoBehaviour
    {
        public Game Game;
        public float HP, MaxHP;
        public bool Dead;
        /// <summary>Seconds of hit stun left; Animate counts it down.</summary>
        public float Stun;
        /// <summary>Walk blend from 0 (standing) to 1 (full stride), set by the subclass each tick.</summary>
        public float WalkAmount;
        /// <summary>Seconds left of the strike lunge, 0.4 to 0.42 when a strike starts.</summary>
        public float AttackPose { get; protected set; }
        protected Transform model;
        public Vector3 Position => transform.position;
        /// <summary>Size factor the model was set up with.</summary>
        public float Scale { get; private set; } = 1;
        // A hit flash lights the skin and fades out over FlashTime seconds.
        const float FlashTime = .6f;
        static readonly Color FlashColor = new Color(1f, .88f, .74f);
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        Renderer[] skins = new Renderer[0];
        Transform head, body;
        Quaternion headFrame, bodyFrame;
        float flash, gait, walk;

        /// <summary>
        /// World point between the eyes: a little above and in front of the head joint, which sits
        /// at the neck.
        /// </summary>
        public Vector3 EyePosition => head ? head.position + model.rotation * new Vector3(0, .1f, .08f) * model.lossyScale.y : Position;
        /// <summary>The head's turn against the body, in the character's own frame; identity at the bind pose.</summary>
        Quaternion Neck => head && body ? Quaternion.Inverse(body.rotation * bodyFrame) * head.rotation * headFrame : Quaternion.identity;
        /// <summary>Degrees the head is turned left or right of where the body faces.</summary>
        public float HeadTwist => Mathf.Abs(Mathf.DeltaAngle(0, Neck.eulerAngles.y));
        /// <summary>Degrees the head leans away from the body's up, any direction.</summary>
        public float HeadTilt => Vector3.Angle(Neck * Vector3.up, Vector3.up);

        /// <summary>Turns toward a ground direction; t 1 snaps, smaller t blends part of the way.</summary>
        public void Face(Vector3 direction, float t)
        {
            direction.y = 0;
            if (direction.sqrMagnitude > .0001f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), t);
        }

        /// <summary>Instantiates the named model under the actor and caches its bones and renderers.</summary>
        protected void SetupModel(string name, float scale)
        {
            model = Art.Model(name, transform, scale).transform;
            Scale = scale;
            bones.Clear();
            foreach (var bone in model.GetComponentsInChildren<Transform>(true)) bones[bone.name] = bone;
            skins = model.GetComponentsInChildren<Renderer>(true);
            // The head and body frames are taken at the bind pose, so the neck reads zero there
            // whatever axes the rig's bones use.
            bones.TryGetValue("Head", out head); bones.TryGetValue("Body", out body);
            if (head) headFrame = Quaternion.Inverse(head.rotation) * model.rotation;
            if (body) bodyFrame = Quaternion.Inverse(body.rotation) * model.rotation;
        }

        /// <summary>
        /// Runs once per tick before any SetBone: counts down stun, strike pose and hit flash. With
        /// procedural set (enemies, whose Animator is removed) it also poses body, arms and legs
        /// from the walk, the stun slump and the strike lunge; SetBone calls after it win.
        /// </summary>
        protected void Animate(float dt, bool procedural = false)
        {
            Stun = Mathf.Max(0, Stun - dt);
            AttackPose = Mathf.Max(0, AttackPose - dt);
            if (flash > 0) { flash = Mathf.Max(0, flash - dt / FlashTime); Glow(); }
            if (!procedural) return;
            // The stride runs at the hero's 8.8 rad/s; the blend eases so a 0/1 WalkAmount does
            // not snap the limbs.
            walk = Mathf.Lerp(walk, WalkAmount, 1 - Mathf.Exp(-dt * 10f));
            gait += dt * 8.8f;
            float swing = Mathf.Sin(gait) * 26f * walk;
            float slump = Mathf.SmoothStep(0, 1, Stun * 4f);
            float lunge = Mathf.SmoothStep(0, 1, AttackPose / .4f);
            // Legs swing against each other and each arm against its own leg. A stun folds the
            // body forward with the arms hanging out; a strike throws both arms forward.
            SetBone("Body", 4f * walk + 16f * slump + 12f * lunge, swing * .2f, 5f * slump);
            SetBone("ArmL", swing * .7f - 10f - 75f * lunge, 0, -8f - 12f * slump);
            SetBone("ArmR", -swing * .7f - 10f - 75f * lunge, 0, 8f + 12f * slump);
            SetBone("ForearmL", -18f - Mathf.Abs(swing) * .4f + 14f * slump + 10f * lunge, 0, 0);
            SetBone("ForearmR", -18f - Mathf.Abs(swing) * .4f + 14f * slump + 10f * lunge, 0, 0);
            SetBone("LegL", -swing, 0, 0); SetBone("LegR", swing, 0, 0);
        }

        /// <summary>Sets a named bone's local rotation as Euler degrees; a bone the rig lacks is skipped.</summary>
        protected void SetBone(string bone, float x, float y, float z)
        { if (bones.TryGetValue(bone, out var t) && t) t.localRotation = Quaternion.Euler(x, y, z); }

        /// <summary>Lights the model's skin at once; Animate fades it out.</summary>
        protected void Flash() { flash = 1; Glow(); }

        void Glow()
        {
            foreach (var skin in skins)
            {
                if (!skin) continue;
                skin.GetPropertyBlock(block);
                // The glow falls off with the square of what is left; a spent flash leaves the
                // block empty so the material's own emission shows again.
                if (flash > 0) block.SetColor("_EmissionColor", FlashColor * (flash * flash)); else block.Clear();
                skin.SetPropertyBlock(block);
            }
        }
    }
}
