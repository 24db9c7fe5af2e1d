namespace Cymerio
{
    /// <summary>Which of the mod's modes holds the player now.</summary>
    internal static class ModeLocks
    {
        /// <summary>In the aim trainer, a match or the box.</summary>
        public static bool InCymerio => AimTrainer.Trainer.Active || Duels.DuelSession.Active || HomeBox.InBox;

        /// <summary>The player flies free of the ground (their controller off), so falls don't count.</summary>
        public static bool AdminFlying
        {
            get
            {
                FirstPersonController p = Game.LocalPlayer;
                // Only a disabled controller counts. A missing player or controller reads as not
                // flying.
                return p != null && p.characterController != null && !p.characterController.enabled;
            }
        }
    }
}
