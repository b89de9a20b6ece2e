/*
 * Exposes another mod's arrow component through reflection, so rounds of that type can be read and
 * driven without referencing its assembly. Available scans the loaded assemblies for the type and
 * stores its field, property and method handles in statics, which every other member relies on. Of
 * wraps a round in an ArrowRef that is cached by instance ID, and All wraps each entry of the
 * component's static Instances list. The pass-through methods invoke the stored handles and do
 * nothing when a handle was not found. Equality compares the wrapped rounds with Unity's
 * overloaded ==, so a wrapper around a destroyed round behaves like null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using UnityEngine;

namespace GarlaTro.Archery
{
    /// <summary>
    /// Reflection-only view of an arrow (a <see cref="FVRFireArmRound"/>) that is really a
    /// <c>GarlaTro.SpecialAmmo.Arrow</c>, the ammo mod's arrow component.
    /// <para/>
    /// Reflection rather than a compile-time reference, so the bow keeps loading with the ammo mod
    /// absent: <see cref="Available"/> is false then, <see cref="All"/> yields nothing, and <see cref="Of"/> is
    /// null for everything.
    /// </summary>
    public sealed class ArrowRef
    {
        /// <summary>
        /// Keyed by the round's GetInstanceID. An entry is reused only while its Round still
        /// compares equal to the round being wrapped; otherwise Of replaces it.
        /// </summary>
        private static readonly Dictionary<int, ArrowRef> s_cache = new Dictionary<int, ArrowRef>();
        private const string TypeName = "GarlaTro.SpecialAmmo.Arrow";

        private static Type s_type;
        /// <summary>
        /// Measured in unscaled time, so the retry keeps running while the game's time scale is
        /// zero.
        /// </summary>
        private static float s_nextLookup;
        private static FieldInfo s_instances;
        private static FieldInfo s_nockPoint;
        private static FieldInfo s_tipPoint;
        private static PropertyInfo s_isLoose;
        private static MethodInfo s_drawLength;
        private static MethodInfo s_onNocked;
        private static MethodInfo s_launch;
        private static MethodInfo s_release;

        public readonly FVRFireArmRound Round;
        public readonly Transform NockPoint;
        public readonly Transform TipPoint;

        private ArrowRef(FVRFireArmRound round)
        {
            Round = round;
            // When the field was not found, or its value is not a Transform, these stay null.
            NockPoint = s_nockPoint == null ? null : s_nockPoint.GetValue(round) as Transform;
            TipPoint = s_tipPoint == null ? null : s_tipPoint.GetValue(round) as Transform;
        }

        /// <summary>True once the ammo mod's arrow component is loaded. Re-scans every 2 s until found so the
        /// bow can come up before it.</summary>
        public static bool Available
        {
            get
            {
                if (s_type != null) return true;
                // Throttles the scan. A failed scan at t=10 sets the next one for t=12, and calls
                // made before then return false without scanning.
                if (Time.unscaledTime < s_nextLookup) return false;
                s_nextLookup = Time.unscaledTime + 2f;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = null;
                    // Assemblies whose GetType throws are skipped, not treated as fatal.
                    try { t = asm.GetType(TypeName, false); }
                    catch (Exception) { continue; }
                    if (t == null) continue;
                    s_type = t;
                    s_instances = t.GetField("Instances", BindingFlags.Public | BindingFlags.Static);
                    s_nockPoint = t.GetField("NockPoint", BindingFlags.Public | BindingFlags.Instance);
                    s_tipPoint = t.GetField("TipPoint", BindingFlags.Public | BindingFlags.Instance);
                    s_isLoose = t.GetProperty("IsLoose", BindingFlags.Public | BindingFlags.Instance);
                    s_drawLength = t.GetMethod("DrawLength", BindingFlags.Public | BindingFlags.Instance);
                    s_onNocked = t.GetMethod("OnNocked", BindingFlags.Public | BindingFlags.Instance);
                    s_launch = t.GetMethod("Launch", BindingFlags.Public | BindingFlags.Instance);
                    s_release = t.GetMethod("ReleaseToLoose", BindingFlags.Public | BindingFlags.Instance);
                    // NockPoint and TipPoint are not part of this check. A missing member is only
                    // logged: the getter still reports true, and each wrapper member checks its
                    // own handle before use.
                    if (s_instances == null || s_isLoose == null || s_drawLength == null || s_onNocked == null || s_launch == null || s_release == null)
                        Debug.LogError("ArrowRef: " + TypeName + " is missing a member the bow needs (is the ammo mod up to date?).");
                    return true;
                }
                return false;
            }
        }

        /// <summary>Every live arrow, wrapped; cleared when none (or the mod is absent).</summary>
        public static void All(List<ArrowRef> into)
        {
            into.Clear();
            if (!Available || s_instances == null) return;
            // Anything that is not an IList leaves the output empty.
            var list = s_instances.GetValue(null) as System.Collections.IList;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                // Entries that are not Components become null here, and Of rejects null and
                // non-arrow rounds, so only valid arrows are added.
                var c = list[i] as Component;
                var r = Of(c);
                if (r != null) into.Add(r);
            }
            // Purges lazily. With 10 live arrows, stale entries are removed once the cache holds
            // more than 26. PurgeCache drops entries whose Round compares equal to null, which
            // includes destroyed rounds.
            if (s_cache.Count > list.Count + 16) PurgeCache();
        }

        /// <summary>Wraps a round if it is the ammo mod's arrow; null otherwise (or the mod is absent).</summary>
        public static ArrowRef Of(Component c)
        {
            var round = c as FVRFireArmRound;
            if (round == null || !Available) return null;
            if (s_type != null && !s_type.IsInstanceOfType(round)) return null;
            int id = round.GetInstanceID();
            ArrowRef r;
            if (s_cache.TryGetValue(id, out r) && r.Round == round) return r;
            r = new ArrowRef(round);
            s_cache[id] = r;
            return r;
        }

        public static ArrowRef Of(GameObject go)
        {
            if (go == null || !Available || s_type == null) return null;
            // GetComponent returns null when the object has no arrow component, and Of then
            // returns null.
            return Of(go.GetComponent(s_type));
        }

        private static void PurgeCache()
        {
            var dead = new List<int>();
            foreach (var kv in s_cache) if (kv.Value.Round == null) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) s_cache.Remove(dead[i]);
        }

        // -- FVRFireArmRound pass-throughs ---------

        public Transform transform { get { return Round.transform; } }
        public GameObject gameObject { get { return Round.gameObject; } }
        public bool IsHeld { get { return Round.IsHeld; } }
        public FVRViveHand m_hand { get { return Round.m_hand; } }
        public List<FVRFireArmRound.ProxyRound> ProxyRounds { get { return Round.ProxyRounds; } }

        /// <summary>
        /// Returns false when the property was not found.
        /// </summary>
        public bool IsLoose { get { return s_isLoose != null && (bool)s_isLoose.GetValue(Round, null); } }
        /// <summary>The arrow component's draw length; 0.5 when the member is missing.</summary>
        public float DrawLength() { return s_drawLength == null ? 0.5f : (float)s_drawLength.Invoke(Round, null); }

        public void ForceBreakInteraction() { Round.ForceBreakInteraction(); }
        public void BeginInteraction(FVRViveHand hand) { Round.BeginInteraction(hand); }
        public void UpdateProxyDisplay() { Round.UpdateProxyDisplay(); }

        /// <summary>Calls the arrow component's own nocked handler with the holder and its colliders.</summary>
        public void OnNocked(Component holder, Collider[] holderColliders)
        {
            // The argument array has to match the reflected method's parameter order and types,
            // otherwise Invoke throws.
            if (s_onNocked != null) s_onNocked.Invoke(Round, new object[] { holder, holderColliders });
        }

        public void Launch(Vector3 velocity, Collider[] holderColliders, int shooterIFF, float chargeDamageMult = 1f)
        {
            // chargeDamageMult defaults to 1 and is passed through unchanged as the fourth
            // argument.
            if (s_launch != null) s_launch.Invoke(Round, new object[] { velocity, holderColliders, shooterIFF, chargeDamageMult });
        }

        public void ReleaseToLoose()
        {
            if (s_release != null) s_release.Invoke(Round, null);
        }

        /// <summary>
        /// ReferenceEquals avoids recursing into the overloaded ==. Round == null uses Unity's
        /// equality, which is also true for a destroyed round.
        /// </summary>
        private static bool IsNull(ArrowRef r) { return object.ReferenceEquals(r, null) || r.Round == null; }

        public static bool operator ==(ArrowRef a, ArrowRef b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            // A wrapper of a destroyed round equals null and equals any other such wrapper.
            if (an || bn) return an && bn;
            return a.Round == b.Round;
        }

        public static bool operator !=(ArrowRef a, ArrowRef b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is ArrowRef && this == (ArrowRef)obj; }
        /// <summary>
        /// Consistent with ==: equal rounds share an instance ID, and every wrapper that counts as
        /// null hashes to 0.
        /// </summary>
        public override int GetHashCode() { return (Round != null) ? Round.GetInstanceID() : 0; }
    }
}
