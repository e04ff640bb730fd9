/*
 * Drives the sun-mirror beam through a test harness and checks its visible and logged effects:
 * where the spot sprite sits, which hits count as eyes, when the sun is needed, how the blind
 * travels over the network, the hold-time cap with its cooldown, the screen glare on the local
 * player and the hand signal. Each test builds a fresh Harness, advances it by held keys, frames
 * or seconds, and then reads the harness log, scene objects and character state. Frame counts are
 * turned into seconds at 60 frames per second.
 */
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SunMirror.Tests
{
    /// <summary>The sun spot: aim, eye check, sun check, network send and receive, blind, cap, glare, signal.</summary>
    public class BeamTests
    {
        /// <summary>
        /// Searches every Transform including inactive ones, so objects the mod has hidden are
        /// still found; returns null when no object has that name.
        /// </summary>
        static GameObject Find(string name) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
        /// <summary>
        /// Reads the name of the texture on the first eye renderer, which the tests compare against
        /// Eyes_Open and Eyes_PassedOut.
        /// </summary>
        static string Eyes(Character c) => c.refs.customization.refs.EyeRenderers[0].sharedMaterial.GetTexture("_BaseTexture").name;
        /// <summary>
        /// Plain Euclidean distance between a screen point and (x, y), used for pixel tolerances.
        /// </summary>
        static float Off(Vector2 p, float x, float y) => Mathf.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));
        /// <summary>
        /// True while the game's own Affliction_Blind is in the character's list, as opposed to the
        /// mod's own glare.
        /// </summary>
        static bool NativeBlind(Character c) => c.refs.afflictions.afflictionList.Any(a => a is Affliction_Blind);

        // Holds the keys frame by frame until the line is logged; the frame count, or -1.
        static int HoldUntil(Harness h, string keys, string line, int max)
        {
            // Only lines logged after this call count, so an earlier identical line cannot end the
            // wait at frame 1.
            int from = h.Lines.Count;
            for (int i = 1; i <= max; i++)
            {
                h.Key(keys);
                if (h.Lines.Skip(from).Any(l => l != null && l.Contains(line))) return i;
            }
            // -1 makes the callers' range checks on frames / 60 fail instead of passing.
            return -1;
        }

        [Fact]
        public void Beam_on_the_face_blinds_the_teammate_over_the_rpc_and_release_restores_after_the_linger()
        {
            using var h = new Harness().Load();
            Character mate = h.World.Teammate;
            // Holding F for 30 frames, half a second, is enough for the hit, the RPC and the stick
            // to all be logged.
            h.Key("F", 30);

            Assert.True(h.Logged("[NET] Отметился в комнате 'Island-7F3A' как игрок с модом."));
            Assert.True(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey("SunMirror"));
            Assert.True(h.Logged("Сетевой приёмник повешен на 'Teammate' (viewID=1002)."));
            Assert.Contains(mate.GetComponents<MonoBehaviour>(), b => b.GetType().Name == "SunMirrorNet");
            GameObject sprite = Find("SunSpotSprite"), light = Find("SunSpotLight");
            Assert.True(sprite.activeSelf && light.activeSelf);
            // The sprite scale grows with distance: 0.5 plus 0.009 per metre, so at 4.85 m it is
            // 0.5 + 0.04365 = 0.54365, compared to three decimals.
            Assert.Equal(0.5f + 4.85f * 0.009f, sprite.transform.localScale.x, 3);
            Assert.True(Vector3.Distance(sprite.transform.position, new Vector3(0f, 1.6f, 4.85f)) < 0.1f);
            // A quad shows its -Z side: that side faces the player, and the additive blend weighs the round mask's alpha.
            Assert.True(Vector3.Dot(-sprite.transform.forward, h.World.Camera.transform.position - sprite.transform.position) > 0f);
            // SrcAlpha as the source factor means the mask's alpha scales the colour that is
            // added.
            Assert.Equal((float)UnityEngine.Rendering.BlendMode.SrcAlpha, sprite.GetComponent<Renderer>().sharedMaterial.GetFloat("_SrcBlend"));
            Assert.True(h.Logged("Попадание по 'Teammate': коллайдер головы → в глаза, слепим."));
            Assert.True(h.Logged("[game] 'Teammate' plays emote 'A_Scout_Emote_Defeat'."));
            Assert.True(h.Logged("[SEND] RPC -> 'Teammate' viewID=1002 от 1001"));
            Assert.True(h.Logged("Blind begin on Teammate"));
            Assert.True(h.Logged("Прибил 'Teammate' на месте (RPCA_Stick, урона нет)."));
            Assert.True(h.Logged("[game] sound 'synth:bell' plays"));
            // None of the local-fallback warnings may appear while the teammate has a registered
            // view.
            Assert.False(h.Logged("нет приёмника") || h.Logged("has no method") || h.Logged("применяю локально"));
            Assert.Equal("Eyes_PassedOut", Eyes(mate));
            Assert.True(mate.data.isStuck && NativeBlind(mate) && mate.refs.customization.showingPassedOutEyes);

            // After release the sprite goes at once but the blind lingers: still on 0.3 s later
            // and restored by 0.5 s, so the linger ends between those two times.
            h.Seconds(0.3f);
            Assert.False(sprite.activeSelf);
            Assert.False(h.Logged("Blind RESTORE"));
            h.Seconds(0.2f);
            Assert.True(h.Logged("Blind RESTORE 'Teammate' (осталось целей: 0)"));
            Assert.Equal("Eyes_Open", Eyes(mate));
            // Restore undoes all three: the stick, the native blind and the passed-out eyes.
            Assert.False(mate.data.isStuck || NativeBlind(mate) || mate.refs.customization.showingPassedOutEyes);
        }

        [Theory]
        [InlineData("LMB", 0f, "Попадание по 'Teammate': коллайдер головы → в глаза, слепим.", true)]
        [InlineData("F", -3f, "Попадание по 'Teammate': 0.32 м от глаз, порог 0.45 → в глаза, слепим.", true)]
        [InlineData("F", -8f, "Попадание по 'Teammate': 0.70 м от глаз, порог 0.45 → в тело, не слепим.", false)]
        [InlineData("F", 60f, "Spot off: луч ни во что не попал на 150 м (небо, вода, слишком далеко).", false)]
        public void Only_the_head_collider_or_a_hit_within_the_eye_radius_blinds(string keys, float pitch, string line, bool blinds)
        {
            using var h = new Harness().Load();
            // Pitch lowers the aim: 0 lands on the head collider, -3 lands 0.32 m from the eyes
            // within the 0.45 m threshold, -8 lands 0.70 m away on the body, and 60 points at the
            // sky with nothing within 150 m.
            h.World.Look(0f, pitch);
            h.Key(keys, 10);
            Assert.True(h.Logged(line));
            Assert.Equal(blinds, h.Logged("Blind begin on Teammate"));
            // The game's blind must follow the same verdict as the logged line.
            Assert.Equal(blinds, NativeBlind(h.World.Teammate));
        }

        [Theory]
        [InlineData(20f, false, 0f, "Spot off: no sunlight (sun below horizon (toSun.y=-0.50)).")]
        [InlineData(12f, true, 0f, "Spot off: no sunlight (shadowed by Roof).")]
        [InlineData(12f, true, 180f, "Blind begin on Player")]
        public void The_spot_needs_the_sun_unless_it_lands_on_a_mirror(float hours, bool roof, float yaw, string line)
        {
            using var h = new Harness().Load();
            // Hour 20 puts the sun below the horizon; hour 12 with a roof overhead leaves it up
            // but shadowed.
            h.World.Day.timeOfDay = hours;
            if (roof)
            {
                // A 4 by 4 m slab 4 m up covers the player, so the ray toward the sun is blocked.
                var go = new GameObject("Roof");
                go.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
                go.transform.position = new Vector3(0f, 4f, 0f);
            }
            // Yaw 180 turns the aim round onto a mirror, which lets the spot show and blind the
            // player even under the roof.
            h.World.Look(yaw, 0f);
            h.Key("F", 10);
            Assert.True(h.Logged(line));
            // Only the mirror case uses a non-zero yaw, so yaw alone tells which outcome to
            // expect.
            bool mirror = yaw != 0f;
            // The sprite may not exist when the spot never came on, so a missing object counts as
            // inactive.
            Assert.Equal(mirror, Find("SunSpotSprite")?.activeSelf ?? false);
            Assert.Equal(mirror, !h.Logged("Spot off: no sunlight"));
            Assert.False(h.Logged("Blind begin on Teammate"));
        }

        [Fact]
        public void The_cap_at_MaxBlindSeconds_drops_the_victim_and_cools_it_down()
        {
            using var h = new Harness().Load();
            // Holding F logs the cap at 4.0 s of blinding with a 4.0 s cooldown; 400 frames leave
            // margin beyond the 240 the cap needs.
            int frames = HoldUntil(h, "F", "Ослепление 'Teammate' прервано по потолку 4.0 с; повтор не раньше чем через 4.0 с.", 400);
            // frames / 60 converts held frames to seconds; 3.9 to 4.2 allows for the frames spent
            // before the first hit.
            Assert.InRange(frames / 60f, 3.9f, 4.2f);
            Assert.True(h.Logged("Падение 'Teammate' на 1.6 с (тряска 10.0 лично ей), по сети."));
            Assert.Equal(1.6f, h.World.Teammate.data.lastFallSeconds, 3);
            Assert.True(h.Logged("Blind RESTORE 'Teammate'"));
            Assert.Equal("Eyes_Open", Eyes(h.World.Teammate));

            // 225 more frames is 3.75 s, still inside the 4 s cooldown counted from the cap, so no
            // second blind starts; 30 frames more reach 4.25 s and the blind begins again.
            h.Key("F", 225);
            Assert.Equal(1, h.Count("Blind begin on Teammate"));
            h.Key("F", 30);
            Assert.Equal(2, h.Count("Blind begin on Teammate"));
        }

        [Fact]
        public void Charge_drains_while_the_beam_is_off_so_the_cap_comes_later()
        {
            using var h = new Harness().Load();
            // Three seconds of beam charge three seconds toward the cap, then three seconds off
            // drain part of it.
            h.Key("F", 180);
            h.Seconds(3f);
            // The cap now comes after about 1.7 to 2.1 s instead of about 4 s, so roughly 2 s of
            // charge was left and only about 1 s drained during the 3 s off.
            int frames = HoldUntil(h, "F", "прервано по потолку", 300);
            Assert.InRange(frames / 60f, 1.7f, 2.1f);
        }

        [Theory]
        [InlineData(false, "[SEND] у 'Teammate' нет PhotonView — применяю локально.")]
        [InlineData(true, "[SEND] у 'Teammate' ViewID=0 (объект не зарегистрирован в сети) — локально.")]
        public void Without_a_network_view_the_blind_is_local_and_sent_once_per_network_tick(bool keepView, string warning)
        {
            using var h = new Harness().Load();
            PhotonView view = h.World.Teammate.GetComponent<PhotonView>();
            // Both branches leave no usable view: a ViewID of 0 counts as unregistered, a
            // destroyed view as missing, and each has its own warning.
            if (keepView) view.ViewID = 0; else Object.Destroy(view);
            h.Key("F", 60);
            // 60 frames of holding log the warning only 4 or 5 times, so sending happens per
            // network tick rather than every frame.
            Assert.InRange(h.Count(warning), 4, 5);
            Assert.False(h.Logged("[SEND] RPC ->"));
            Assert.True(h.Logged("Blind begin on Teammate"));
            Assert.Equal("Eyes_PassedOut", Eyes(h.World.Teammate));
        }

        [Fact]
        public void Self_target_raises_the_glare_at_the_own_mirror_and_keeps_the_native_blind_off()
        {
            using var h = new Harness(true, "Debug/DebugKeys = true").Load();
            Character me = h.World.Player;
            h.Key("J");
            Assert.True(h.Logged("SelfTarget = True"));
            // Points the look from the camera straight at the right hand, so the beam strikes the
            // player's own mirror.
            me.data.lookDirection = (me.GetBodypart(BodypartType.Hand_R).transform.position - me.GetCameraPos(0f)).normalized;
            h.Key("F", 10);

            Assert.True(h.Logged("Blind begin on Player"));
            // The glare draws two GUI items; the first has alpha 0.75 and is centred within 20 px
            // of (960, 540).
            Assert.Equal(2, GUI.drawn.Count);
            Assert.Equal(0.75f, GUI.drawn[0].color.a, 2);
            Assert.True(Off(GUI.drawn[0].rect.center, 960f, 540f) < 20f);
            Assert.False(NativeBlind(me));
            Assert.False(me.refs.customization.refs.blindRenderer.gameObject.activeSelf);
            // The mod's blind stops movement entirely while the game's own blind and its renderer
            // stay off.
            Assert.Equal(0f, me.GetComponent<CharacterMovement>().movementModifier);

            h.Seconds(1f);
            Assert.True(h.Logged("Blind RESTORE 'Player'"));
            Assert.Empty(GUI.drawn);
            // After one second the blind is restored, the glare is gone and movement is back to
            // full.
            Assert.Equal(1f, me.GetComponent<CharacterMovement>().movementModifier);
        }

        [Fact]
        public void A_blind_received_from_the_teammate_draws_the_flare_over_the_shooter()
        {
            using var h = new Harness().Load();
            Character me = h.World.Player;
            h.Frames(2);
            // Sends the blind straight to the local player as coming from view 1002, the
            // teammate's view ID logged at load.
            me.photonView.RPC("RPCA_SunMirrorBlind", RpcTarget.All, 0.4f, 1002);
            h.Frames(6);

            Assert.True(h.Logged("Blind begin on Player"));
            Assert.Equal(2, GUI.drawn.Count);
            Vector3 sp = Camera.main.WorldToScreenPoint(h.World.Teammate.Center);
            // WorldToScreenPoint counts y from the bottom while GUI rectangles count from the top,
            // hence Screen.height - sp.y; the flare must sit within 1 px of the shooter.
            Assert.True(Off(GUI.drawn[0].rect.center, sp.x, Screen.height - sp.y) < 1f);
            Assert.False(NativeBlind(me));
            h.Seconds(1f);
            Assert.True(h.Logged("Blind RESTORE 'Player'"));
            Assert.Empty(GUI.drawn);
        }

        [Fact]
        public void A_blinded_player_whose_character_goes_away_gets_the_view_back()
        {
            using var h = new Harness().Load();
            h.Frames(2);
            h.World.Player.photonView.RPC("RPCA_SunMirrorBlind", RpcTarget.All, 0.4f, 1002);
            h.Frames(2);
            Object.Destroy(h.World.Player.gameObject);   // a scene change takes the character mid-blind
            h.Frames(2);
            // Rotating the camera after the character is gone must take effect, showing the blind
            // no longer holds the view.
            h.World.Camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            h.Frames(1);
            // Yaw 90 points forward along +x, so x above 0.99 means the rotation stuck.
            Assert.True(h.World.Camera.transform.forward.x > 0.99f);
        }

        [Fact]
        public void The_signal_shows_at_the_hand_for_a_camera_in_front_of_the_mirror_with_the_glint_flashing()
        {
            using var h = new Harness(true, "Debug/DebugKeys = true").Load();
            // Without the third-person camera the signal stays hidden even while the beam is on.
            h.Key("F", 10);
            GameObject signal = Find("SunSignal"), glint = Find("SunMirrorGlint");
            Assert.False(signal.activeSelf);

            // C switches to the third-person camera, after which holding F shows the signal
            // exactly at the right hand.
            h.Key("C");
            h.Key("F", 10);
            Assert.True(signal.activeSelf);
            Vector3 hand = h.World.Player.GetBodypart(BodypartType.Hand_R).transform.position;
            Assert.True(Vector3.Distance(signal.transform.position, hand) < 0.001f);
            // Glint size 0.5 on a 0.25 m disc, blown up GlintFlashMultiplier (5) times, pulsing by up to 12 %.
            Assert.InRange(glint.transform.localScale.x, 2f * 5f * 0.87f, 2f * 5f);

            // Two frames without F are enough for the signal to hide again.
            h.Frames(2);
            Assert.False(signal.activeSelf);
        }
    }
}
