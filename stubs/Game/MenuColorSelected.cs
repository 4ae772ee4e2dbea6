// Stand-in for the game's MenuColorSelected: the marker over the selected colour swatch.
using UnityEngine;

public class MenuColorSelected : MonoBehaviour
{
    public Color color;

    public void SetColor(Color _color, Vector3 _position)
    {
        color = _color;
        transform.position = _position;
    }
}
