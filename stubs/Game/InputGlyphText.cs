// Stand-in for the game's InputGlyphText: a HUD label that shows a key binding.
using UnityEngine;

public class InputGlyphText : MonoBehaviour
{
}
