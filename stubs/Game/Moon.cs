// Stand-in for the game's Moon: a moon phase's name, icon and listed attributes.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Moon : ScriptableObject
{
    [Serializable]
    public class MoonAttribute
    {
        public string text;
    }

    public string moonName;
    public Texture moonIcon;
    public List<MoonAttribute> moonAttributes = new List<MoonAttribute>();
}
