// Plain stand-in for Unity's particle system and gradients: holders of what HearthBird sets, nothing is simulated or drawn. Not Unity.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere, Cone }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying;
        /// <summary>
        /// These modules are plain classes that hold values. Unity's are structs that write through
        /// to the particle system.
        /// </summary>
        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        /// <summary>
        /// Play and Stop only flip isPlaying in this stub. Unity simulates particles, and its
        /// isPlaying is read-only.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;

        public sealed class MainModule
        {
            public bool loop;
            public float duration, startLifetime, startSpeed, startSize;
            public Color startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles;
        }
        public sealed class EmissionModule
        {
            public float rateOverTime;
            public Burst[] bursts;
            public void SetBursts(Burst[] value) => bursts = value;
        }
        public sealed class ShapeModule { public ParticleSystemShapeType shapeType; public float radius; }
        public sealed class ColorOverLifetimeModule { public bool enabled; public Gradient color; }
        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }
    }

    public sealed class Gradient { public GradientColorKey[] colorKeys; public GradientAlphaKey[] alphaKeys; }
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}
