// Stand-in for the Unity engine's built-in components and attributes (UnityEngine), so the
// project's components run without the engine. Nothing is drawn, heard or simulated: sounds are
// told through Debug.Log, renderers keep their state, colliders their shape.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic
    }

    public class AudioClip : Object
    {
        private float m_length;

        public float length { get { return m_length; } }

        /// <summary>
        /// Channels and stream are ignored, and the clip holds no samples, only its length, which
        /// Unity also reckons as lengthSamples over frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.m_length = (float)lengthSamples / frequency;
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;

        private bool m_playing;
        private float m_endTime;

        /// <summary>True from Play until Stop, or until a clip that does not loop has run out.</summary>
        public bool isPlaying { get { return m_playing && (loop || Time.time < m_endTime); } }

        public void Play()
        {
            m_playing = true;
            m_endTime = Time.time + (clip != null ? clip.length : 0f);
            Debug.Log("[audio] " + name + " plays " + clip + (loop ? " (loop)" : ""));
        }

        public void Stop()
        {
            if (isPlaying)
                Debug.Log("[audio] " + name + " stops " + clip);
            m_playing = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Debug.Log("[audio] " + name + " plays " + clip + " once at volume " + volumeScale);
        }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called once a frame, before the frame is drawn.</summary>
        public static CameraCallback onPreCull;
    }

    public class Mesh : Object
    {
    }

    public class Material : Object
    {
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>
        /// Ids here count up from 1 in the order names are first asked for, so they differ from
        /// Unity's. Only the rule that a name keeps the same id carries over.
        /// </summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (!s_ids.TryGetValue(name, out id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
            }
            return id;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

        public void SetFloat(int nameID, float value)
        {
            m_floats[nameID] = value;
        }

        public float GetFloat(int nameID)
        {
            float value;
            return m_floats.TryGetValue(nameID, out value) ? value : 0f;
        }

        internal void CopyTo(MaterialPropertyBlock to)
        {
            to.m_floats.Clear();
            foreach (KeyValuePair<int, float> pair in m_floats)
                to.m_floats[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;

        private readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            m_block.CopyTo(dest);
        }

        /// <summary>
        /// A null block throws here, whereas Unity's SetPropertyBlock takes null to clear the
        /// renderer's overrides.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyTo(m_block);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public float startWidth;
        public float endWidth;

        private Vector3[] m_positions = new Vector3[2];

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }
    }

    /// <summary>Alive while it plays, and for its particles' lifetime after it stops.</summary>
    public class ParticleSystem : Component
    {
        public float startLifetime = 5f;

        private bool m_playing;
        private float m_stopTime = float.NegativeInfinity;

        public void Play()
        {
            m_playing = true;
        }

        public void Stop()
        {
            if (m_playing)
                m_stopTime = Time.time;
            m_playing = false;
        }

        /// <summary>The stand-in's systems have no sub-emitters, so withChildren changes nothing.</summary>
        public bool IsAlive(bool withChildren)
        {
            return m_playing || Time.time < m_stopTime + startLifetime;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0, 1 or 2 for the X, Y or Z axis.</summary>
        public int direction = 1;
    }

    /// <summary>A contact, as the physics engine would hand it to OnCollisionEnter.</summary>
    public class Collision
    {
        public readonly Collider collider;

        public Collision(Collider collider)
        {
            this.collider = collider;
        }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public class HideInInspector : Attribute
    {
    }

    public class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }

    public class ExecuteInEditMode : Attribute
    {
    }
}
