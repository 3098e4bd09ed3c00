/*
 * Derives label position and yaw from a container's bounds. Side 0 faces −Z, 1 faces +X, 2 faces
 * +Z and 3 faces −X; front labels sit at 60% of the height plus the offset, 0.035 outside the
 * face.
 */
namespace DynamicStorageMaterials;
static class StorageLabelPlacement{
 /// <summary>
 /// Moves distance along the chosen side's outward axis; an unknown side gives zero.
 /// </summary>
 internal static void Forward(int side,float distance,out float x,out float z){x=side==3?-distance:side==1?distance:0f;z=side==2?distance:side==0?-distance:0f;}
 /// <summary>
 /// Choice 1 and 2 mount on the −X and +X faces. Choice 3 lifts the label above the top near the
 /// back only for the Crate style.
 /// </summary>
 internal static void Anchor(string style,int choice,float minX,float maxX,float minY,float maxY,float minZ,float maxZ,float offset,out float x,out float y,out float z,out float yaw){x=(minX+maxX)*.5f;y=minY+(maxY-minY)*.6f+offset;z=minZ-.035f;yaw=0;if(choice==1){x=minX-.035f;z=(minZ+maxZ)*.5f;yaw=90;return;}if(choice==2){x=maxX+.035f;z=(minZ+maxZ)*.5f;yaw=-90;return;}if(choice==3&&style=="Crate"){y=maxY+.18f+offset;z=maxZ-.035f;}}
 /// <summary>
 /// Anchor 1 stays at 60% height, 0.08 outside the face; other anchors float above the top by the
 /// clearance. The inset of at most 0.035, or a quarter of the extent, keeps small boxes from being
 /// overshot, and anchor 3 uses the opposite face.
 /// </summary>
 internal static void Floating(int anchor,int side,float minX,float maxX,float minY,float maxY,float minZ,float maxZ,float offset,float clearance,out float x,out float y,out float z,out float yaw){x=(minX+maxX)*.5f;z=(minZ+maxZ)*.5f;y=anchor==1?minY+(maxY-minY)*.6f+offset:maxY+clearance+offset;yaw=side==3?90:side==2?180:side==1?-90:0;bool rear=anchor==3;float ox=System.Math.Min(.035f,System.Math.Max(0,maxX-minX)*.25f),oz=System.Math.Min(.035f,System.Math.Max(0,maxZ-minZ)*.25f);if(side==0)z=rear?maxZ-oz:anchor==1?minZ-.08f:minZ+oz;else if(side==1)x=rear?minX+ox:anchor==1?maxX+.08f:maxX-ox;else if(side==2)z=rear?minZ+oz:anchor==1?maxZ+.08f:maxZ-oz;else x=rear?maxX-ox:anchor==1?minX-.08f:minX+ox;}
 /// <summary>
 /// Non-finite input returns 0. When |x| equals |z|, the z axis wins.
 /// </summary>
 internal static int ClosestSide(float x,float z)=>!StorageViewerState.Finite(x)||!StorageViewerState.Finite(z)?0:(System.Math.Abs(x)>System.Math.Abs(z)?(x>=0?1:3):(z>0?2:0));
 /// <summary>
 /// On a Crate, mount 3 and above raise the label, and mount 4 also moves it inside the far face.
 /// </summary>
 internal static void Mounted(string style,int side,int mount,float minX,float maxX,float minY,float maxY,float minZ,float maxZ,float offset,out float x,out float y,out float z,out float yaw){Oriented(style,side,mount>=3,minX,maxX,minY,maxY,minZ,maxZ,offset,out x,out y,out z,out yaw);if(style!="Crate"||mount!=4)return;if(side==0)z=maxZ-.035f;else if(side==1)x=minX+.035f;else if(side==2)z=minZ+.035f;else if(side==3)x=maxX-.035f;}
 internal static void Oriented(string style,int side,bool raised,float minX,float maxX,float minY,float maxY,float minZ,float maxZ,float offset,out float x,out float y,out float z,out float yaw){x=(minX+maxX)*.5f;y=raised&&style=="Crate"?maxY+.18f+offset:minY+(maxY-minY)*.6f+offset;z=minZ-.035f;yaw=0;if(side==1){x=maxX+.035f;z=(minZ+maxZ)*.5f;yaw=-90;}else if(side==2){z=maxZ+.035f;yaw=180;}else if(side==3){x=minX-.035f;z=(minZ+maxZ)*.5f;yaw=90;}}
}
