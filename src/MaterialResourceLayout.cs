/*
 * Computes item model positions for storage displays, per layout and style. Count fixes the number
 * of slots, Slot maps an index to an offset and yaw, and CentreFirst fills rows from the middle
 * outward.
 */
using System;
using UnityEngine;
namespace DynamicStorageMaterials{internal struct ResourceSlot{internal float X,Y,Z,Yaw; internal ResourceSlot(float x,float y,float z,float yaw=0){X=x;Y=y;Z=z;Yaw=yaw;}}
/// <summary>
/// BarkaBranch never uses the log stack; it is redirected to the branch pile.
/// </summary>
internal static class MaterialResourceLayoutMath{internal static string Resolve(string layout,string item){return item=="BarkaBranch"&&layout=="Ordered log stack"?"Frozen branch pile":layout;}
internal static float BranchSideAngle(string style){return style=="Barrel"?90:0;}
internal static float BranchLength(string style){return style=="Pile"?.95f:.42f;}
/// <summary>
/// Unlisted layouts get 20 slots and use the ring arrangement at the end of Slot.
/// </summary>
internal static int Count(string layout,string style){if(layout=="Frozen branch pile")return style=="Pile"?12:9;if(layout=="Ordered log stack")return style=="Barrel"?9:style=="Crate"?12:15;if(layout=="Coin layers")return 40;if(layout=="Mixed seed stack")return 30;if(layout=="Mixed summoning stack")return 15;if(layout=="Mixed reward stack")return 21;if(layout=="Ordered bone stack")return 24;return 20;}
/// <summary>
/// With 5 columns, i = 0, 1, 2, 3, 4 gives columns 2, 3, 1, 4, 0.
/// </summary>
internal static int CentreFirst(int i,int columns){int centre=(columns-1)/2;return i==0?centre:centre+(i%2==1?(i+1)/2:-(i/2));}
/// <summary>
/// Branch pile: a centre piece, five at radius 0.22 stepping two fifths each time, four higher at
/// 0.11, then a top pair. Log rows shrink from 5 to 1 per layer for Pile, stay at 3 for Crate, and
/// form a ring of eight for Barrel. Seeds form 4×4, 3×3, 2×2 and 1 layers.
/// </summary>
internal static ResourceSlot Slot(string layout,string style,int index){int n=Count(layout,style);if(index<0||index>=n)throw new ArgumentOutOfRangeException("index");if(layout=="Frozen branch pile"){float s=style=="Pile"?1:.6f,yaw=MaterialFabricStackMath.Signed("BarkaBranch",index,81)*180;if(index==0)return new ResourceSlot(0,0,0,yaw);if(index<6){double a=(index-1)*2%5*Math.PI*2/5;return new ResourceSlot((float)Math.Cos(a)*.22f*s,0,(float)Math.Sin(a)*.22f*s,yaw);}if(index<10){double a=(index-6)*Math.PI*.5+.4;return new ResourceSlot((float)Math.Cos(a)*.11f*s,.08f*s,(float)Math.Sin(a)*.11f*s,yaw);}return new ResourceSlot(index==10?-.035f:.035f,.16f,index==10?.025f:-.025f,yaw);}if(layout=="Ordered log stack"){if(style=="Barrel"){if(index==0)return new ResourceSlot(0,0,0,0);double a=(index-1)*Math.PI/4;return new ResourceSlot((float)Math.Cos(a)*.22f,0,(float)Math.Sin(a)*.22f,0);}int layer=0,p=index,c=style=="Crate"?3:5;while(p>=c){p-=c;layer++;if(style!="Crate")c--;}return new ResourceSlot((CentreFirst(p,c)-(c-1)*.5f)*(style=="Crate"?.21f:.28f),layer*(style=="Crate"?.17f:.22f),0,0);}if(layout=="Ordered bone stack"){int layer=index/6,i=index%6;return new ResourceSlot((i%3-1)*.22f,layer*.075f,(i/3-.5f)*.25f,layer%2==0?0:90);}if(layout=="Mixed seed stack"){int w=4,layer=0,p=index;while(p>=w*w){p-=w*w;w--;layer++;}float pitch=style=="Barrel"?.14f:.18f;return new ResourceSlot((CentreFirst(p%w,w)-(w-1)*.5f)*pitch,layer*.065f,(CentreFirst(p/w,w)-(w-1)*.5f)*pitch,MaterialFabricStackMath.Signed("Seeds",index,83)*180);}int per=layout=="Coin layers"?10:layout=="Mixed seed stack"?10:layout=="Mixed summoning stack"?5:layout=="Mixed reward stack"?7:10,level=index/per,spot=index%per;
// Spot 0 sits at the centre and later spots alternate either side. For Coin layers, index 13 is
// level 1, spot 3, step 2, twist 2·2π/10 + 0.43; Barrel shrinks the radius to 68%.
double twist=spot*2*Math.PI/per+level*.43;float radius=layout=="Coin layers"?.29f:layout=="Mixed seed stack"?.32f:layout=="Mixed summoning stack"?.3f:.31f;if(style=="Barrel")radius*=.68f;float lift=layout=="Coin layers"?.028f:layout=="Mixed seed stack"?.06f:.17f;if(spot==0)return new ResourceSlot(0,level*lift,0,level*25);twist=(spot%2==1?(spot+1)/2:per-spot/2)*2*Math.PI/per+level*.43;return new ResourceSlot((float)Math.Cos(twist)*radius,level*lift,(float)Math.Sin(twist)*radius,(float)(twist*180/Math.PI));}}}
