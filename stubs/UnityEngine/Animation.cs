// Stand-in for Unity's particle systems, Animator, animation clips and the Playables graph. It is not
// Unity: a particle system keeps its settings and clock and emits nothing, and a graph evaluates its
// clips, which as placeholders hold no curves and so move no bone.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public sealed class ParticleSystem : Component
    {
        internal sealed class Settings
        {
            public bool loop = true, playOnAwake = true, emission = true, subEmitters, colorOverLifetime, sizeOverLifetime, velocity, shape = true;
            public float simulationSpeed = 1, startDelay, startLifetime = 5, startSpeed = 5, startSize = 1, rateOverTime = 10, radius = 1, vx, vy, vz, orbitalY;
            public int maxParticles = 1000;
            public Color startColor = Color.white;
            public ParticleSystemScalingMode scalingMode; public ParticleSystemSimulationSpace simulationSpace, velocitySpace; public ParticleSystemCullingMode cullingMode;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public Vector3 shapePosition, shapeRotation; public Burst[] bursts = new Burst[0];
        }
        internal Settings settings = new Settings();
        bool playing, paused;
        public float time { get; set; }
        /// <summary>
        /// Always 0 here, as nothing is emitted; Unity reports how many particles are currently
        /// alive.
        /// </summary>
        public int particleCount => 0;
        public bool isPlaying => playing && !paused;
        public MainModule main => new MainModule(settings);
        public EmissionModule emission => new EmissionModule(settings);
        public ShapeModule shape => new ShapeModule(settings);
        public SubEmittersModule subEmitters => new SubEmittersModule(settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(settings);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(settings);
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var p in Systems(withChildren)) { p.playing = true; p.paused = false; } }
        public void Pause(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.paused = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var p in Systems(withChildren)) { p.playing = false; p.paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.time = 0; } }
        /// <summary>
        /// Does nothing in this stub, which holds no particles; Unity removes all live particles
        /// from the system, and from its children when asked.
        /// </summary>
        public void Clear(bool withChildren = true) { }
        /// <summary>Moves the system's clock as Unity's does: restart resets it first; a non-looping system stops at its duration.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var p in Systems(withChildren))
            {
                if (restart) p.time = 0;
                p.time += t * p.settings.simulationSpeed;
                // The duration is fixed at 5 seconds, Unity's default, for every system; Unity
                // wraps or stops at the system's own main.duration, which this stub has no setting
                // for.
                if (p.settings.loop) p.time %= 5f; else p.time = Mathf.Min(p.time, 5f);
                p.playing = true; p.paused = true;
            }
        }
        /// <summary>
        /// Fills nothing and returns 0; Unity copies the live particles into the array and returns
        /// how many it copied.
        /// </summary>
        public int GetParticles(Particle[] particles) => 0;
        internal override void CopyInto() { var s = settings; settings = new Settings(); foreach (var f in typeof(Settings).GetFields()) f.SetValue(settings, f.GetValue(s)); }

        public struct Particle
        {
            public Vector3 position, velocity; public float remainingLifetime, startLifetime; public Color32 startColor; public float startSize;
            /// <summary>
            /// Color and size come back as set at start; Unity applies the color-over-lifetime and
            /// size-over-lifetime modules for the particle's age.
            /// </summary>
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }
        public struct Burst { public float time; public short minCount, maxCount; public Burst(float time, short count) { this.time = time; minCount = maxCount = count; } }
        /// <summary>
        /// Holds only a constant; Unity's MinMaxCurve can also hold a curve, or a random range
        /// between two constants or two curves, so only single-constant values survive here.
        /// </summary>
        public struct MinMaxCurve { public float constant; public MinMaxCurve(float constant) { this.constant = constant; } public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v); }
        /// <summary>
        /// Holds only one color; Unity's can also hold a gradient, or a random pick between two
        /// colors or two gradients.
        /// </summary>
        public struct MinMaxGradient { public Color color; public MinMaxGradient(Color color) { this.color = color; } public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c); }

        public struct MainModule
        {
            readonly Settings s; internal MainModule(Settings s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value.constant; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value.constant; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value.constant; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value.constant; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value.color; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
        }
        public struct EmissionModule
        {
            readonly Settings s; internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emission; set => s.emission = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value.constant; }
            public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])bursts.Clone();
        }
        public struct ShapeModule
        {
            readonly Settings s; internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shape; set => s.shape = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
        }
        public struct SubEmittersModule { readonly Settings s; internal SubEmittersModule(Settings s) { this.s = s; } public bool enabled { get => s.subEmitters; set => s.subEmitters = value; } }
        public struct ColorOverLifetimeModule { readonly Settings s; internal ColorOverLifetimeModule(Settings s) { this.s = s; } public bool enabled { get => s.colorOverLifetime; set => s.colorOverLifetime = value; } }
        public struct SizeOverLifetimeModule { readonly Settings s; internal SizeOverLifetimeModule(Settings s) { this.s = s; } public bool enabled { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; } }
        public struct VelocityOverLifetimeModule
        {
            readonly Settings s; internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.velocity; set => s.velocity = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.vx; set => s.vx = value.constant; }
            public MinMaxCurve y { get => s.vy; set => s.vy = value.constant; }
            public MinMaxCurve z { get => s.vz; set => s.vz = value.constant; }
            public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value.constant; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
        /// <summary>The placeholders hold no curves, so sampling a clip poses nothing.</summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    internal sealed class Graph
    {
        public string name; public bool playing, valid = true; public DirectorUpdateMode mode;
        public readonly List<Node> nodes = new List<Node>();
        public readonly List<(Node source, Animator target)> outputs = new List<(Node, Animator)>();
    }
    public sealed class Node
    {
        internal AnimationClip clip; internal double time, speed = 1; internal Node[] inputs = new Node[0]; internal float[] weights = new float[0];
    }

    public struct PlayableGraph
    {
        internal Graph graph;
        public static PlayableGraph Create(string name) => new PlayableGraph { graph = new Graph { name = name } };
        public bool IsValid() => graph != null && graph.valid;
        public void Destroy() { if (graph != null) graph.valid = false; }
        public void Play() => graph.playing = true;
        public void Stop() => graph.playing = false;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => graph.mode = mode;
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            var to = destination.Node;
            if (destinationInputPort >= to.inputs.Length) { Array.Resize(ref to.inputs, destinationInputPort + 1); Array.Resize(ref to.weights, destinationInputPort + 1); }
            to.inputs[destinationInputPort] = source.Node;
            return true;
        }
        /// <summary>Moves every clip on by the step and samples the outputs; clips without curves leave the rig as it is.</summary>
        public void Evaluate(float deltaTime = 0f)
        {
            foreach (var node in graph.nodes) node.time += deltaTime * node.speed;
            foreach (var (source, target) in graph.outputs) if (target) Sample(source, target.gameObject, 1f);
        }
        static void Sample(Node node, GameObject target, float weight)
        {
            if (node == null || weight <= 0f) return;
            // A clip is sampled at full strength whenever its path weight is above zero; Unity's
            // mixer blends its inputs by their weights instead.
            if (node.clip) node.clip.SampleAnimation(target, (float)node.time);
            for (int i = 0; i < node.inputs.Length; i++) Sample(node.inputs[i], target, weight * node.weights[i]);
        }
    }

    /// <summary>A node of the graph: a clip or a mixer.</summary>
    public interface IPlayable { Node Node { get; } }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        Node node; Node IPlayable.Node => node;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) { var n = new Node { clip = clip }; graph.graph.nodes.Add(n); return new AnimationClipPlayable { node = n }; }
        public void SetSpeed(double value) => node.speed = value;
        public void SetTime(double value) => node.time = value;
    }
    public struct AnimationMixerPlayable : IPlayable
    {
        Node node; Node IPlayable.Node => node;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) { var n = new Node { inputs = new Node[inputCount], weights = new float[inputCount] }; graph.graph.nodes.Add(n); return new AnimationMixerPlayable { node = n }; }
        public void SetInputWeight(int input, float weight) => node.weights[input] = weight;
    }
    public struct AnimationPlayableOutput
    {
        PlayableGraph graph; Animator target;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { graph = graph, target = target };
        /// <summary>
        /// Each call adds another output entry, so setting a source twice samples both; in Unity an
        /// output has a single source, and setting it again replaces the old one.
        /// </summary>
        public void SetSourcePlayable<V>(V playable) where V : struct, IPlayable => graph.graph.outputs.Add((playable.Node, target));
    }
}
