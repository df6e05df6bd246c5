using System.IO;
using System.Linq;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadsWritesConfigAndRegistersEveryItem()
    {
        Assert.Contains(World.LoadLog, l => l.Contains("27/27 items registered"));
        var cfg = File.ReadAllText("BepInEx/config/Wee.Scrapalooza.cfg");
        Assert.Contains("[Items.Giant Die]", cfg);
        Assert.Contains("RarityMultiplier = 2", cfg);
        Assert.Equal(27, StartOfRound.Instance.allItemsList.itemsList.Count(i => i.spawnPrefab && i.spawnPrefab.GetComponent<LootMod.LootTag>()));
    }
}
