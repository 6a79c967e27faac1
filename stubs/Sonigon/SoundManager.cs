// Stand-in for the Sonigon sound engine: plays nothing, logs what would play where.
using System.Collections.Generic;
using UnityEngine;

namespace Sonigon
{
    public class SoundEvent
    {
        public string name;

        public SoundEvent(string name)
        {
            this.name = name;
        }
    }

    public class SoundManager : MonoBehaviour
    {
        // Every sound played, in order, as logged.
        public static readonly List<string> Played = new List<string>();

        private static SoundManager instance;

        // Created on first use on its own DontDestroyOnLoad object.
        public static SoundManager Instance
        {
            get
            {
                if (instance == null)
                {
                    var holder = new GameObject("SoundManager");
                    DontDestroyOnLoad(holder);
                    instance = holder.AddComponent<SoundManager>();
                }
                return instance;
            }
        }

        public Transform GetTransform()
        {
            return transform;
        }

        public void PlayAtPosition(SoundEvent soundEvent, Transform owner, Transform positionTransform)
        {
            var at = positionTransform != null ? positionTransform : owner;
            string line = "[sound] " + (soundEvent == null ? "none" : soundEvent.name) + " at " + (at != null ? at.position.ToString() : "nowhere");
            Played.Add(line);
            Debug.Log(line);
        }
    }
}
