// Stand-in for the game's unlockable cosmetics (game assembly, namespace Game.UnlockableContent): content descriptions
// by id and the car accessories among them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Game.UnlockableContent
{
    /// <summary>A piece of unlockable content, known by its id.</summary>
    public class UnlockableContentDescription : ScriptableObject
    {
        public string id = "";
    }

    /// <summary>An accessory worn on the car; its model loads through the reference.</summary>
    public class CarAccessoryDescription : UnlockableContentDescription
    {
        public object reference;
    }

    public class UnlockableContentManager : MonoBehaviour
    {
        public static UnlockableContentManager instance;
        public List<UnlockableContentDescription> contents = new List<UnlockableContentDescription>();
        void Awake() { instance = this; }
        public static UnlockableContentDescription GetContentFromId(string id) => instance ? instance.contents.FirstOrDefault(c => c && c.id == id) : null;
    }
}
