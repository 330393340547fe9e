// Stand-in for Unity: Animator (records parameter values and the state it is told to play) and ParticleSystem (keeps its module values, emits nothing).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Animator keeps parameter values in a dictionary keyed by hash and one played state per
    /// layer, with no controller, transitions or time update; ParticleSystem keeps its module
    /// values in one shared object.
    /// </summary>
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4 }

    public sealed class AnimationClip : Object { }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_hash;
        internal string m_tag;
        public int fullPathHash => m_hash;
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) => Animator.StringToHash(name) == m_hash;
        /// <summary>
        /// Play never sets a tag, so IsTag only matches a null tag, unlike Unity, where tags come
        /// from the controller's states.
        /// </summary>
        public bool IsTag(string tag) => m_tag == tag;
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        private readonly Dictionary<int, AnimatorStateInfo> m_states = new Dictionary<int, AnimatorStateInfo>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// parameters is only what is assigned, not read from runtimeAnimatorController as in
        /// Unity; layerCount is always one.
        /// </summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public int layerCount => 1;

        /// <summary>
        /// An FNV-1a style hash over the string's characters, with null hashed as empty; string and
        /// int overloads agree here, but the values need not equal Unity's own hashes.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        private T Get<T>(int id) => m_values.TryGetValue(id, out var v) && v is T t ? t : default;

        /// <summary>
        /// The trigger is stored as true and never reset, since nothing here consumes it as Unity's
        /// transitions do.
        /// </summary>
        public void SetTrigger(string name) => m_values[StringToHash(name)] = true;
        public void SetBool(int id, bool value) => m_values[id] = value;
        public void SetFloat(int id, float value) => m_values[id] = value;
        public void SetInteger(int id, int value) => m_values[id] = value;
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public int GetInteger(int id) => Get<int>(id);

        /// <summary>
        /// Only the state last played on that layer counts, where Unity checks every state in the
        /// controller.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => m_states.ContainsKey(layerIndex) && m_states[layerIndex].m_hash == stateID;
        /// <summary>
        /// normalizedTime stays at the value given to Play, since nothing advances the state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_states.TryGetValue(layerIndex, out var s) ? s : default;
        // A crossfade ends at once here, so no state is ever next.
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer, float normalizedTime) => m_states[layer < 0 ? 0 : layer] = new AnimatorStateInfo { m_hash = stateNameHash, normalizedTime = normalizedTime };
        /// <summary>
        /// The transition duration is ignored and the state starts at time zero on layer 0.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName, 0, 0f);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => Play(stateHashName, 0, 0f);
    }

    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemStopAction { None }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        // The modules are handles onto the system's values, so a copied handle still writes through.
        internal sealed class Values
        {
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public bool loop = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemStopAction stopAction;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Sphere;
            public float radius = 1f;
            public Vector3 scale = Vector3.one;
            public bool colorEnabled;
            public MinMaxGradient color = Color.white;
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool velocityEnabled;
            public MinMaxCurve vx = 0f, vy = 0f;
            public bool noiseEnabled;
            public MinMaxCurve strength = 1f;
            public bool damping = true;
            public float frequency = 0.5f;
        }

        private readonly Values m_values = new Values();

        public MainModule main => new MainModule(m_values);
        public EmissionModule emission => new EmissionModule(m_values);
        public ShapeModule shape => new ShapeModule(m_values);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(m_values);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(m_values);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(m_values);
        public NoiseModule noise => new NoiseModule(m_values);

        /// <summary>
        /// Play and Stop change no state here, and the stop arguments are ignored.
        /// </summary>
        public void Play() { }
        public void Stop() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Emit(EmitParams emitParams, int count) { }

        public struct MainModule
        {
            private readonly Values v;
            internal MainModule(Values v) { this.v = v; }
            public MinMaxCurve startLifetime { get => v.startLifetime; set => v.startLifetime = value; }
            public MinMaxCurve startSpeed { get => v.startSpeed; set => v.startSpeed = value; }
            public MinMaxCurve startSize { get => v.startSize; set => v.startSize = value; }
            public MinMaxCurve gravityModifier { get => v.gravityModifier; set => v.gravityModifier = value; }
            public MinMaxGradient startColor { get => v.startColor; set => v.startColor = value; }
            public int maxParticles { get => v.maxParticles; set => v.maxParticles = value; }
            public bool loop { get => v.loop; set => v.loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => v.simulationSpace; set => v.simulationSpace = value; }
            public ParticleSystemStopAction stopAction { get => v.stopAction; set => v.stopAction = value; }
        }

        public struct EmissionModule
        {
            private readonly Values v;
            internal EmissionModule(Values v) { this.v = v; }
            public bool enabled { get => v.emissionEnabled; set => v.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => v.rateOverTime; set => v.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => v.rateOverDistance; set => v.rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly Values v;
            internal ShapeModule(Values v) { this.v = v; }
            public bool enabled { get => v.shapeEnabled; set => v.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => v.shapeType; set => v.shapeType = value; }
            public float radius { get => v.radius; set => v.radius = value; }
            public Vector3 scale { get => v.scale; set => v.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Values v;
            internal ColorOverLifetimeModule(Values v) { this.v = v; }
            public bool enabled { get => v.colorEnabled; set => v.colorEnabled = value; }
            public MinMaxGradient color { get => v.color; set => v.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Values v;
            internal SizeOverLifetimeModule(Values v) { this.v = v; }
            public bool enabled { get => v.sizeEnabled; set => v.sizeEnabled = value; }
            public MinMaxCurve size { get => v.size; set => v.size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Values v;
            internal VelocityOverLifetimeModule(Values v) { this.v = v; }
            public bool enabled { get => v.velocityEnabled; set => v.velocityEnabled = value; }
            public MinMaxCurve x { get => v.vx; set => v.vx = value; }
            public MinMaxCurve y { get => v.vy; set => v.vy = value; }
        }

        public struct NoiseModule
        {
            private readonly Values v;
            internal NoiseModule(Values v) { this.v = v; }
            public bool enabled { get => v.noiseEnabled; set => v.noiseEnabled = value; }
            public MinMaxCurve strength { get => v.strength; set => v.strength = value; }
            public float frequency { get => v.frequency; set => v.frequency = value; }
            public bool damping { get => v.damping; set => v.damping = value; }
        }
    }
}
