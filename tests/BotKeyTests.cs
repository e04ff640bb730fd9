/*
 * Exercises the debug keys that set up scenes with items and bots: B lists items and spawns the
 * frisbee mirror, F11 places a still bot dressed like the player, Y makes the nearest bot blind
 * the player from its hand, F3 and F12 blind and kill the nearest character, and F4 combines
 * mirror, noon and bot. Every test starts from Keys(), so debug keys are on and two frames have
 * run before any key is pressed. Results are read from the harness log and from the bots, items
 * and named objects in the scene.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SunMirror.Tests
{
    public class BotKeyTests
    {
        /// <summary>
        /// Each test owns the returned harness and disposes it through using.
        /// </summary>
        static Harness Keys()
        {
            var h = new Harness(true, "Debug/DebugKeys = true").Load();
            h.Frames(2);
            return h;
        }

        /// <summary>
        /// Returns every object with the name, inactive ones included, so tests can assert there is
        /// exactly one or none.
        /// </summary>
        static GameObject[] Named(string name) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(t => t.name == name).Select(t => t.gameObject).ToArray();

        /// <summary>
        /// Only characters flagged isBot, so the player and teammate are never counted.
        /// </summary>
        static Character[] Bots() => Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => c.isBot).ToArray();

        [Fact]
        public void B_lists_the_items_once_and_spawns_the_frisbee_in_hand_which_is_reskinned()
        {
            using var h = Keys();
            Item before = h.World.Player.data.currentItem;
            h.Key("B");
            // 40 frames give the game time to place the item in the hand before it is read.
            h.Frames(40);
            Assert.True(h.Logged("=== SunMirror: найдено предметов (Item) = 3 ==="));
            Assert.True(h.Logged("item name='Frisbee' id=32") && h.Logged("item name='RopeSpool' id=12"));
            Assert.True(h.Logged("[game] 'Frisbee' appears in the hand of 'Player'."));
            Assert.True(h.Logged("GiveBinoculars: SpawnItemInHand(\"Frisbee\") вызван без ошибки."));
            Item held = h.World.Player.data.currentItem;
            // The player held nothing before, and the held item is now the spawned clone.
            Assert.True(before == null && held != null && held.name == "Frisbee(Clone)");
            // The mod's tilt pivot under the held frisbee shows the item has been reskinned as a
            // mirror.
            Assert.Contains(Named("SunMirrorTilt"), t => t.transform.IsChildOf(held.transform));
            h.Key("B");
            // A second B does not print the item list again.
            Assert.Equal(1, h.Count("=== SunMirror: найдено предметов"));
        }

        [Fact]
        public void B_when_the_game_refuses_the_spawn_logs_the_error_and_keeps_the_held_item()
        {
            using var h = Keys();
            // Removing the prefab makes the spawn throw; the error is logged and the held item is
            // left alone.
            Object.Destroy(Resources.Load<GameObject>("Frisbee"));
            Item held = h.World.Player.data.currentItem;
            h.Key("B");
            Assert.True(h.Logged("GiveBinoculars: 'Frisbee' -> ArgumentException: no item called 'Frisbee'"));
            Assert.True(h.Logged("ни одно имя не подошло"));
            Assert.False(h.Logged("вызван без ошибки"));
            Assert.Same(held, h.World.Player.data.currentItem);
        }

        [Fact]
        public void F11_spawns_a_dummy_bot_ahead_that_faces_the_player_stays_put_and_wears_his_look()
        {
            using var h = Keys();
            h.Key("F11");
            Assert.True(h.Logged("[F11] Бот заспавнен у (0.00, 1.20, 4.00)."));
            // 2.5 s let the bot settle and the mod turn and dress it.
            h.Seconds(2.5f);
            Character bot = Assert.Single(Bots());
            Assert.True(h.Logged("[F11] Болванчик 'Bot(Clone)' поставлен лицом к игроку (попытка 1)."));
            Assert.True(h.Logged("[F11] Бот одет как игрок: кожа=3 наряд=5 шляпа=2 глаза=1 рот=4."));
            Assert.Equal(3, bot.refs.customization.appliedLook.currentSkin);
            // The bot is spawned 1.2 m up at (0, 1.2, 4) and ends standing at (0, 0, 4), facing
            // back toward the player along -z.
            Assert.True(Vector3.Distance(bot.transform.position, new Vector3(0f, 0f, 4f)) < 0.01f);
            Assert.True(Vector3.Distance(bot.data.lookDirection, Vector3.back) < 0.01f);
            Assert.True(Vector3.Distance(bot.transform.forward, Vector3.back) < 0.01f);
            Bot ai = bot.GetComponent<Bot>();
            // Its AI is idle: no target, no movement input and no sprinting.
            Assert.True(ai.TargetCharacter == null && ai.MovementInput == Vector2.zero && !ai.IsSprinting);
        }

        [Fact]
        public void F11_without_a_bot_spawner_spawns_nothing()
        {
            using var h = Keys();
            Object.Destroy(Object.FindFirstObjectByType<BotSpawner>().gameObject);
            h.Key("F11");
            h.Seconds(2.5f);
            Assert.True(h.Logged("[F11] BotSpawner или персонаж не найдены."));
            Assert.Empty(Bots());
        }

        [Fact]
        public void Y_turns_the_nearest_bot_to_blind_the_player_from_its_hand_and_Y_again_stops_it()
        {
            using var h = Keys();
            h.Key("F11");
            h.Seconds(2.5f);
            Character bot = Assert.Single(Bots());
            // Turns the bot sideways first, so facing -z afterwards shows that Y turned it toward
            // the player.
            bot.transform.rotation = Quaternion.LookRotation(Vector3.right);
            h.Key("Y");
            Assert.True(h.Logged("[Y] 'Bot(Clone)' берёт зеркало и светит тебе в глаза."));
            // Y also sets noon, so the bot's mirror has sunlight.
            Assert.True(h.Logged("[M] Полдень") && h.Logged("[Y] Зеркало для бота собрано."));
            h.Frames(5);
            Vector3 hand = bot.GetBodypart(BodypartType.Hand_R).transform.position;
            Assert.True(Vector3.Distance(bot.transform.forward, Vector3.back) < 0.01f);
            GameObject disc = Assert.Single(Named("SunMirrorBotDisc"));
            // The bot's disc and the signal both sit at the bot's right hand.
            Assert.True(disc.activeSelf && Vector3.Distance(disc.transform.position, hand) < 0.01f);
            GameObject signal = Assert.Single(Named("SunSignal"));
            Assert.True(signal.activeSelf && Vector3.Distance(signal.transform.position, hand) < 0.01f);
            Assert.True(h.Logged("Blind begin on Player"));
            // forcePresetEyes on the player shows the blind look is in place.
            Assert.True(h.World.Player.refs.customization.forcePresetEyes);

            h.Key("Y");
            h.Seconds(2f);
            Assert.True(h.Logged("[Y] Бот перестал слепить."));
            // Stopping destroys the disc but only hides the signal, which is why the signal is
            // still found and checked for activeSelf.
            Assert.Empty(Named("SunMirrorBotDisc"));
            Assert.False(signal.activeSelf);
            Assert.True(h.Logged("Blind RESTORE 'Player'"));
        }

        [Fact]
        public void Y_with_no_bot_within_60_m_spawns_one_that_does_the_blinding()
        {
            using var h = Keys();
            h.Key("F11");
            h.Seconds(2.5f);
            Character far = Assert.Single(Bots());
            // 70 m is beyond the 60 m search radius, so Y must spawn a new bot rather than use
            // this one.
            far.transform.position = new Vector3(0f, 0f, 70f);
            h.Key("Y");
            h.Frames(3);
            Assert.True(h.Logged("[Y] Бота не было, спавню."));
            // The new bot is whichever one is not the moved bot.
            Character near = Assert.Single(Bots(), b => b != far);
            Vector3 disc = Assert.Single(Named("SunMirrorBotDisc")).transform.position;
            Assert.True(Vector3.Distance(disc, near.GetBodypart(BodypartType.Hand_R).transform.position) < 0.01f);
        }

        [Fact]
        public void Y_plays_the_victim_emote_once_not_every_frame()
        {
            using var h = Keys();
            h.Key("Y");
            h.Frames(5);
            int emotes = h.Count("[game] 'Player' plays emote");
            // One or two emotes may land in the first 5 frames; after that the count must not grow
            // over 3 s.
            Assert.InRange(emotes, 1, 2);
            h.Seconds(3f);
            Assert.Equal(emotes, h.Count("[game] 'Player' plays emote"));
        }

        [Fact]
        public void F3_blinds_the_nearest_living_character_and_F12_kills_it_which_lifts_the_blind()
        {
            using var h = Keys();
            Character mate = h.World.Teammate;
            h.Key("F3");
            // F3 needs no beam; it picks the nearest living character, here the teammate 5 m away.
            Assert.True(h.Logged("[F3] Ослеплён 'Teammate' в 5.0 м (без луча, для проверки вида)."));
            Assert.True(h.Logged("Blind begin on Teammate") && mate.refs.customization.forcePresetEyes);
            h.Key("F12");
            Assert.True(h.Logged("[F12] Убиваю ослеплённого 'Teammate'"));
            Assert.True(mate.data.dead);
            h.Frames(2);
            // The blind is lifted within the next frames once the victim is dead.
            Assert.True(h.Logged("Blind снят с 'Teammate': персонаж умер или потерял сознание."));
            Assert.False(mate.refs.customization.forcePresetEyes);
        }

        [Fact]
        public void F3_with_nobody_else_alive_blinds_no_one()
        {
            using var h = Keys();
            // With the teammate dead, only the player is alive, and F3 does not target the player.
            h.World.Teammate.data.dead = true;
            h.Key("F3");
            Assert.True(h.Logged("[F3] Рядом никого нет — поставь бота клавишей F11 или F4."));
            Assert.False(h.Logged("Blind begin"));
        }

        [Fact]
        public void F12_ignores_the_blinded_player_himself()
        {
            using var h = Keys();
            h.Key("Y");
            h.Frames(3);
            Assert.True(h.Logged("Blind begin on Player"));
            h.Key("F12");
            // F12 only targets blinded victims other than the player.
            Assert.True(h.Logged("[F12] Нет ослеплённой жертвы, кроме тебя самого."));
            Assert.False(h.World.Player.data.dead);
        }

        [Fact]
        public void F4_gives_the_mirror_calls_noon_and_places_a_dummy_bot_in_one_press()
        {
            using var h = Keys();
            // Starting at hour 20 proves that F4 itself sets noon.
            h.World.Day.timeOfDay = 20f;
            h.Key("F4");
            Assert.True(h.Logged("[F4] Собираю стенд: зеркало, полдень, бот."));
            Assert.True(h.Logged("GiveBinoculars: SpawnItemInHand(\"Frisbee\") вызван без ошибки."));
            Assert.True(h.Logged("[M] Полдень") && h.World.Day.isDay);
            Assert.True(h.Logged("[F11] Бот заспавнен у") && h.Logged("[F4] Готово."));
            h.Seconds(2.5f);
            Assert.True(h.Logged("[F11] Болванчик 'Bot(Clone)' поставлен лицом к игроку"));
            Assert.Single(Bots());
        }
    }
}
