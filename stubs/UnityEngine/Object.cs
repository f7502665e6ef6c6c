// Stand-in for Unity's object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// ScriptableObject and the script attributes). It is not Unity: it is written from the game's calls and
// Unity's documented behaviour, so that the game's scripts run outside the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's flags are defined here. Unity's HideFlags also has the single flags,
    /// such as HideInHierarchy and DontSave, that make up HideAndDontSave.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object o) { if (Alive(o)) PlayerLoop.Defer(o); }
        public static void DestroyImmediate(Object o) { if (Alive(o)) o.Dispose(); }
        internal virtual void Dispose() { destroyed = true; }

        public static T FindAnyObjectByType<T>() where T : Object => PlayerLoop.Find<T>();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // MemberwiseClone copies every field and shares any arrays or lists with the original.
            // Unity's Instantiate copies only serialized fields and gives the copy its own arrays
            // and lists.
            if (original is ScriptableObject so) return (T)(Object)so.Copy();
            var source = original is Component c ? c.gameObject : original as GameObject;
            var map = new Dictionary<Object, Object>();
            var clone = source.CloneTree(map);
            clone.name = source.name + "(Clone)";
            // The clone root starts with no parent and with the original's local position,
            // rotation and scale. With worldPositionStays true it therefore keeps those local
            // values as its world ones, whereas Unity keeps the original's world position when
            // instantiating in world space.
            clone.transform.SetParent(parent, worldPositionStays);
            foreach (var component in map.Values) if (component is Component k) Remap(k, map);
            clone.Activate();
            return (T)map[original];
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            var clone = Instantiate(original, parent, false);
            var t = clone is Component c ? c.transform : ((GameObject)(Object)clone).transform;
            t.SetPositionAndRotation(position, rotation);
            return clone;
        }

        // References inside the cloned hierarchy are pointed at the clones, as Unity does.
        static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (var type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.Name == "gameObjectRef" || field.FieldType.IsValueType) continue;
                    var value = field.GetValue(component);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(component, mapped);
                    else if (value is Object[] array && typeof(Component).IsAssignableFrom(field.FieldType.GetElementType()))
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy[i] && map.TryGetValue(copy[i], out var m)) copy[i] = m;
                        field.SetValue(component, copy);
                    }
                }
        }
    }

    public class ScriptableObject : Object
    {
        internal ScriptableObject Copy() { var copy = (ScriptableObject)MemberwiseClone(); copy.name = name + "(Clone)"; return copy; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        internal bool awake;
        public int layer { get; set; }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObjectRef = this });
            PlayerLoop.Register(this);
            awake = true;
        }
        internal GameObject(string name, bool unborn) { this.name = name; components.Add(new Transform { gameObjectRef = this }); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObjectRef = this;
            components.Add(component);
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            if (component is Behaviour b && awake && activeInHierarchy) b.Wake();
            return component;
        }
        public Component GetComponent(Type type) => components.Find(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => components.FindAll(c => c is T && !c.destroyed).ConvertAll(c => (T)(object)c).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) { var all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); transform.Collect(list, includeInactive); return list.ToArray(); }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Activate();
            else if (was && !activeInHierarchy) Deactivate();
        }
        // Awake and OnEnable for every behaviour that has just become active in the hierarchy.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            if (!awake) { awake = true; PlayerLoop.Register(this); }
            foreach (var c in components.ToArray()) if (c is Behaviour b && !c.destroyed) b.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.Activate();
        }
        void Deactivate()
        {
            foreach (var c in components.ToArray()) if (c is Behaviour b && b.enabled && b.started >= 0) b.Send("OnDisable");
            foreach (var child in transform.children.ToArray()) if (child.gameObject.active) child.gameObject.Deactivate();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name, true) { active = active, layer = layer, hideFlags = hideFlags };
            var t = transform; var ct = clone.transform;
            ct.localPosition = t.localPosition; ct.localRotation = t.localRotation; ct.localScale = t.localScale;
            map[this] = clone; map[t] = ct;
            foreach (var c in components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = c.Clone();
                copy.gameObjectRef = clone;
                clone.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in t.children) child.gameObject.CloneTree(map).transform.SetParent(ct, false);
            return clone;
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            var t = transform; // the Transform leaves the component list with the others below
            foreach (var child in t.children.ToArray()) child.gameObject.Dispose();
            bool live = activeInHierarchy;
            foreach (var c in components.ToArray())
            {
                if (c is Behaviour b && live && b.enabled && b.started >= 0) b.Send("OnDisable");
                if (c is Behaviour d && d.started >= 0) d.Send("OnDestroy");
                c.Dispose();
            }
            t.SetParent(null, false);
            base.Dispose();
            PlayerLoop.Unregister(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            // Capsule and Cylinder get a MeshCollider here, whereas Unity gives both a
            // CapsuleCollider. Sphere, Cube, Plane and Quad match Unity.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject => gameObjectRef;
        public override string name { get => gameObjectRef != null ? gameObjectRef.name : base.name; set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; } }
        public Transform transform => gameObjectRef.transform;
        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();
        public Component GetComponent(Type type) => gameObjectRef.GetComponent(type);
        public T[] GetComponents<T>() => gameObjectRef.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectRef.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// Components are copied the same shallow way, so non-serialized fields carry the
        /// original's values into the clone. Unity builds the clone from serialized fields only.
        /// </summary>
        internal virtual Component Clone() { var copy = (Component)MemberwiseClone(); copy.CopyInto(); return copy; }
        internal virtual void CopyInto() { }
        internal override void Dispose() { base.Dispose(); gameObjectRef.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal int started = -1; // -1 not awake, 0 awake, 1 started
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (started < 0 || !gameObject.activeInHierarchy) return;
                Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
        internal void Wake()
        {
            if (started < 0) { started = 0; PlayerLoop.Add(this); Send("Awake"); }
            if (isEnabled && !destroyed && gameObject.activeInHierarchy) Send("OnEnable");
        }
        internal object Send(string message, params object[] args) => PlayerLoop.Send(this, message, args);
        internal override Component Clone() { var copy = (Behaviour)base.Clone(); copy.started = -1; return copy; }
        internal override void Dispose() { base.Dispose(); PlayerLoop.Remove(this); }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        /// <summary>
        /// The first step runs even when the GameObject is inactive. Unity refuses to start a
        /// coroutine on an inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentRef;
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.Find(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if ((object)newParent == parentRef) return;
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            parentRef?.children.Remove(this);
            parentRef = newParent;
            parentRef?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = r; position = p;
                var ps = parentRef == null ? Vector3.one : parentRef.lossyScale;
                localScaleValue = new Vector3(ps.x == 0 ? s.x : s.x / ps.x, ps.y == 0 ? s.y : s.y / ps.y, ps.z == 0 ? s.z : s.z / ps.z);
            }
        }

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value.normalized; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentRef == null ? localPositionValue : parentRef.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPositionValue = parentRef == null ? value : parentRef.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentRef == null ? localRotationValue : parentRef.rotation * localRotationValue;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        public Vector3 lossyScale => parentRef == null ? localScaleValue : Vector3.Scale(parentRef.lossyScale, localScaleValue);
        public Matrix4x4 localToWorldMatrix => parentRef == null ? Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue) : parentRef.localToWorldMatrix * Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void Rotate(Vector3 euler) => localRotation = localRotationValue * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotationValue * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { var d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, worldUp); }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        internal void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            foreach (var c in gameObject.components) if (c is T t && !c.destroyed) list.Add(t);
            foreach (var child in children) child.Collect(list, includeInactive);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object waiting;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal bool Done => done;
        // Runs the routine until it yields something to wait for; a nested routine runs to its end first.
        internal void Step()
        {
            while (!done && stack.Count > 0)
            {
                if (waiting is Coroutine inner && !inner.done) return;
                waiting = null;
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e) { done = true; Debug.LogException(e); return; }
                if (!more) { stack.Pop(); continue; }
                var current = stack.Peek().Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = current is WaitForSecondsRealtime w ? Time.realtimeSinceStartup + w.seconds : current ?? (object)false;
                return;
            }
            done = true;
        }
        internal bool Ready(bool endOfFrame)
        {
            // Disabling the behaviour or deactivating its GameObject only pauses the coroutine
            // until it is active and enabled again. In Unity, disabling the behaviour does not
            // stop its coroutines, and deactivating the GameObject stops them for good.
            if (done || !owner || !owner.isActiveAndEnabled) return false;
            switch (waiting)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case Coroutine inner: return inner.done && !endOfFrame;
                case float until: return !endOfFrame && Time.realtimeSinceStartup >= until;
                default: return !endOfFrame;
            }
        }
    }
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { public RuntimeInitializeLoadType loadType; public RuntimeInitializeOnLoadMethodAttribute() { } public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    /// <summary>
    /// Unity's RequireComponent also has constructors for two and three types (m_Type1, m_Type2).
    /// This stub holds one type per attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type type) { m_Type0 = type; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
