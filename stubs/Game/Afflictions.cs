// Stand-in for the game's own types: the Peak.Afflictions timed effects.
using System;
using UnityEngine;

namespace Peak.Afflictions
{
    // A timed effect on a character.
    [Serializable]
    public abstract class Affliction
    {
        public enum AfflictionType { InfiniteStamina, RadiateInfiniteStamina }

        public float totalTime;
        public float timeElapsed;
        [NonSerialized] public Character character;

        public abstract AfflictionType GetAfflictionType();

        public virtual void UpdateEffectNetworked() { }

        // A fresh copy with the same settings, for another character.
        internal Affliction Copy() => (Affliction)MemberwiseClone();
    }

    [Serializable]
    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction_InfiniteStamina() { }
        public Affliction_InfiniteStamina(float totalTime) => this.totalTime = totalTime;

        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;
    }

    // Gives infinite stamina to characters near the one that has this: every half second (the tick
    // counts down and is wound up again), the local character within the radius gets it for a second.
    [Serializable]
    public class Affliction_RadiateInfiniteStam : Affliction
    {
        public float radius;
        private float refreshTick;

        public override AfflictionType GetAfflictionType() => AfflictionType.RadiateInfiniteStamina;

        public override void UpdateEffectNetworked()
        {
            refreshTick -= Time.deltaTime;
            if (refreshTick > 0f) return;
            refreshTick = 0.5f;
            var me = Character.localCharacter;
            if (me && character && Vector3.Distance(me.Center, character.Center) <= radius)
                me.refs.afflictions.AddAffliction(new Affliction_InfiniteStamina(1f), false);
        }
    }
}
