using System.Linq;
using RoR2;
using Xunit;

namespace SilverTheHedgehog.Tests
{
    public class LoadTests : Game
    {
        [Fact]
        public void LoadingPutsSilverInTheCatalogs()
        {
            Assert.NotEqual(BodyIndex.None, BodyCatalog.FindBodyIndex("SilverTheHedgehog"));
            Assert.Contains(SurvivorCatalog.allSurvivorDefs, s => s.bodyPrefab && s.bodyPrefab.name == "SilverTheHedgehog" && s.displayPrefab);
            Assert.Equal("Silver", Language.GetString("GALDERIO_SILVER_THE_HEDGEHOG_BODY_NAME"));
            Assert.Contains(BuffCatalog.allBuffDefs, b => b.name == "bdSilverPsychicGrabMode");
            Assert.True(ProjectileCatalog.projectilePrefabCount > 2);
            Assert.Equal(4, SkinCatalog.GetBodySkinCount(BodyCatalog.FindBodyIndex("SilverTheHedgehog")));
        }
    }
}
