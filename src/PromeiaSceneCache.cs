namespace PromeiaSuit
{
    /// <summary>
    /// The scene's enemies and items, searched at most once a second and shared by every body.
    /// Entries can be destroyed between searches, so readers test each one.
    /// </summary>
    public static class PromeiaSceneCache
    {
        private static EnemyAI[] enemies = new EnemyAI[0];
        private static GrabbableObject[] items = new GrabbableObject[0];
        private static float refreshed = float.NegativeInfinity;

        public static EnemyAI[] Enemies(float time) { Refresh(time); return enemies; }
        public static GrabbableObject[] Items(float time) { Refresh(time); return items; }

        private static void Refresh(float time)
        {
            // A clock that went backwards (a new session) also searches again.
            if (time - refreshed < 1f && time >= refreshed) return;
            refreshed = time;
            enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
            items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        }

        public static void Clear()
        {
            enemies = new EnemyAI[0];
            items = new GrabbableObject[0];
            refreshed = float.NegativeInfinity;
        }
    }
}
