/*
 * Loads the plug-in with default settings as the mod loader would, then checks the load line, the
 * settings file it creates, and that within 30 frames it reports holding the frisbee clone.
 */
using System.IO;
using Xunit;

namespace SunMirror.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Plugin_added_as_the_loader_does_binds_its_settings_and_logs_loaded()
        {
            using var h = new Harness().Load();
            Assert.True(h.Logged("Plugin SunMirror loaded. Equip=G, Use(hold)=F, SelfTest=H"));
            string cfg = File.ReadAllText(h.ConfigFile);
            Assert.Contains("[Controls]", cfg);
            Assert.Contains("EquipKey = G", cfg);
            h.Frames(30);
            Assert.True(h.Logged("held: 'Frisbee(Clone)'"));
        }
    }
}
