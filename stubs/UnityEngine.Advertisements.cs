// Stand-in for the Unity Ads service (UnityEngine.Advertisements): no ad is fetched or shown. Show
// prints the placement, and the viewer's result reaches the callback on the next frame.
using System;

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback;
    }

    public static class Advertisement
    {
        // What the viewer does with the next ad: watched to the end unless a test sets another.
        public static ShowResult result = ShowResult.Finished;
        static Action<ShowResult> pending;

        /// <summary>
        /// Always true, unlike Unity Ads before an ad loads.
        /// </summary>
        public static bool IsReady(string placementId) => true;

        public static void Show(string placementId, ShowOptions options)
        {
            Debug.Log("ad: " + placementId);
            pending = options.resultCallback;
        }

        internal static void Deliver()
        {
            var callback = pending;
            pending = null;
            callback?.Invoke(result);
        }
    }
}
