// Replacement for UnboundLib: the persistent Unbound object that runs the library's coroutines.
using UnityEngine;

namespace UnboundLib
{
    public class Unbound : MonoBehaviour
    {
        private static Unbound instance;

        // Created on first use on its own DontDestroyOnLoad object, so it survives scene clears.
        public static Unbound Instance
        {
            get
            {
                if (instance == null)
                {
                    var holder = new GameObject("Unbound");
                    DontDestroyOnLoad(holder);
                    instance = holder.AddComponent<Unbound>();
                }
                return instance;
            }
        }
    }
}
