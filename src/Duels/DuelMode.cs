/*
 * Lists seven duel modes, numbered from zero in declared order.
 */
namespace Cymerio.Duels
{
    enum DuelMode
    {
        Vamp,
        Instagib,
        Vamp1v1,
        Smash,
        InstagibBounce,
        VampLg1v1,
        GunGame,
    }
}
