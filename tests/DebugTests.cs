/*
 * Checks two debug settings, each run against a freshly started controller because the settings
 * are read only when a controller starts. One test parses the performance reports from the
 * captured log and times them against engine time. The other confirms that a full set of presses
 * frees nobody while the plug-in is disabled.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SavingGrace.Tests
{
    public class DebugTests
    {
        /// <summary>The settings are read when the controller starts, so the action runs with a
        /// controller that starts after they are set, the loaded one being off meanwhile.</summary>
        private static void WithNewController(Action action)
        {
            var loaded = UnityEngine.Object.FindObjectOfType<SavingGraceController>().gameObject;
            loaded.SetActive(false);
            new GameObject("SavingGraceController").AddComponent<SavingGraceController>();
            try { action(); }
            finally
            {
                loaded.SetActive(true);
                // NewRound resets the other settings but not these two, so clearing them here
                // keeps later tests on their defaults.
                Plugin.LogPerformance.Value = Plugin.DisableForTesting.Value = false;
            }
        }

        /// <summary>
        /// Group 1 captures the frame count and group 2 the number of keepers tracked.
        /// </summary>
        private static MatchCollection Reports() => Regex.Matches(Game.Log.ToString(),
            @"\[performance\] SavingGrace used \d+\.\d{4} ms per frame on average \(worst single frame \d+\.\d{3} ms\) " +
            @"over (\d+) frames; keepers tracked: (\d+)");

        [Fact]
        public void LogPerformance_LogsOnTheFirstFrameThenEvery10Seconds()
        {
            Game.NewRound();
            Game.Keeper();
            // Eleven seconds with logging off show that no report is written before the setting is
            // on.
            EngineLoop.Run(11f);
            Assert.Empty(Reports());

            Plugin.LogPerformance.Value = true;
            WithNewController(() =>
            {
                EngineLoop.Step(0.5f);
                Assert.Equal(("1", ForestGiantRegistry.All.Count.ToString()),
                    (Reports()[0].Groups[1].Value, Reports()[0].Groups[2].Value));
                EngineLoop.Run(9.75f, 0.25f);
                Assert.Single(Reports());
                EngineLoop.Run(0.5f, 0.25f);
                Assert.Equal(2, Reports().Count);
                // The second report comes on the 0.25 s step that reaches 10 s after the first
                // report, so its frame count is 40 or 41, depending on which side of the mark that
                // step falls.
                Assert.InRange(int.Parse(Reports()[1].Groups[1].Value), 40, 41);
            });
        }

        [Fact]
        public void DisableForTesting_NoBarAndNoEscape()
        {
            Game.NewRound();
            Plugin.DisableForTesting.Value = true;
            WithNewController(() =>
            {
                var keeper = Game.Keeper();
                Game.Grab(keeper, Game.Local);
                Game.Press(25);
                Assert.Null(Game.Bar);
                Assert.Same(Game.Local, keeper.inSpecialAnimationWithPlayer);
                Assert.Empty(Game.Sent(Game.Release));
            });
        }
    }
}
