/*
 * Checks the plug-in from load to unload: the settings file it writes and reads, the values it
 * corrects on start, debug-only switches, the auto-aim mode and the clean-up on unload. Most tests
 * load at once. The auto-aim skip test changes the teammate and the view before calling Load, so
 * the plug-in sees that state from its first frame. Blinded is the shared check for a character
 * the beam has fully blinded.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SunMirror.Tests
{
    public class LifecycleTests
    {
        /// <summary>
        /// All three must hold: stuck, showing passed-out eyes, and carrying an affliction of type
        /// Blind.
        /// </summary>
        static bool Blinded(Character c) =>
            c.data.isStuck && c.refs.customization.showingPassedOutEyes
            && c.refs.afflictions.afflictionList.Any(a => a.GetAfflictionType() == Peak.Afflictions.Affliction.AfflictionType.Blind);

        [Fact]
        public void Settings_file_holds_every_entry_and_edited_values_are_used_at_next_start()
        {
            using var h = new Harness(true, "Controls/UseKey = V", "Debug/DebugKeys = true").Load();
            // The Harmony patch for the Photon id is applied during load; the unload test later
            // expects no patches under the plug-in's id.
            Assert.True(h.Logged("Harmony: патч идентификатора Photon установлен."));
            Assert.True(Harmony.HasAnyPatches("Valtelix.SunMirror"));
            Assert.True(h.Logged("Plugin SunMirror loaded. Equip=G, Use(hold)=V, SelfTest=H"));
            // Line endings are normalised so the expected text matches on any platform.
            string cfg = File.ReadAllText(h.ConfigFile).Replace("\r\n", "\n");
            // Each entry is written with its description, type and default. The edited UseKey
            // keeps V, while its default stays F.
            Assert.Contains("[Controls]\n\n## Взять/убрать зеркало.\n# Setting type: Key\n# Default value: G\nEquipKey = G\n", cfg);
            Assert.Contains("# Default value: F\nUseKey = V\n", cfg);
            Assert.Contains("[Reflection]\n", cfg);
            Assert.Contains("# Default value: 128\nResolution = 128\n", cfg);

            // F is the default use key. With V configured, holding F for a second does nothing,
            // and V throws the spot onto the teammate.
            h.Key("F", 60);
            Assert.False(h.Logged("[SPOT]"));
            h.Key("V", 60);
            Assert.True(h.Logged("[SPOT]"));
            Assert.True(h.Logged("Попадание по 'Teammate'"));
            h.Key("N");
            Assert.True(h.Logged("=== Available emotes (3) ==="));
        }

        [Fact]
        public void Debug_keys_stay_off_unless_the_file_turns_them_on()
        {
            using var h = new Harness().Load();
            h.Key("N");
            Assert.False(h.Logged("=== Available emotes"));
        }

        [Fact]
        public void SelfTarget_is_reset_and_view_offsets_are_clamped_and_saved()
        {
            // SelfTarget is on, ViewLowerY is above its range and ViewForward below it. The
            // plug-in turns the first off and clamps the others to 0.8 and -0.5, then saves all
            // three back.
            using var h = new Harness(true, "Debug/SelfTarget = true", "Reskin/ViewLowerY = 1.2", "Reskin/ViewForward = -0.7").Load();
            Assert.True(h.Logged("Debug/SelfTarget был включён в конфиге — выключил."));
            string cfg = File.ReadAllText(h.ConfigFile);
            Assert.Contains("SelfTarget = false", cfg);
            Assert.Contains("ViewLowerY = 0.8", cfg);
            Assert.Contains("ViewForward = -0.5", cfg);
            // With SelfTarget off, the beam hits the teammate and the player stays unblinded.
            h.Key("F", 30);
            Assert.True(h.Logged("Попадание по 'Teammate'"));
            Assert.False(Blinded(h.World.Player));
        }

        [Fact]
        public void SelfTarget_false_is_left_alone_without_warning()
        {
            using var h = new Harness(true, "Reskin/ViewLowerY = -0.3").Load();
            Assert.False(h.Logged("Debug/SelfTarget"));
            // A negative ViewLowerY is clamped to 0. SelfTarget is already off, so no warning is
            // logged.
            Assert.Contains("ViewLowerY = 0\n", File.ReadAllText(h.ConfigFile));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FreezeNoon_keeps_the_sun_up_after_time_20(bool freeze)
        {
            using var h = new Harness(true, "Debug/FreezeNoon = " + freeze).Load();
            // Sets the clock to 20. With FreezeNoon the plug-in pulls it back to 12; without it
            // the sun is down and the spot switches off.
            h.World.Run("time 20");
            h.Key("F", 60);
            if (freeze)
            {
                Assert.Equal(12f, h.World.Day.timeOfDay);
                Assert.True(h.Logged("Попадание по 'Teammate'"));
                Assert.False(h.Logged("Spot off: no sunlight"));
            }
            else
            {
                Assert.True(h.World.Day.timeOfDay > 19.9f);
                Assert.True(h.Logged("Spot off: no sunlight ("));
                Assert.False(h.Logged("Попадание по"));
            }
        }

        [Fact]
        public void AutoBlind_turns_to_the_nearest_and_keeps_it_blinded_logging_only_on_change()
        {
            using var h = new Harness(true, "Debug/AutoBlindNearest = true", "Debug/DebugKeys = true").Load();
            // Turns the player to face right; the auto mode has to turn it back toward the
            // teammate straight ahead.
            h.World.Run("look 90 0");
            h.Frames(1);
            var me = h.World.Player;
            Assert.True(Vector3.Distance(Vector3.forward, me.data.lookDirection) < 0.01f);
            Assert.True(Vector3.Distance(Vector3.forward, me.transform.forward) < 0.01f);
            // The teammate stands 5.0 m ahead. This line is written once and stays single over the
            // next three seconds while the target is unchanged.
            Assert.True(h.Logged("[AUTO] Держу луч на 'Teammate' (5.0 м). Зеркало в руках: да."));
            h.Seconds(3);
            Assert.True(Blinded(h.World.Teammate));
            Assert.Equal(1, h.Count("[AUTO] Держу луч"));

            // A bot spawned 4 m ahead is nearer than the teammate: a new target, logged once more.
            h.Key("F11");
            // Five frames let the bot spawn and be picked as the new, nearer target.
            h.Frames(5);
            Assert.Equal(2, h.Count("[AUTO] Держу луч"));
            Assert.Contains("(4.0 м)", h.Lines.Last(l => l != null && l.Contains("[AUTO]")));
        }

        [Fact]
        public void AutoBlind_says_when_the_mirror_is_not_in_hand()
        {
            // Naming another item as the mirror means the held frisbee no longer counts, and the
            // auto line reports it.
            using var h = new Harness(true, "Debug/AutoBlindNearest = true", "Model/MirrorItemName = Lantern").Load();
            h.Frames(2);
            Assert.True(h.Logged("Зеркало в руках: НЕТ"));
        }

        [Theory]
        [InlineData("range")]
        [InlineData("dead")]
        [InlineData("passedOut")]
        public void AutoBlind_skips_targets_out_of_range_dead_or_passed_out(string why)
        {
            // Load is held back so the state is set first: a range of 4.5 m, just under the
            // teammate's 5.0 m, or a teammate that is dead or passed out.
            using var h = new Harness(true, "Debug/AutoBlindNearest = true", "Debug/AutoBlindRange = " + (why == "range" ? "4.5" : "30"));
            var mate = h.World.Teammate;
            if (why == "dead") mate.data.dead = true;
            if (why == "passedOut") mate.data.fullyPassedOut = true;
            h.World.Run("look 90 0");
            h.Load();
            h.Seconds(2);
            Assert.False(h.Logged("[AUTO]"));
            Assert.False(mate.data.isStuck);
            // With no target, the view stays facing right, where 'look 90 0' put it.
            Assert.True(Vector3.Distance(Vector3.right, h.World.Player.data.lookDirection) < 0.01f);
        }

        [Fact]
        public void Unload_restores_blinds_and_leaves_no_plugin_object_behind()
        {
            using var h = new Harness(true, "Debug/DebugKeys = true").Load();
            // Third-person camera, test rig, a bot that blinds us, then the beam on the nearest.
            foreach (string k in new[] { "C", "K", "Y" }) h.Key(k);
            h.Key("F", 90);
            var all = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
            Assert.Contains(all, Blinded);
            var names = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(t => t.name).ToList();
            // All five objects the plug-in adds must exist before unload, so the later check that
            // none remain means something.
            Assert.Subset(names.ToHashSet(), new[] { "SunMirrorTilt", "SunMirrorTPCam", "SunMirrorTestRig", "SunMirrorBotDisc", "SunSpotSprite" }.ToHashSet());

            // Unload is called directly here, and Dispose calls it again afterwards.
            h.World.Unload();
            Assert.True(h.Logged("SunMirror unloaded cleanly."));
            Assert.False(h.Logged("OnDestroy:"));
            // Every blind is undone, whoever it was set on.
            Assert.All(all, c => Assert.False(c.data.isStuck || c.refs.customization.showingPassedOutEyes, c.name));
            Assert.False(Harmony.HasAnyPatches("Valtelix.SunMirror"));
            var objs = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Assert.DoesNotContain(objs, t => t.name.StartsWith("SunMirror") || t.name.StartsWith("SunSpot") || t.name.StartsWith("SunSignal"));
            // The disc is back under the frisbee clone, so removing the tilt pivot did not take
            // the disc with it.
            Assert.Contains(objs, t => t.name == "Disc" && t.parent != null && t.parent.name == "Frisbee(Clone)");
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                b => b.GetType().Assembly == typeof(SunMirror.Plugin).Assembly);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                c => c != h.World.Camera);

            // Ten frames with no new log line show that no update or event handler is left
            // running.
            int lines = h.Lines.Count;
            h.Frames(10);
            Assert.Equal(lines, h.Lines.Count);
        }
    }
}
