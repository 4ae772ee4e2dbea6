// Stand-in for Unity's Behaviour and MonoBehaviour (UnityEngine): the enabled flag with OnEnable/OnDisable, scripts with coroutines.
using System.Collections;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (_gameObject == null || _destroyed || !_gameObject.activeInHierarchy)
                {
                    return;
                }
                if (value)
                {
                    StubHost.Awaken(this);
                    StubHost.Enable(this);
                }
                else
                {
                    StubHost.Disable(this);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new System.NullReferenceException("routine is null");
            }
            if (_gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return StubHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => StubHost.StopCoroutines(this, c => c == routine);

        public void StopCoroutine(IEnumerator routine) => StubHost.StopCoroutines(this, c => c._routine == routine);

        public void StopAllCoroutines() => StubHost.StopCoroutines(this, c => true);
    }
}
