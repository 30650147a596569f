// Stand-in for the game's rounds and closed-bolt weapons (namespace FistVR): a chamber that the
// host's part loads and fires.
using System;
using UnityEngine;

namespace FistVR
{
    public class FVRFireArmRound : FVRPhysicalObject
    {
        private bool m_isSpent;
        public bool IsSpent => m_isSpent;
    }

    [Serializable]
    public class FVRFireArmChamber
    {
        public bool IsFull { get; private set; }
        public bool IsSpent { get; private set; }

        /// <summary>A fresh round goes in (the spent one, if any, is ejected).</summary>
        public void Load() { IsFull = true; IsSpent = false; }

        /// <summary>Fires the chambered round; false when there is none to fire.</summary>
        public bool Fire()
        {
            if (!IsFull || IsSpent) return false;
            IsSpent = true;
            return true;
        }
    }

    public class ClosedBoltWeapon : FVRPhysicalObject
    {
        public FVRFireArmChamber Chamber = new FVRFireArmChamber();
    }
}
