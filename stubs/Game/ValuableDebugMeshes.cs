// Stand-in for the game's valuable debug meshes: one reference mesh per valuable volume size.
using UnityEngine;

public class ValuableDebugMeshes : ScriptableObject
{
    public Mesh tiny;
    public Mesh small;
    public Mesh medium;
    public Mesh big;
    public Mesh wide;
    public Mesh tall;
    public Mesh veryTall;
}
