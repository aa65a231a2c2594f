/*
 * Collects Forest Keepers as they start by adding a Harmony postfix to their Start method. Active
 * reports whether that patch went in, and the controller uses it to choose how often to search for
 * a grabbing keeper.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SavingGrace
{
    /// <summary>
    /// Keeps a list of every Forest Keeper in the level by watching them appear.
    /// </summary>
    internal static class ForestGiantRegistry
    {
        public static readonly List<ForestGiantAI> All = new List<ForestGiantAI>();

        /// <summary>
        /// Stays false if Start can't be found or patching throws, and the controller then slows
        /// its searches down.
        /// </summary>
        public static bool Active { get; private set; }

        public static void Install(Harmony harmony)
        {
            var start = AccessTools.Method(typeof(ForestGiantAI), "Start");
            if (start == null)
            {
                Plugin.Log.LogWarning("Couldn't find the Forest Keeper's Start method; using the slower scene search.");
                return;
            }

            try
            {
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(ForestGiantRegistry), nameof(OnStart)));
                Active = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't install the Forest Keeper list; using the slower scene search. " + e);
            }
        }

        private static void OnStart(EnemyAI __instance)
        {
            // The postfix parameter is typed as EnemyAI, so the cast drops anything that isn't a
            // ForestGiantAI, and Contains stops a giant from being listed twice.
            var giant = __instance as ForestGiantAI;
            if (giant != null && !All.Contains(giant))
                All.Add(giant);
        }
    }
}
