using System;
using System.IO;
using Xunit;

namespace EdgeLink.Tests
{
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, so a settings.ini written by one test is never read by
        /// another.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "edgelink-cfg-" + Guid.NewGuid().ToString("N"));

        public ConfigTests() { Config.DirOverride = dir; }

        /// <summary>
        /// DirOverride is static, so it is reset for later tests. A failed delete is ignored
        /// because the folder may never have been created.
        /// </summary>
        public void Dispose() { Config.DirOverride = null; try { Directory.Delete(dir, true); } catch { } }

        private static string Cell(Config c, string id) { c.TryGetCell(id, out int col, out int row); return col + "," + row; }

        [Fact]
        public void LayoutRulesSurviveSaveAndLoad()
        {
            var c = new Config { Passphrase = "ABCD-EFGH-JKMN-PQRS", Role = Role.Client, Port = 25000 };
            Assert.True(c.EnsureSlot("a", "A"));
            Assert.True(c.EnsureSlot("b", "B"));
            Assert.True(c.EnsureSlot("c", "C"));
            // A known id returns false and keeps its cell.
            Assert.False(c.EnsureSlot("a", "A2"));          // known: only the name changes
            Assert.Equal("3,1", Cell(c, "a"));                // straight right first
            Assert.Equal("1,1", Cell(c, "b"));                // then left
            Assert.Equal("2,0", Cell(c, "c"));                // then above
            c.MoveCell(3, 1, 2, 1);                           // onto this PC: they swap
            Assert.Equal("2,1", Cell(c, "a"));
            // After the swap this PC sits in the cell that "a" left.
            Assert.Equal(3, c.MainCol);
            c.MoveCell(1, 1, 0, 2);                           // into an empty cell
            c.MoveCell(0, 2, 5, 2);                           // off the grid: ignored
            Assert.Equal("0,2", Cell(c, "b"));
            c.Save();

            var d = Config.Load();
            Assert.Equal(Role.Client, d.Role);
            Assert.Equal(25000, d.Port);
            Assert.Equal("ABCD-EFGH-JKMN-PQRS", d.Passphrase);
            Assert.Equal(3, d.MainCol); Assert.Equal(1, d.MainRow);
            Assert.Equal("2,1", Cell(d, "a"));
            Assert.Equal("A2", d.SlotsSnapshot().Find(s => s.Id == "a").Name);
            // This PC's own cell reads as an empty string, not as a slot id.
            Assert.Equal("", d.WhoIsAt(3, 1));

            d.ResetLayout();
            Assert.Equal(2, d.MainCol);
            Assert.Equal("3,1", Cell(d, "a"));
            Assert.Equal("1,1", Cell(d, "b"));
            Assert.Equal("2,0", Cell(d, "c"));
        }

        [Fact]
        public void OutOfRangeValuesFallBack()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.ini"),
                "Port=80\nMaxFileMB=99999\nMain=7,9\nRole=Nonsense\nSyncClipboard=0\nSlot=x|X|4|0\nSlot=broken\nnoequals\n");
            var c = Config.Load();
            Assert.Equal(24800, c.Port);
            Assert.Equal(4096, c.MaxFileMB);
            Assert.Equal(2, c.MainCol); Assert.Equal(1, c.MainRow);
            Assert.Equal(Role.Server, c.Role);
            Assert.False(c.SyncClipboard);
            Assert.Single(c.SlotsSnapshot());
            // The file has no DeviceId, so one is generated on load.
            Assert.False(string.IsNullOrEmpty(c.DeviceId));
        }

        [Fact]
        public void FullGridRefusesAnotherSlot()
        {
            var c = new Config();
            // With this PC in one cell, fourteen slots fill the rest of the grid. The next one is
            // refused rather than overlapping.
            for (int i = 0; i < 14; i++) Assert.True(c.EnsureSlot("p" + i, "P"));
            Assert.False(c.EnsureSlot("one-too-many", "P"));
        }
    }
}
