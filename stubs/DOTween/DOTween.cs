// Stand-in for DG.Tweening (DOTween): the DOKill shortcut. Tweens here finish the moment they start.
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        // the number of tweens killed on the target: every tween is done at once, so none is ever running
        public static int DOKill(this Component target, bool complete = false) => 0;
    }
}
