/*
 * Wraps an obstacle as a workshop object whose kind number decides how it looks and behaves. Init
 * builds the shared visual, attaches the behaviour component for its kind or builds a hoop or
 * labelled pad, and registers the object in the plugin's world list. OnDestroy removes it again.
 * Other workshop components read Placed and Area and call Arrow to draw direction markers.
 */
using System; using System.Collections.Generic; using System.Reflection; using Game; using Obstacles; using UnityEngine; using UnityEngine.SceneManagement; using TMPro;
namespace LanleVo.RaceWorkshop
{
    public sealed class WorkshopObject : MonoBehaviour
    {
        internal const int Tag = -918000; internal const int Temporary = -918099; internal int kind; internal Obstacle obstacle; private GameObject visual; private TMP_Text countdown; internal WorkshopPadProgress progress;
        /// <summary>
        /// True only while the obstacle exists, is not destroyed and is in the Placed state.
        /// </summary>
        internal bool Placed { get { return obstacle && !obstacle.Destroyed && obstacle.state == Obstacle.ObstacleState.Placed; } }
        internal Transform Area { get { return visual ? visual.transform : transform; } }
        internal void Init(Obstacle obj, int card, GameObject sharedVisual)
        {
            // The visual's scale is the inverse of the obstacle's world scale, cancelling the
            // obstacle's scaling. Each axis is clamped to at least .001 before dividing, so
            // lossyScale (2, .5, -4) gives (.5, 2, .25).
            obstacle = obj; kind = card; visual = sharedVisual; var scale = obj.transform.lossyScale; visual.transform.localScale = new Vector3(1f / Mathf.Max(.001f, Mathf.Abs(scale.x)), 1f / Mathf.Max(.001f, Mathf.Abs(scale.y)), 1f / Mathf.Max(.001f, Mathf.Abs(scale.z)));
            var color = kind == 0 ? new Color(.9f,.6f,.2f) : kind == 1 ? new Color(.2f,1f,.4f) : kind == 2 ? new Color(.15f,.7f,1f) : kind == 3 ? new Color(.7f,.4f,1f) : new Color(1f,.6f,.2f);
            // Kinds with a behaviour component get only that. Kind 8 becomes a ring of 24 spheres
            // of radius 2 centred 3 units up. Every remaining kind becomes a pad, 5 wide for kind
            // 3 and 3 otherwise, with a marker and label reading PICKUP, DELIVERY or DASH for
            // kinds 0 to 2 and PIT STOP for all others.
            if (kind == 14) visual.AddComponent<WorkshopNuke>().Init(this);
            else if (kind == 13) visual.AddComponent<WorkshopRevolvingDoor>().Init(this);
            else if (kind == 12) visual.AddComponent<WorkshopTrafficLight>().Init(this);
            else if (kind == 10) visual.AddComponent<WorkshopPortalPad>().Init(this);
            else if (kind == 9) visual.AddComponent<WorkshopFlipper>().Init(this);
            else if (kind == 4) visual.AddComponent<WorkshopOneWay>().Init(this);
            else if (kind == 5) visual.AddComponent<WorkshopDrawbridge>().Init(this);
            else if (kind == 8) { for (int a = 0; a < 24; a++) { float ang=a*Mathf.PI*2f/24f; var spoke=WorkshopVisual.Shape(PrimitiveType.Sphere,"Stunt hoop",new Color(1,.8f,.2f),Vector3.one*.35f);spoke.transform.SetParent(visual.transform,false);spoke.transform.localPosition=new Vector3(Mathf.Sin(ang)*2f,Mathf.Cos(ang)*2f+3,0);} }
            else
            { WorkshopVisual.Shape(PrimitiveType.Cylinder, "Depot pad", color, new Vector3(kind == 3 ? 5f : 3f, .08f, kind == 3 ? 5f : 3f)).transform.SetParent(visual.transform, false); var marker = WorkshopVisual.Shape(PrimitiveType.Cube, "Depot marker", color, new Vector3(.25f, 2.0f, .25f)); marker.transform.SetParent(visual.transform, false); marker.transform.localPosition = new Vector3(-1.7f, 1f, 0); var labelObject = new GameObject("Depot label"); labelObject.transform.SetParent(visual.transform, false); labelObject.transform.localPosition = new Vector3(-1.7f, 2.1f, 0); countdown = labelObject.AddComponent<TextMeshPro>(); countdown.fontSize = 3f; countdown.alignment = TextAlignmentOptions.Center; countdown.rectTransform.sizeDelta = new Vector2(5f, 1.5f); countdown.text = kind == 0 ? "PICKUP" : kind == 1 ? "DELIVERY" : kind == 2 ? "DASH" : "PIT STOP"; }
            // Only kinds 0 to 3 get a progress component, even though other unlisted kinds also
            // get a pad.
            if (kind >= 0 && kind <= 3) { progress = visual.AddComponent<WorkshopPadProgress>(); progress.Init(this); }
            WorkshopPlugin.Instance.World.objects.Add(this);
        }
        /// <summary>
        /// Only two labels exist here: 0 shows PICKUP and any other value shows DELIVERY.
        /// </summary>
        internal void SetDepotKind(int value) { kind = value; if (countdown) countdown.text = value == 0 ? "PICKUP" : "DELIVERY"; }
        /// <summary>
        /// Draws three lines: a shaft along local z and two heads meeting at its +z tip. Reverse
        /// turns the group 180 degrees about y, making it point toward -z.
        /// </summary>
        internal static void Arrow(Transform parent, Vector3 pos, Color color, bool reverse)
        { var g = new GameObject("Direction arrow"); g.transform.SetParent(parent, false); g.transform.localPosition = pos; g.transform.localRotation = Quaternion.Euler(0, reverse ? 180 : 0, 0); foreach (var v in new[] { new[] { new Vector3(0,0,-.5f), new Vector3(0,0,.5f) }, new[] { new Vector3(-.5f,0,0), new Vector3(0,0,.5f) }, new[] { new Vector3(.5f,0,0), new Vector3(0,0,.5f) } }) WorkshopVisual.Line(v[0], v[1], color, .14f).transform.SetParent(g.transform, false); }
        private void OnDestroy() { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.World.objects.Remove(this); }
    }
}
