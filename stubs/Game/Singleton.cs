// Stand-in for the game's Zorro.Core.Singleton<T> (climbing game's utility library): a MonoBehaviour
// base whose static Instance is the live component of type T (set in Awake, cleared in OnDestroy).
using UnityEngine;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }
}
