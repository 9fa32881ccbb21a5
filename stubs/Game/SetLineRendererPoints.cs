using UnityEngine;

// Stand-in for the game's SetLineRendererPoints (Assembly-CSharp): a rope drawn from anchor to
// target. SandSpiderAI.HangBodyFromCeiling hangs a body from the target of one of these.
public class SetLineRendererPoints : MonoBehaviour
{
    public Transform anchor;
    public Transform target;
    public LineRenderer line;

    private void Awake()
    {
        if (line == null)
        {
            line = GetComponent<LineRenderer>();
        }
    }

    private void LateUpdate()
    {
        if (line == null || anchor == null || target == null)
        {
            return;
        }
        line.SetPosition(0, anchor.position);
        line.SetPosition(1, target.position);
    }
}
