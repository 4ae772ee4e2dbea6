// Stand-in for the game's InputManager: action bindings read through Unity's Input, and timed input locks.
using System.Collections.Generic;
using UnityEngine;

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    public Dictionary<InputKey, KeyCode> keyBindings = new Dictionary<InputKey, KeyCode>
    {
        { InputKey.Interact, KeyCode.E },
        { InputKey.MouseRight, KeyCode.Mouse1 },
        { InputKey.Sprint, KeyCode.LeftShift },
        { InputKey.Jump, KeyCode.Space },
        { InputKey.Inventory1, KeyCode.Alpha1 },
        { InputKey.Inventory2, KeyCode.Alpha2 },
        { InputKey.Inventory3, KeyCode.Alpha3 },
        { InputKey.Map, KeyCode.Tab },
        { InputKey.Menu, KeyCode.Escape },
        { InputKey.Grab, KeyCode.Mouse0 }
    };

    public float disableMovementTimer;
    public float disableAimingTimer;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        if (disableMovementTimer > 0f)
            disableMovementTimer -= Time.deltaTime;
        if (disableAimingTimer > 0f)
            disableAimingTimer -= Time.deltaTime;
    }

    public bool KeyDown(InputKey key)
    {
        return keyBindings.TryGetValue(key, out KeyCode code) && Input.GetKeyDown(code);
    }

    public bool KeyHold(InputKey key)
    {
        return keyBindings.TryGetValue(key, out KeyCode code) && Input.GetKey(code);
    }

    public string InputDisplayGet(InputKey key)
    {
        return keyBindings.TryGetValue(key, out KeyCode code) ? code.ToString() : key.ToString();
    }

    public void DisableMovement(float time = 0.1f)
    {
        disableMovementTimer = Mathf.Max(disableMovementTimer, time);
    }

    public void DisableAiming(float time = 0.1f)
    {
        disableAimingTimer = Mathf.Max(disableAimingTimer, time);
    }
}
