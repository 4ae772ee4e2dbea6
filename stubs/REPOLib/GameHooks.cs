// Stand-in for REPOLib's hooks into the game: re-applies registrations to the managers of each loaded scene.
using UnityEngine.SceneManagement;

namespace REPOLib
{
    internal static class GameHooks
    {
        private static bool _hooked;

        // Called by every Register* method; subscribes once.
        internal static void Ensure()
        {
            if (_hooked)
                return;
            _hooked = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        // A scene brings its own managers (stats, enemy director, meta): registered content joins them.
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Modules.Upgrades.RegisterUpgrades();
            Modules.Items.AddToGame();
            Modules.Enemies.AddToGame();
            Modules.Cosmetics.AddToGame();
        }
    }
}
