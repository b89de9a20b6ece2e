// Working replacement for the ammo mod's arrow, which the bow and crossbow find by reflection
// (GarlaTro.Archery.ArrowRef) and which cannot be had here: an arrow round that is loose, on a
// holder's string, or in flight. No physics runs, so a launched arrow flies straight.
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace GarlaTro.SpecialAmmo
{
    public class Arrow : FVRFireArmRound
    {
        /// <summary>Every live arrow.</summary>
        public static List<Arrow> Instances = new List<Arrow>();

        public Transform NockPoint;
        public Transform TipPoint;

        [NonSerialized]
        public Vector3 Velocity;
        [NonSerialized]
        public int ShooterIFF;
        [NonSerialized]
        public float DamageMult = 1f;

        private Component m_holder;
        private bool m_inFlight;

        /// <summary>Neither on a string nor in flight.</summary>
        public bool IsLoose { get { return m_holder == null && !m_inFlight; } }

        public override void Awake()
        {
            base.Awake();
            Instances.Add(this);
        }

        public override void OnDestroy()
        {
            Instances.Remove(this);
            base.OnDestroy();
        }

        /// <summary>The arrow's length from nock to tip.</summary>
        public float DrawLength()
        {
            return Vector3.Distance(NockPoint.position, TipPoint.position);
        }

        /// <summary>Now on the holder's string. The holder's colliders matter only to physics, which does not run here.</summary>
        public void OnNocked(Component holder, Collider[] holderColliders)
        {
            m_holder = holder;
            m_inFlight = false;
        }

        /// <summary>A hand that takes the arrow off a string tells the holder so.</summary>
        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            m_inFlight = false;
            if (m_holder == null)
                return;
            Component holder = m_holder;
            m_holder = null;
            holder.SendMessage("ArrowUnnocked", this);
        }

        public void Launch(Vector3 velocity, Collider[] holderColliders, int shooterIFF, float chargeDamageMult)
        {
            m_holder = null;
            m_inFlight = true;
            Velocity = velocity;
            ShooterIFF = shooterIFF;
            DamageMult = chargeDamageMult;
        }

        public void ReleaseToLoose()
        {
            m_holder = null;
            m_inFlight = false;
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            if (m_inFlight)
                transform.position = transform.position + Velocity * Time.deltaTime;
        }
    }
}
