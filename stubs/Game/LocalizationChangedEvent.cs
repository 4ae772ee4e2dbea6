// Stand-in for the game's LocalizationChangedEvent: a watcher that reacts to a change of language.
using UnityEngine;

public class LocalizationChangedEvent : MonoBehaviour
{
}
