// Stand-in for the game's LocalizeChangedUI: a watcher that rewrites a menu label when the language changes.
using UnityEngine;

public class LocalizeChangedUI : MonoBehaviour
{
}
