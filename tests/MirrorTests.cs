/*
 * Checks how the held frisbee becomes a signal mirror: the tilt pivot, glint, back plate, icon,
 * the render-texture reflection and its chrome fallback, the view shift, and when the glint may
 * show. Find scans every Transform, inactive ones included, and returns the first with that name
 * or null, so tests can also assert that an object is gone. Timings use Seconds, which rounds up
 * to whole frames. The reskin work shows up within about half a second of load.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SunMirror.Tests
{
    public class MirrorTests
    {
        static Transform Find(string name) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault(t => t.name == name);

        /// <summary>
        /// Reads the disc's material fresh on each call, so later swaps are seen.
        /// </summary>
        static Material DiscMaterial() => Find("Disc").GetComponent<Renderer>().sharedMaterial;

        [Fact]
        public void Held_frisbee_becomes_a_signal_mirror_with_tilt_glint_back_plate_and_icon()
        {
            using var h = new Harness().Load();
            // Half a second covers the first held-item report; the pivot and its extras are
            // checked after another 0.6 s.
            h.Seconds(0.5f);
            Assert.True(h.Logged("В руках: 'Frisbee' → зеркало да (ищем 'Frisbee')."));
            Assert.True(h.Logged("held: 'Frisbee(Clone)'") && h.Logged("handL=hand_l handR=hand_r"));
            h.Seconds(0.6f);

            Transform disc = Find("Disc"), pivot = disc.parent;
            Assert.Equal("SunMirrorTilt", pivot.name);
            Assert.Equal("Frisbee(Clone)", pivot.parent.name);
            // The pivot is tilted 65° about X, compared by where it sends the up vector.
            Assert.True(Vector3.Distance(Quaternion.Euler(65f, 0f, 0f) * Vector3.up, pivot.localRotation * Vector3.up) < 1e-4f);
            // Inserted once only, although the reskin keeps checking the held item.
            Assert.Equal(1, h.Count("Tilt pivot вставлен над 'Disc'."));
            Assert.True(h.Logged("Glint added on 'SunMirrorTilt' size=0.5"));
            Transform glint = disc.Find("SunMirrorGlint");
            Assert.Contains(glint.GetComponents<Component>(), c => c.GetType().Name == "Billboard");
            Assert.Equal(256, glint.GetComponent<Renderer>().sharedMaterial.mainTexture.width);

            Assert.Equal(1, h.Count("Задняя крышка: диск 'Disc'"));
            Transform plate = disc.Find("SunMirrorBackPlate");
            Assert.Equal(31, plate.gameObject.layer);
            // The plate is 92% of the disc's 0.25 world size, so 0.23 on both axes, and sits 6 mm
            // behind the disc along its forward.
            Assert.True(Mathf.Abs(plate.lossyScale.x - 0.25f * 0.92f) < 1e-3f && Mathf.Abs(plate.lossyScale.y - 0.25f * 0.92f) < 1e-3f);
            Assert.True(Mathf.Abs(Vector3.Dot(plate.position - disc.position, disc.forward) + 0.006f) < 1e-4f);
            var back = (Texture2D)plate.GetComponent<Renderer>().sharedMaterial.mainTexture;
            Assert.Equal("SunMirrorBack", back.name);
            // SIGNAL and MIRROR have 198 lit glyph cells, 5x5 px each, all inside and none overlapping.
            Assert.Equal(198 * 25, back.GetPixels().Count(p => p.r > 0.8f));

            Assert.Equal(1, h.Count("Иконка предмета 'Frisbee' подменена на зеркальную."));
            Assert.Equal("SunMirrorIcon", h.World.Player.data.currentItem.UIData.icon.name);
            h.Key("LMB");
            Assert.True(h.Logged("LMB press: holdingMirror=True active=True"));
            h.Seconds(2.5f);   // the status line comes every 3 s
            // After about 3.6 s in all, exactly two status lines have been written.
            Assert.Equal(2, h.Count("held: 'Frisbee(Clone)'"));
        }

        [Fact]
        public void Real_mirror_renders_every_nth_held_frame_and_shows_idle_metal_when_not_held()
        {
            // With every third frame rendered, 30 held frames give 10 camera renders.
            using var h = new Harness(true, "Reflection/RealMirrorEveryNthFrame = 3").Load();
            h.Frames(2);
            Camera cam = Find("SunMirrorCam").GetComponent<Camera>();
            Assert.Equal("SunMirrorRT", cam.targetTexture.name);
            Assert.Equal("GD/Mirror", DiscMaterial().shader.name);
            // The render texture feeds both texture slots of the mirror material.
            Assert.Same(cam.targetTexture, DiscMaterial().GetTexture("_MainTex"));
            Assert.Same(cam.targetTexture, DiscMaterial().GetTexture("_TextureSample0"));
            int before = cam.renderCount;
            h.Frames(30);
            Assert.Equal(10, cam.renderCount - before);
            Assert.Equal(1, h.Count("Настоящее зеркало включено: GD/Mirror, RT 256x256, слотов материала=1."));
            // The chrome fallback, which logs 'MIRROR: ', is not used while the real mirror works.
            Assert.False(h.Logged("MIRROR: "));

            h.World.Player.data.currentItem = null;   // the disc is out of the hand but still in the world
            Vector3 dropped = Find("Frisbee(Clone)").transform.position;
            h.Seconds(0.6f);
            Assert.True(Vector3.Distance(dropped, Find("Frisbee(Clone)").transform.position) < 1e-4f);   // no view shift sinks it
            before = cam.renderCount;
            h.Frames(30);
            // Out of hand, the mirror camera stops rendering entirely and the disc shows a static
            // idle texture.
            Assert.Equal(before, cam.renderCount);
            Assert.Equal("SunMirrorIdle", DiscMaterial().GetTexture("_MainTex").name);
            Assert.Equal(1, h.Count("Зеркало не в руках — показываем статичный металл"));
        }

        /// <summary>
        /// There are two routes to the fallback: the mirror shader is gone, or the real mirror is
        /// off and the lamp post's chrome is destroyed so no donor is left.
        /// </summary>
        [Theory]
        [InlineData("Reflection/RealMirror = true", true, true, "Донор материала найден: 'm_chrome' (shader W/Peak_Standard).")]
        [InlineData("Reflection/RealMirror = false", false, false, "Донор материала не найден — применяю числовой рецепт хрома.")]
        public void Without_the_real_mirror_the_disc_gets_the_chrome_recipe(string setting, bool dropShader, bool donor, string donorLine)
        {
            using var h = new Harness(true, setting);
            if (dropShader) Object.Destroy(Shader.Find("GD/Mirror"));
            if (!donor) Object.Destroy(Find("Lamp Post").GetComponent<Renderer>().sharedMaterial);
            h.Load();
            h.Seconds(0.6f);
            Assert.Equal(dropShader, h.Logged("Шейдер GD/Mirror не найден."));
            Assert.True(h.Logged(donorLine));
            // The donor's material replaces the disc's when a donor is found; otherwise the
            // frisbee's own material gets the recipe.
            Assert.True(h.Logged("MIRROR: 'Disc' mat='" + (donor ? "m_chrome" : "M_Frisbee")) && h.Logged("shader='W/Peak_Standard'"));
            Material m = DiscMaterial();
            // Both routes end with a 128 px texture, the Resolution default, and full metallic. No
            // mirror camera is made, but the pivot and glint are still added.
            Assert.Equal(128, m.GetTexture("_Texture1").width);
            Assert.Equal(1f, m.GetFloat("_BaseMetallic"));
            Assert.Null(Find("SunMirrorCam"));
            Assert.Equal("SunMirrorTilt", Find("Disc").parent.name);
            Assert.NotNull(Find("SunMirrorGlint"));
        }

        [Fact]
        public void Holding_another_item_is_not_a_mirror_and_throws_no_beam()
        {
            using var h = new Harness();
            // The rope spool is put in hand before load, so the first check already sees an item
            // that is not a mirror.
            h.World.Player.refs.items.SpawnItemInHand("Rope Spool");
            h.Load();
            h.Seconds(0.6f);
            Assert.True(h.Logged("В руках: 'Rope Spool' → зеркало нет (ищем 'Frisbee')."));
            Assert.True(h.Logged("held: нет (кандидатов: 0)"));
            Assert.Equal("Icon_RopeSpool", h.World.Player.data.currentItem.UIData.icon.name);
            h.Key("F", 10);
            Assert.True(h.Logged("F press: held=НЕТ holdingMirror=False active=False"));
            Assert.Null(Find("SunMirrorTilt"));
        }

        [Fact]
        public void Reskin_disabled_leaves_the_frisbee_alone_and_not_a_mirror()
        {
            using var h = new Harness(true, "Reskin/Enabled = false").Load();
            h.Seconds(1f);
            Assert.False(h.Logged("В руках:") || h.Logged("Tilt pivot"));
            // Material and icon keep their original names when the reskin is off.
            Assert.Equal("M_Frisbee", DiscMaterial().name);
            Assert.Equal("Icon_Frisbee", h.World.Player.data.currentItem.UIData.icon.name);
            h.Key("F", 10);
            Assert.True(h.Logged("F press: held=НЕТ holdingMirror=False active=False"));
        }

        [Fact]
        public void Back_plate_switched_off_is_removed()
        {
            using var h = new Harness().Load();
            h.Seconds(1.1f);
            Assert.NotNull(Find("SunMirrorBackPlate"));
            // Binding the same section and key returns the existing entry, so this changes the
            // live value; the plate is gone within 0.6 s.
            h.World.Plugin.Config.Bind("Model", "BackPlate", true, "").Value = false;
            h.Seconds(0.6f);
            Assert.Null(Find("SunMirrorBackPlate"));
        }

        [Fact]
        public void View_shift_moves_the_clone_and_hands_once_per_frame()
        {
            using var h = new Harness().Load();
            h.Seconds(0.6f);
            h.Frames(1);
            Transform clone = Find("Frisbee(Clone)"), handL = clone.Find("hand_l");
            Vector3 shift = new Vector3(0f, -0.45f, 0.1f);   // -up*ViewLowerY + forward*ViewForward, looking ahead
            Vector3 hand = h.World.Player.GetBodypart(BodypartType.Hand_R).transform.position;
            // The clone sits at the right hand plus the shift, and the left hand follows at a
            // fixed local offset from the clone.
            Assert.True(Vector3.Distance(hand + shift, clone.position) < 1e-4f);
            Assert.True(Vector3.Distance(clone.TransformPoint(new Vector3(-0.1f, -0.05f, 0f)) + shift, handL.position) < 1e-4f);
            Camera.onPreCull(h.World.Camera);   // a second render of the main camera in the same frame
            // The position is unchanged after the second call: the shift is applied once per
            // frame, not once per camera render.
            Assert.True(Vector3.Distance(hand + shift, clone.position) < 1e-4f);
        }

        [Fact]
        public void Glint_shows_only_while_allowed_and_seen_from_beyond_the_disc()
        {
            // Zero view offsets keep the disc at the hand, which keeps the geometry checks simple.
            using var h = new Harness(true, "Debug/DebugKeys = true", "Reskin/ViewLowerY = 0", "Reskin/ViewForward = 0").Load();
            h.Seconds(0.6f);
            Renderer glint = Find("SunMirrorGlint").GetComponent<Renderer>();
            h.Key("C");   // third person: the camera stands ahead of the player, facing back
            Camera tp = Find("SunMirrorTPCam").GetComponent<Camera>();
            h.Key("F", 10);
            Assert.True(glint.enabled);
            Transform disc = Find("Disc");
            Vector3 n = disc.forward, center = disc.GetComponent<Renderer>().bounds.center;
            // The disc normal points away from the player, so the third-person camera ahead sees
            // the mirror face.
            Assert.True(Vector3.Dot(n, center - h.World.Player.transform.position) > 0f);
            // The glint sits 5 cm in front of the disc's centre and faces along the line from the
            // camera to it.
            Assert.True(Vector3.Distance(center + n * 0.05f, glint.transform.position) < 1e-3f);
            Assert.True(Vector3.Dot((glint.transform.position - tp.transform.position).normalized, glint.transform.forward) > 0.9999f);
            h.Frames(2);
            Assert.False(glint.enabled);   // not allowed once the signal stops

            h.Key("C");
            h.World.Look(0f, -30f);        // the disc tips forward: the player's camera is on its near side
            h.Key("F", 10);
            Assert.True(glint.transform.lossyScale.x > 2f);   // allowed: the signal flashes it
            // Allowed but not shown, because the camera is on the disc's near side.
            Assert.False(glint.enabled);
        }
    }
}
