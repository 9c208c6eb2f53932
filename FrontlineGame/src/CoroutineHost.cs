/*
 * Creates one GameObject that is kept alive across scene loads, adds this component to it and
 * publishes it through the static Instance.
 */
using UnityEngine;

namespace Frontline.Game
{
    public sealed class CoroutineHost : MonoBehaviour
    {
        public static CoroutineHost Instance;

        public static CoroutineHost Create()
        {
            var go = new GameObject("CoroutineHost");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<CoroutineHost>();
            return Instance;
        }
    }
}
