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
        [NonSerialized] public Character character;

        public abstract AfflictionType GetAfflictionType();

        public virtual void UpdateEffectNetworked() { }
    }

    [Serializable]
    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction_InfiniteStamina() { }
        public Affliction_InfiniteStamina(float totalTime) => this.totalTime = totalTime;

        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;
    }

    // Gives infinite stamina to characters near the one that has this.
    [Serializable]
    public class Affliction_RadiateInfiniteStam : Affliction
    {
        public float radius;
        private float refreshTick;

        public override AfflictionType GetAfflictionType() => AfflictionType.RadiateInfiniteStamina;

        public override void UpdateEffectNetworked() => refreshTick += Time.deltaTime;
    }
}
