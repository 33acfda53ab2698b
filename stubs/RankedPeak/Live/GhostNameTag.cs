// Stand-in for the race add-on's ghost name tag (the race add-on the plug-in builds on): the name shown
// above a rival's ghost.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RankedPeak.Live
{
    public class GhostNameTag : MonoBehaviour
    {
        /// <summary>The name as shown.</summary>
        public string Text = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GhostNameTag Create(Transform parent, string name)
        {
            GameObject go = new GameObject("NameTag");
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            GhostNameTag tag = go.AddComponent<GhostNameTag>();
            tag.Text = name ?? "";
            return tag;
        }
    }
}
