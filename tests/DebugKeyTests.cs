/*
 * Checks the remaining debug keys: self-blinds on H, F2 and J, the test stand on K and L, the
 * third-person camera on C, the emergency unstick on U, noon and boarding on M and P, the layer
 * and glow steppers, disc tilt and pose frame, and the sound audition keys. Started builds a
 * harness with debug keys plus per-test settings and lets 30 frames pass, and Press spaces presses
 * a frame apart so each counts once. Tests read the harness log, the written config file,
 * GUI.drawn for screen glare and named scene objects.
 */
using System.IO;
using System.Linq;
using Peak.Afflictions;
using UnityEngine;
using Xunit;

namespace SunMirror.Tests
{
    public class DebugKeyTests
    {
        /// <summary>
        /// Config line that enables debug keys; every harness here includes it.
        /// </summary>
        const string Keys = "Debug/DebugKeys = true";

        /// <summary>
        /// Includes inactive objects, so hidden signals and glints can still be checked; null when
        /// absent.
        /// </summary>
        static GameObject Find(string name) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        // A key held on consecutive frames is one press, so each press is followed by a frame.
        static void Press(Harness h, params string[] keys)
        {
            foreach (string k in keys) { h.Key(k); h.Frames(1); }
        }

        static Harness Started(params string[] settings)
        {
            // Settings are section/key = value lines, with the debug-key line always first.
            var h = new Harness(true, new[] { Keys }.Concat(settings).ToArray()).Load();
            // 30 frames let the mod finish setting up before any key.
            h.Frames(30);
            return h;
        }

        /// <summary>
        /// Dot of the object's forward axis with the direction from the given transform to it; near
        /// 1 means the forward axis points away from the viewer, so the quad's -Z side faces it.
        /// </summary>
        static float Facing(GameObject go, Transform from) =>
            Vector3.Dot(go.transform.forward, (go.transform.position - from.position).normalized);

        [Fact]
        public void H_shows_the_signal_at_the_hand_keeps_the_glare_for_the_stun_delay_and_blinds_the_player()
        {
            using var h = Started();
            Press(h, "H");
            Assert.True(h.Logged("SelfTest: blind on self (no fall)."));
            Assert.True(h.Logged("Blind begin on Player"));
            var signal = Find("SunSignal");
            Assert.True(signal.activeSelf);
            Assert.True(Vector3.Distance(signal.transform.position, h.World.Player.GetBodypart(BodypartType.Hand_R).transform.position) < 0.01f);
            Assert.NotEmpty(GUI.drawn);
            // The glare is still drawn at 4.7 s and gone by 5.3 s, so the stun delay ends between
            // those times, and the signal hides with it.
            h.Seconds(4.7f);
            Assert.NotEmpty(GUI.drawn);
            h.Seconds(0.6f);
            Assert.Empty(GUI.drawn);
            Assert.False(signal.activeSelf);
        }

        [Fact]
        public void F2_blinds_the_player_after_the_self_blind_delay()
        {
            using var h = Started();
            Press(h, "F2");
            Assert.True(h.Logged("[F2] Ослеплю тебя через 8.0 с — лезь на скалу."));
            // The blind fires between 7.8 and 8.1 s after F2, matching the announced 8.0 s delay.
            h.Seconds(7.8f);
            Assert.False(h.Logged("[F2] Ослепляю"));
            h.Seconds(0.3f);
            Assert.True(h.Logged("[F2] Ослепляю тебя сейчас. Ты на земле."));
            Assert.True(h.Logged("'Player' plays emote 'A_Scout_Emote_Defeat'"));
            // The delayed blind takes the normal path: defeat emote, RPC to the player, then blind
            // begin.
            Assert.True(h.Logged("[SEND] RPC -> 'Player'"));
            Assert.True(h.Logged("Blind begin on Player"));
        }

        [Fact]
        public void J_saves_self_target_and_the_beam_then_blinds_the_player()
        {
            using var h = Started();
            Press(h, "J");
            Assert.True(h.Logged("SelfTarget = True (луч бьёт в себя"));
            // The setting is written to the config file, not only switched for the session.
            Assert.Contains("SelfTarget = true", File.ReadAllText(h.ConfigFile));
            h.Key("F", 30);
            Assert.True(h.Logged("Blind begin on Player"));
            // With SelfTarget on, the beam blinds the player and not the teammate ahead.
            Assert.False(h.Logged("Blind begin on Teammate"));
        }

        [Fact]
        public void K_and_L_put_up_the_stand_whose_spot_climbs_to_the_head_then_blinds_and_is_taken_down()
        {
            // RigAimSeconds = 1 makes the stand's spot climb to the head within one second.
            using var h = Started("Debug/RigAimSeconds = 1");
            Press(h, "K");
            Assert.True(h.Logged("Тестовый стенд поставлен"));
            var rig = Find("SunMirrorTestRig");
            Transform cam = h.World.Camera.transform;
            // The stand is placed 4 m along the camera's forward with its up axis pointing back at
            // the camera.
            Assert.True(Vector3.Distance(rig.transform.position, cam.position + cam.forward * 4f) < 0.01f);
            Assert.True(Vector3.Dot(rig.transform.up, (cam.position - rig.transform.position).normalized) > 0.99f);

            Press(h, "L");
            Assert.True(h.Logged("Стенд наводит зайчика: True"));
            var spot = Find("SunSpotSprite");
            h.Seconds(0.3f);
            Assert.True(spot.activeSelf);
            // Between 0.3 and 0.7 s the spot rises more than 0.3 m without blinding; by 1.2 s it
            // has reached the head, switched off and blinded.
            float low = spot.transform.position.y;
            h.Seconds(0.4f);
            Assert.True(spot.activeSelf && spot.transform.position.y > low + 0.3f);
            Assert.False(h.Logged("Blind begin on Player"));
            h.Seconds(0.5f);
            Assert.False(spot.activeSelf);
            Assert.True(h.Logged("Blind begin on Player"));

            // A second L stops aiming and restores the blind; a second K removes the stand.
            Press(h, "L");
            Assert.True(h.Logged("Blind RESTORE 'Player'"));
            Assert.True(h.Logged("Стенд наводит зайчика: False"));
            Press(h, "K");
            Assert.True(h.Logged("Тестовый стенд убран."));
            Assert.Null(Find("SunMirrorTestRig"));
        }

        [Fact]
        public void C_puts_the_camera_ahead_of_the_head_hands_it_to_signal_and_glint_and_drops_the_flare()
        {
            using var h = Started();
            Press(h, "C");
            Assert.True(h.Logged("ThirdPerson cam: True"));
            var tp = Find("SunMirrorTPCam");
            Vector3 head = h.World.Player.transform.position + Vector3.up * 1.5f;
            Assert.True(tp.activeSelf);
            // The head is taken 1.5 m above the player's position; the camera sits 2.8 m ahead
            // along the view and 0.4 m up, looking back at the head.
            Assert.True(Vector3.Distance(tp.transform.position, head + h.World.Camera.transform.forward * 2.8f + Vector3.up * 0.4f) < 0.01f);
            Assert.True(Vector3.Dot(tp.transform.forward, (head - tp.transform.position).normalized) > 0.99f);

            Press(h, "H");
            // Signal and glint turn their forward axes away from the third-person camera, so their
            // visible side faces it.
            Assert.True(Facing(Find("SunSignal"), tp.transform) > 0.99f);
            var glint = Find("SunMirrorGlint");
            Assert.True(glint.GetComponent<Renderer>().enabled);
            Assert.True(Facing(glint, tp.transform) > 0.9f);
            // No screen flare is drawn while the third-person camera is on; switching back
            // restores it.
            Assert.Empty(GUI.drawn);

            Press(h, "C");
            Assert.True(h.Logged("ThirdPerson cam: False"));
            Assert.NotEmpty(GUI.drawn);
        }

        [Fact]
        public void U_unsticks_the_player_restores_blinds_and_unlocks_the_view()
        {
            using var h = Started();
            Press(h, "H");
            h.Frames(60);
            Character p = h.World.Player;
            var look = p.GetComponentInChildren<CharacterCustomization>();
            h.World.Look(40f, 0f);
            h.Frames(1);
            // Look(40, 0) is ignored while blinded: the camera still faces straight ahead with
            // forward.x 0, and movement is stopped.
            Assert.Equal(0f, h.World.Camera.transform.forward.x, 3);
            Assert.Equal(0f, p.GetComponent<CharacterMovement>().movementModifier);

            // Adds the other stuck states U must clear: a frozen animator, the game's own blind
            // for 30 s and its renderer shown.
            p.GetComponent<Animator>().speed = 0f;
            p.refs.afflictions.AddAffliction(new Affliction_Blind { totalTime = 30f });
            look.refs.blindRenderer.gameObject.SetActive(true);
            Press(h, "U");

            Assert.Equal(1f, p.GetComponent<CharacterMovement>().movementModifier);
            Assert.Equal(1f, p.GetComponent<Animator>().speed);
            Assert.False(look.forcePresetEyes);
            Assert.Empty(p.refs.afflictions.afflictionList);
            Assert.False(look.refs.blindRenderer.gameObject.activeSelf);
            // After U the 40 degree yaw applies; sin 40° ≈ 0.64, above 0.6.
            Assert.True(h.World.Camera.transform.forward.x > 0.6f);
            Assert.True(h.Logged("Blind RESTORE 'Player'"));
            Assert.True(h.Logged("EmergencyUnstick: movementModifier forced back to 1."));
            Assert.True(h.Logged("EmergencyUnstick: анимация разморожена."));
            Assert.True(h.Logged("[U] EmergencyUnstick: нативное ослепление снято"));
        }

        [Fact]
        public void M_sets_noon_and_clears_statuses_and_P_boards_at_the_kiosk()
        {
            using var h = Started();
            var afflictions = h.World.Player.refs.afflictions;
            // Curse and hunger are set so M has statuses to clear, and hour 20 so it has a time to
            // change.
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, 0.5f);
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
            h.World.Day.timeOfDay = 20f;
            Press(h, "M", "P");
            Assert.True(h.Logged("[M] Полдень (isDay=True) + статусы сняты."));
            // Noon is hour 12, with up to 0.01 allowed for time advancing during the frames.
            Assert.InRange(h.World.Day.timeOfDay, 12f, 12.01f);
            Assert.All(afflictions.currentStatuses, s => Assert.Equal(0f, s));
            Assert.True(h.Logged("[P] Вылет на остров: AirportCheckInKiosk.StartGame(0)."));
            Assert.Equal(0, Object.FindFirstObjectByType<AirportCheckInKiosk>().startedLevel);
        }

        [Fact]
        public void P_and_M_outside_the_airport_and_without_a_day_cycle_only_log()
        {
            using var h = new Harness(true, Keys);
            // Kiosk and day manager are destroyed before Load, so the mod never finds them.
            Object.Destroy(Object.FindFirstObjectByType<AirportCheckInKiosk>().gameObject);
            Object.Destroy(h.World.Day.gameObject);
            h.Load();
            h.Frames(30);
            Press(h, "P", "M");
            Assert.True(h.Logged("[P] Киоск регистрации не найден — мы не в аэропорту."));
            Assert.True(h.Logged("[M] DayNightManager не найден."));
            Assert.False(h.Logged("[M] Полдень"));
        }

        [Fact]
        public void O_F8_0_and_Numpad0_step_the_layers_that_hide_flare_glint_and_the_stands_spot()
        {
            // RigAimSeconds = 30 keeps the stand aiming throughout, so its spot stays on unless a
            // layer hides it.
            using var h = Started("Debug/RigAimSeconds = 30");
            Press(h, "K", "L", "H");
            var glint = Find("SunMirrorGlint").GetComponent<Renderer>();
            var spot = Find("SunSpotSprite");
            // The empty entry checks layer 0 before any press; the final O steps from layer 4 back
            // to 0.
            string[] keys = { "", "O", "F8", "Digit0", "Numpad0", "O" };
            for (int layer = 0; layer < keys.Length; layer++)
            {
                if (keys[layer].Length > 0) Press(h, keys[layer]);
                // layer % 5 maps the sixth step back to 0; layer 1 hides the flare, 2 the glint, 3
                // the stand's spot, and 4 all three.
                int n = layer % 5;
                Assert.Equal(n != 1 && n != 4, GUI.drawn.Count > 0);
                Assert.Equal(n != 2 && n != 4, glint.enabled);
                Assert.Equal(n < 3, spot.activeSelf);
            }
            Assert.True(h.Logged("[O] Режим 1: БЕЗ экранной звезды"));
            Assert.True(h.Logged("[O] Режим 4: ВСЕ мои эффекты выключены"));
            Assert.True(h.Logged("[O] Режим 0: все слои включены"));
        }

        [Fact]
        public void V_steps_the_glow_stages_that_turn_off_the_signal_light_and_the_glint()
        {
            // With SignalLightBrightness = 1 the signal light is enabled at stages 0 and 2, which
            // the loop checks.
            using var h = Started("Spot/SignalLightBrightness = 1");
            Press(h, "H");
            var light = Find("SunSignalLight").GetComponent<Light>();
            var glint = Find("SunMirrorGlint").GetComponent<Renderer>();
            for (int stage = 0; stage <= 4; stage++)
            {
                if (stage > 0) Press(h, "V");
                // Four stages wrap: stage 1 turns off the point lights, 2 the glint but not the
                // light, 3 both, and the fourth V returns to 0.
                int n = stage % 4;
                Assert.Equal(n == 0 || n == 2, light.enabled);
                Assert.Equal(n == 0 || n == 1, glint.enabled);
            }
            Assert.True(h.Logged("[МЕРЦАНИЕ] стадия 1: без точечных светов"));
            Assert.True(h.Logged("[МЕРЦАНИЕ] стадия 0: всё включено"));
        }

        [Fact]
        public void F10_and_the_tilt_keys_save_pose_frame_and_disc_tilt_and_the_pivot_follows()
        {
            using var h = Started();
            Press(h, "F10");
            Assert.True(h.Logged("PoseFreezeAt = 0.40 (кадр клипа эмоута)"));
            Assert.Contains("PoseFreezeAt = 0.4", File.ReadAllText(h.ConfigFile));
            var pivot = Find("SunMirrorTilt").transform;
            (string key, int tilt)[] steps = { ("RightBracket", 70), ("Minus", 65), ("Numpad4", 60), ("Equals", 65), ("Numpad6", 70), ("LeftBracket", 65) };
            foreach (var (key, tilt) in steps)
            {
                Press(h, key);
                Assert.Equal("DiscTilt = " + tilt, h.Lines.Last(l => l.StartsWith("DiscTilt")));
                // The pivot's forward must match a pure x rotation by the tilt, within a dot
                // product of 0.9999.
                Assert.True(Vector3.Dot(pivot.localRotation * Vector3.forward, Quaternion.Euler(tilt, 0f, 0f) * Vector3.forward) > 0.9999f);
            }
            // The last value, 65, is what the config file keeps.
            Assert.Contains("DiscTilt = 65", File.ReadAllText(h.ConfigFile));
        }

        [Theory]
        [InlineData("0.02", "F9", "0.00")]
        [InlineData("0.98", "F10", "1.00")]
        public void Pose_frame_is_held_within_0_and_1(string start, string key, string logged)
        {
            using var h = Started("Emote/PoseFreezeAt = " + start);
            // From 0.02, F9 twice gives 0.00 both times; from 0.98, F10 twice gives 1.00 both
            // times, so each press clamps and the count is 2.
            Press(h, key, key);
            Assert.Equal(2, h.Count($"PoseFreezeAt = {logged} (кадр клипа эмоута)"));
        }

        [Fact]
        public void Period_plays_the_next_matching_sound_at_the_player_wrapping_and_Comma_repeats_it()
        {
            using var h = Started();
            Press(h, "Period", "Period", "Period", "Period", "Comma");
            // The filter matches three sounds, listed in the order the Period presses step
            // through.
            Assert.True(h.Logged("[звук] по фильтру 'sunspray|badgepopup|amulet|jingle|ping|petrify|curse|morale|banana|airhorn|uhhh|scoutshonor' найдено 3: SFX Sunspray, SFX Badgepopup, SFX Airhorn"));
            // Keeps only the part of each sound line before the double space, dropping the
            // trailing detail.
            string[] played = h.Lines.Where(l => l.StartsWith("[звук ")).Select(l => l.Substring(0, l.IndexOf("  "))).ToArray();
            // The fourth Period wraps from 3/3 back to 1/3, and Comma replays the current sound.
            Assert.Equal(new[] { "[звук 1/3] 'SFX Sunspray'", "[звук 2/3] 'SFX Badgepopup'", "[звук 3/3] 'SFX Airhorn'", "[звук 1/3] 'SFX Sunspray'", "[звук 1/3] 'SFX Sunspray'" }, played);
            var sunspray = Resources.FindObjectsOfTypeAll<SFX_Instance>().Single(s => s.name == "SFX Sunspray");
            // Sunspray played three times, on the first and fourth Period and on Comma, each at
            // the player's centre.
            Assert.Equal(3, sunspray.timesPlayed);
            Assert.Equal(h.World.Player.Center, sunspray.lastPosition);
        }

        [Theory]
        [InlineData("synth", "найдено 6: synth:shing, synth:sparkle, synth:bell, synth:wobble, synth:zap, synth:hum", "[звук 1/6] 'synth:shing'")]
        [InlineData("nothing-like-it", "найдено 0: ", "[звук] ничего не подошло. Полный список звуков печатает клавиша N")]
        public void Audition_filter_lists_synth_presets_or_nothing(string filter, string found, string then)
        {
            using var h = Started("Emote/SfxAuditionFilter = " + filter);
            Press(h, "Period");
            // The filter also covers built-in synth presets; with no match the log points to the N
            // key for the full list.
            Assert.True(h.Logged($"[звук] по фильтру '{filter}' {found}"));
            Assert.True(h.Logged(then));
        }
    }
}
