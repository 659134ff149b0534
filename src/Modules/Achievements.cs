using RoR2;
using RoR2.Achievements;
using SilverTheHedgehog.Modules.Survivors;

namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// Silver's achievements. Each counts only while the local player is Silver, and grants the
    /// unlockable named after it.
    /// </summary>
    internal abstract class SilverAchievement : BaseAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex(SilverTheHedgehogCharacter.bodyName);
    }

    /// <summary>As Silver, beat the game or obliterate on Monsoon.</summary>
    [RegisterAchievement(SilverTheHedgehogCharacter.masteryAchievement, SilverTheHedgehogCharacter.masteryAchievement + SilverTheHedgehogCharacter.rewardSuffix, null, 10)]
    internal class MasteryAchievement : SilverAchievement
    {
        public override void OnBodyRequirementMet() => Run.onClientGameOverGlobal += OnGameOver;

        public override void OnBodyRequirementBroken() => Run.onClientGameOverGlobal -= OnGameOver;

        private void OnGameOver(Run run, RunReport report)
        {
            if (!report.gameEnding) return;
            bool ended = report.gameEnding.isWin || report.gameEnding.cachedName == "ObliterationEnding";
            if (ended && report.ruleBook_difficulty >= DifficultyIndex.Hard) Grant();
        }
    }

    /// <summary>Grants when a boss body whose name starts with bossName dies while the local player is Silver.</summary>
    internal abstract class BossKillAchievement : SilverAchievement
    {
        protected abstract string bossName { get; }

        public override void OnBodyRequirementMet() => GlobalEventManager.onCharacterDeathGlobal += OnDeath;

        public override void OnBodyRequirementBroken() => GlobalEventManager.onCharacterDeathGlobal -= OnDeath;

        private void OnDeath(DamageReport report)
        {
            if (report.victimBody && report.victimBody.name.StartsWith(bossName)) Grant();
        }
    }

    /// <summary>As Silver, defeat the False Son.</summary>
    [RegisterAchievement(SilverTheHedgehogCharacter.veniceAchievement, SilverTheHedgehogCharacter.veniceAchievement + SilverTheHedgehogCharacter.rewardSuffix, null, 5)]
    internal class VeniceAchievement : BossKillAchievement
    {
        protected override string bossName => "FalseSonBossBody";
    }

    /// <summary>As Silver, defeat the Solus Heart.</summary>
    [RegisterAchievement(SilverTheHedgehogCharacter.metalAchievement, SilverTheHedgehogCharacter.metalAchievement + SilverTheHedgehogCharacter.rewardSuffix, null, 5)]
    internal class MetalAchievement : BossKillAchievement
    {
        protected override string bossName => "SolusHeartBody";
    }

    /// <summary>As Silver, throw knifeUnlockProjectiles enemy projectiles back at once, in one ball.</summary>
    [RegisterAchievement(SilverTheHedgehogCharacter.knifeAchievement, SilverTheHedgehogCharacter.knifeAchievement + SilverTheHedgehogCharacter.rewardSuffix, null, 5)]
    internal class KnifeAchievement : SilverAchievement
    {
        public override void OnBodyRequirementMet() => PsychicHold.onServerBallThrown += OnBallThrown;

        public override void OnBodyRequirementBroken() => PsychicHold.onServerBallThrown -= OnBallThrown;

        private void OnBallThrown(CharacterBody holder, int projectiles)
        {
            if (holder && holder == localUser.cachedBody && projectiles >= StaticValues.knifeUnlockProjectiles) Grant();
        }
    }
}
