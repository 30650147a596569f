/*
 * enum of arrow states: loose, nocked, flying or stuck.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarlaTro.SpecialAmmo {
    public enum ArrowState { Loose, Nocked, Flying, Stuck }
}
