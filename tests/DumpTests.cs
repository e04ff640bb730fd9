/*
 * Drives the plug-in's debug dumps through a Harness and checks what they log. N lists shiny
 * materials, mirrors, mouths, sounds, emotes, the network and frame time. F1 lists prefabs under a
 * filter and searches them for status carriers, and a timed setting runs that same prefab dump
 * once on its own. Each test loads the plug-in, may change the world, presses a key for one frame
 * and then searches the kept log lines by substring. Timings are counted in frames at the 16.67 ms
 * step the PERF line reports.
 */
using System;
using BepInEx.Logging;
using Peak.Afflictions;
using UnityEngine;
using Xunit;

namespace SunMirror.Tests
{
    public class DumpTests
    {
        /// <summary>
        /// Settings line that turns the debug keys on; without it N, F1 and the other debug keys
        /// are ignored, as LifecycleTests checks.
        /// </summary>
        const string Keys = "Debug/DebugKeys = true";

        [Fact]
        public void N_lists_shiny_materials_mirrors_mouths_sounds_emotes_and_the_network()
        {
            using var h = new Harness(true, Keys).Load();
            h.Frames(30);
            h.Key("N");
            Assert.True(h.Logged("=== БЛЕСТЯЩИЕ МАТЕРИАЛЫ ИГРЫ (найдено 1) ==="));
            // The score is metallic times smoothness: 1.00 × 0.90 gives the 0.90 shown, and the
            // values are printed on their own line.
            Assert.True(h.Logged("[0] 'm_chrome' на 'Lamp Post' score=0.90"));
            Assert.True(h.Logged("metallic=1.00 smooth=0.90"));
            Assert.True(h.Logged("=== ЗЕРКАЛА ИГРЫ ==="));
            Assert.True(h.Logged("'Washroom Mirror' path=Washroom Mirror"));
            Assert.True(h.Logged("[N] === рты (3 шт.), имя вписывать в Emote/BlindMouthName ==="));
            Assert.True(h.Logged("[N]    0: 'Mouth_Smile' текстура='Mouth_Smile_Tex'"));
            // A mouth with no texture is still listed and flagged as empty rather than skipped.
            Assert.True(h.Logged("[N]    2: 'Mouth_None' текстура='НЕТ' (пустой)"));
            Assert.True(h.Logged("[N] === звуки игры (4 шт.)"));
            Assert.True(h.Logged("sfx='SFX Sunspray'"));
            Assert.True(h.Logged("=== Available emotes (3) ==="));
            Assert.True(h.Logged("emoteName='Wave'  localized='Wave'  anim='A_Scout_Emote_Wave'"));
            Assert.True(h.Logged("[NET] BotSpawner в сцене: 1; botPrefab задан: True"));
            Assert.True(h.Logged("[NET] наших компонентов в сцене: SunMirrorNet=2, SunMirrorDummy=0"));
            // 16.67 ms is 1000/60, the frame time the harness steps by.
            Assert.True(h.Logged("[PERF] кадр 16.67 мс (60 fps)"));
        }

        [Fact]
        public void N_ranks_shiny_materials_by_metallic_times_smooth_and_skips_dull_ones()
        {
            using var h = new Harness(true, Keys).Load();
            // Three extra cubes with the game's standard shader score 0.9×0.9 = 0.81 (steel),
            // 0.5×0.6 = 0.30 (brass) and 0.2×0.2 = 0.04 (tin).
            foreach (var (name, metallic, smooth) in new[] { ("m_brass", 0.5f, 0.6f), ("m_steel", 0.9f, 0.9f), ("m_tin", 0.2f, 0.2f) })
            {
                var m = new Material(Shader.Find("W/Peak_Standard")) { name = name };
                m.SetFloat("_BaseMetallic", metallic);
                m.SetFloat("_BaseSmooth", smooth);
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = name + " block";
                go.GetComponent<Renderer>().sharedMaterial = m;
            }
            h.Key("N");
            // The world's own chrome plus steel and brass make three; tin's 0.04 is dropped as
            // dull and never appears.
            Assert.True(h.Logged("(найдено 3) ==="));
            Assert.True(h.Logged("[0] 'm_chrome' на 'Lamp Post' score=0.90"));
            // Highest score first: chrome 0.90, steel 0.81, brass 0.30. The name shown after 'на'
            // is the object's, not the material's.
            Assert.True(h.Logged("[1] 'm_steel' на 'm_steel block' score=0.81"));
            Assert.True(h.Logged("[2] 'm_brass' на 'm_brass block' score=0.30"));
            Assert.False(h.Logged("'m_tin'"));
        }

        [Fact]
        public void N_without_customization_says_mouths_unavailable_and_still_lists_the_rest()
        {
            using var h = new Harness(true, Keys).Load();
            // Destroying the Customization object leaves the mouth list without a source, but the
            // sections after it must still run.
            UnityEngine.Object.Destroy(UnityEngine.Object.FindFirstObjectByType<Customization>().gameObject);
            h.Key("N");
            Assert.True(h.Logged("[N] Customization.mouths недоступен."));
            Assert.False(h.Logged("[N] === рты"));
            Assert.True(h.Logged("[N] === звуки игры (4 шт.)"));
            Assert.True(h.Logged("[PERF] кадр"));
        }

        [Fact]
        public void F1_lists_vfx_prefabs_and_finds_the_blind_carrier()
        {
            using var h = new Harness(true, Keys).Load();
            h.Key("F1");
            // Eight prefabs are in resources, four match the default filter 'vfx', and three of
            // those can be created by name; a prefab outside the filter, such as the lantern, is
            // not listed.
            Assert.True(h.Logged("[G] === префабы: всего в ресурсах 8, под фильтр 'vfx' подошло 4, из них создаются по имени 3"));
            Assert.True(h.Logged("  prefab='VFX_Flashbang'"));
            Assert.False(h.Logged("prefab='Item_Lantern'"));
            // The carrier search inspects all eight prefabs whatever the filter, and finds two
            // carriers, one of them blinding.
            Assert.True(h.Logged("[F1] === носители состояний: осмотрено 8 префабов, найдено 2"));
            Assert.True(h.Logged("[F1] *** ОСЛЕПЛЕНИЕ НАЙДЕНО, 1 шт."));
            // This exact AOE line appears twice in the log.
            Assert.Equal(2, h.Count("AOE  prefab='VFX_Flashbang' illegalStatus='BLIND' status=Injury amount=0.00 range=5.0 affliction=Affliction_Blind(Blind)"));
        }

        [Theory]
        [InlineData("vfx|lantern", "под фильтр 'vfx|lantern' подошло 5, из них создаются по имени 4", "  prefab='Item_Lantern'")]
        [InlineData("", "под фильтр '' подошло 8, из них создаются по имени 7", "  prefab='RopeSpool'")]
        [InlineData("nosuchthing", "под фильтр 'nosuchthing' подошло 0, из них создаются по имени 0", "[G] Ни одного пригодного. Поменяй Debug/PrefabDumpFilter")]
        public void F1_filter_takes_several_parts_an_empty_one_matches_all(string filter, string header, string line)
        {
            // The filter is split on '|' into parts. An empty filter matches all eight prefabs,
            // and one that matches nothing prints a hint instead of a list.
            using var h = new Harness(true, Keys, "Debug/PrefabDumpFilter = " + filter).Load();
            h.Key("F1");
            Assert.True(h.Logged("[G] === префабы: всего в ресурсах 8, " + header));
            Assert.True(h.Logged(line));
            // The carrier search still covers all eight prefabs, whatever the filter.
            Assert.True(h.Logged("[F1] === носители состояний: осмотрено 8 префабов"));
        }

        [Fact]
        public void F1_without_a_blind_field_says_none_and_an_affliction_behind_hasAffliction_off_is_not_read()
        {
            using var h = new Harness(true, Keys).Load();
            var flash = Resources.Load<GameObject>("VFX_Flashbang").GetComponent<AOE>();
            // With the illegal status cleared and hasAffliction off, the flashbang stops counting
            // as a carrier, so two found becomes one and its affliction field is never read.
            flash.illegalStatus = "";
            flash.hasAffliction = false;
            h.Key("F1");
            Assert.True(h.Logged("[F1] === носители состояний: осмотрено 8 префабов, найдено 1"));
            Assert.False(h.Logged("prefab='VFX_Flashbang' illegalStatus"));
            Assert.True(h.Logged("[F1] Ослепления в полях префабов нет."));
            Assert.False(h.Logged("ОСЛЕПЛЕНИЕ НАЙДЕНО"));
        }

        [Fact]
        public void F1_finds_blind_among_the_extra_afflictions_of_a_mass_action()
        {
            using var h = new Harness(true, Keys).Load();
            var flash = Resources.Load<GameObject>("VFX_Flashbang").GetComponent<AOE>();
            flash.illegalStatus = "";
            flash.hasAffliction = false;
            // An inactive prefab carries the mass action on a child, so the search has to reach
            // components below the root.
            var bomb = new GameObject("Item_StunBomb");
            bomb.SetActive(false);
            var child = new GameObject("Blast");
            child.transform.SetParent(bomb.transform, false);
            // The null entry in extraAfflictions is passed over; only the blind one is reported.
            child.AddComponent<Action_ApplyMassAffliction>().extraAfflictions = new Affliction[] { null, new Affliction_Blind() };
            // Adding the object to Resources makes it one of the prefabs F1 walks.
            Resources.Add("Item_StunBomb", bomb);
            h.Key("F1");
            Assert.True(h.Logged("[F1] *** ОСЛЕПЛЕНИЕ НАЙДЕНО, 1 шт."));
            // '-' stands for the missing main affliction; the line appears twice.
            Assert.Equal(2, h.Count("  MASS prefab='Item_StunBomb' affliction=- extra=[Affliction_Blind(Blind)]  <- есть сетевой"));
        }

        [Fact]
        public void Auto_dump_runs_once_ten_seconds_after_start_without_debug_keys()
        {
            // No debug keys here: the delay setting alone triggers the dump.
            using var h = new Harness(true, "Debug/PrefabDumpSecondsAfterStart = 10").Load();
            // At 16.67 ms a frame, 10 s is 600 frames. Nothing is logged after 599, and the 600th
            // frame fires the dump.
            h.Frames(599);
            Assert.False(h.Logged("[AUTO] Вывожу"));
            h.Frames(1);
            Assert.True(h.Logged("[AUTO] Вывожу список префабов (Debug/PrefabDumpSecondsAfterStart)."));
            Assert.True(h.Logged("[G] === префабы: всего в ресурсах 8, под фильтр 'vfx' подошло 4"));
            Assert.True(h.Logged("[F1] *** ОСЛЕПЛЕНИЕ НАЙДЕНО, 1 шт."));
            // Ten more seconds show that it fires only once.
            h.Frames(600);
            Assert.Equal(1, h.Count("[AUTO] Вывожу"));
            Assert.Equal(1, h.Count("[G] === префабы"));
        }

        // A log listener that throws on the dump's header, as a faulty listener of the loader would.
        sealed class ThrowOnHeader : ILogListener
        {
            /// <summary>
            /// Throws only on a line that starts with the prefab header, so the dump fails right
            /// after its announcement.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e)
            {
                if (e.Data?.ToString().StartsWith("[G] ===") == true) throw new InvalidOperationException("listener broke");
            }
        }

        [Fact]
        public void Auto_dump_that_throws_is_logged_and_not_retried()
        {
            using var h = new Harness(true, "Debug/PrefabDumpSecondsAfterStart = 10").Load();
            var bad = new ThrowOnHeader();
            // Added after Load so the throw hits the timed dump and not the load messages; it is
            // removed in finally because Logger.Listeners outlives the test.
            Logger.Listeners.Add(bad);
            try
            {
                h.Frames(1200);
            }
            finally
            {
                Logger.Listeners.Remove(bad);
            }
            // The failure is logged once and never retried, and the carrier section never runs
            // because the throw ends the dump.
            Assert.Equal(1, h.Count("[AUTO] Дамп упал: InvalidOperationException: listener broke"));
            Assert.Equal(1, h.Count("[AUTO] Вывожу"));
            Assert.False(h.Logged("[F1] === носители"));
        }
    }
}
