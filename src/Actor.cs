using UnityEngine;

namespace Jalrotec
{
    public class Actor : MonoBehaviour
    {
        public Game Game;
        public float HP, MaxHP, Stun, WalkAmount;
        public bool Dead;
        public float AttackPose { get; protected set; }
        protected Transform model;
        public Vector3 Position => transform.position;
        public float Scale { get; private set; } = 1;
        public Vector3 EyePosition => transform.position;
        public float HeadTwist => 0; public float HeadTilt => 0;
        public void Face(Vector3 direction, float t) { }
        protected void SetupModel(string name, float scale) { }
        protected void Animate(float dt, bool procedural = false) { }
        protected void SetBone(string bone, float x, float y, float z) { }
        protected void Flash() { }
    }
}
