using UnityEngine;

namespace IncreaseHardMod.Visuals;

// Runs the ice block prewarm once this component starts.
internal sealed class IcePrewarm : MonoBehaviour
{
   /// <summary>
   /// Start runs once, so the prewarm coroutine is never started twice per component.
   /// </summary>
   private void Start() => StartCoroutine(IceBlock.Prewarm());
}
