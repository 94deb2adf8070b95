// Stand-in for BepInEx's ThreadingHelper, written from the plug-in's calls: a behaviour that runs coroutines.
using UnityEngine;

namespace BepInEx
{
    public class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper instance;

        public static ThreadingHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject go = new GameObject("BepInEx_ThreadingHelper");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<ThreadingHelper>();
                }
                return instance;
            }
        }
    }
}
