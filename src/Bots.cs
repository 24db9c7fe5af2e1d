/*
 * An empty Unity component with no fields or behaviour, usable as a marker on GameObjects.
 */
using UnityEngine;

namespace Cymerio
{
    internal sealed class BotTag : MonoBehaviour
    {
    }
}
