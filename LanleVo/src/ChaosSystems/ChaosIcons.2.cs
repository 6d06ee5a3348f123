/*
 * Draws 128×128 icons procedurally. For each pixel, the shape chosen by the kind is tested with
 * circle, thick-segment, arrow and car primitives, and pixels inside the shape take that kind's
 * colour over a dark background.
 */
using UnityEngine;

namespace LanleVo.ChaosSystems {
 static class ChaosIcons {
  /// <summary>
  /// There is one colour per kind, indexed directly, so kind must be 0 to 9.
  /// </summary>
  static readonly Color[] colors={new Color(1,.6f,.1f),new Color(1,.4f,.05f),new Color(.8f,.25f,1),new Color(.2f,1,.45f),
   new Color(.2f,.85f,1),new Color(.1f,.9f,1),new Color(.5f,1,.4f),new Color(.5f,.8f,1),new Color(1,.8f,.3f),
   new Color(.5f,1,.1f)};
  internal static Texture2D Create(int kind){
   var t=new Texture2D(128,128,TextureFormat.RGBA32,false);
   var p=new Color[128*128];
   for(int y=0;y<128;y++)for(int x=0;x<128;x++){
    bool on=false;
    // Kinds 0 to 7 and 9 each have their own branch; kind 8 uses the final branch.
    if(kind==0)on=Circle(x,y,60,56,30)||Line(x,y,69,85,85,105,5)||Circle(x,y,89,107,6);
    else if(kind==1)on=Line(x,y,28,20,28,107,7)||Line(x,y,100,20,100,107,7)||Line(x,y,28,107,100,107,7)||(x>36&&x<92&&y>28&&y<96&&(x+y)%15<4);
    else if(kind==2)on=Line(x,y,30,95,30,46,10)||Line(x,y,98,95,98,46,10)||Line(x,y,30,46,48,26,10)||Line(x,y,48,26,80,26,10)||Line(x,y,80,26,98,46,10);
    else if(kind==3)on=Arrow(x,y,25,43,100,43)||Arrow(x,y,100,85,25,85);
    else if(kind==4)on=Car(x,y,43,78)||Car(x,y,82,43);
    else if(kind==5)on=Line(x,y,15,25,58,25,5)||Line(x,y,58,25,58,70,5)||Line(x,y,58,70,110,70,5)||Car(x,y,100,99);
    else if(kind==6)on=Circle(x,y,33,64,22)||Circle(x,y,95,64,22)||Line(x,y,54,64,74,64,6);
    else if(kind==7)on=Circle(x,y,64,64,43)&&(Line(x,y,31,31,97,97,8)||(Circle(x,y,64,64,43)&&!Circle(x,y,64,64,34)));
    else if(kind==9)on=Circle(x,y,64,57,30)||Line(x,y,70,86,90,108,5)||Line(x,y,20,18,35,34,4)||Line(x,y,108,18,93,34,4);
    else on=Circle(x,y,64,96,14)||Circle(x,y,30,40,14)||Circle(x,y,98,40,14)||Line(x,y,59,78,39,57,4)||Line(x,y,69,78,89,57,4)||Line(x,y,47,40,81,40,4);
    // Rows are filled from y=0, which SetPixels places at the bottom of the texture.
    p[y*128+x]=on?colors[kind]:new Color(.035f,.055f,.085f);
   }
   t.SetPixels(p);t.Apply();return t;}
  /// <summary>
  /// Strictly inside, so a pixel exactly r away is off.
  /// </summary>
  static bool Circle(int x,int y,int cx,int cy,int r){return (x-cx)*(x-cx)+(y-cy)*(y-cy)<r*r;}
  /// <summary>
  /// width works as a half-thickness: a pixel is on when its squared distance to the segment is
  /// below width squared, so width 5 draws a stroke about 10 pixels wide.
  /// </summary>
  static bool Line(int x,int y,int ax,int ay,int bx,int by,int width){return ChaosMath.SegmentDistanceSquared(
   new ChaosMath.Point(x,y,0),new ChaosMath.Point(ax,ay,0),new ChaosMath.Point(bx,by,0))<(width*width);}
  /// <summary>
  /// A shaft plus two barbs that run 18 back along x and 15 to each side from the tip at b, so the
  /// arrow points from a toward b.
  /// </summary>
  static bool Arrow(int x,int y,int ax,int ay,int bx,int by){int d=bx>ax?1:-1;return Line(x,y,ax,ay,bx,by,5)||Line(x,y,bx,by,bx-d*18,by-15,5)||Line(x,y,bx,by,bx-d*18,by+15,5);}
  /// <summary>
  /// A 30 by 42 block centred on (cx,cy) plus two 42-wide bars lying 10 to 18 pixels above and
  /// below the centre.
  /// </summary>
  static bool Car(int x,int y,int cx,int cy){return (x>cx-15&&x<cx+15&&y>cy-21&&y<cy+21)||(x>cx-21&&x<cx+21&&((y>cy-18&&y<cy-10)||(y>cy+10&&y<cy+18)));}
 }
}
