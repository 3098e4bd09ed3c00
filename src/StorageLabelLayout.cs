/*
 * Turns measured title and count sizes into board dimensions and centred offsets for the text and
 * icon, using fixed margins and minimum sizes.
 */
using System;
namespace DynamicStorageMaterials;
static class StorageLabelLayout{
 internal const float TitleHeight=0.16f;
 internal const float CountHeight=0.11f;
 internal const float MaxTextWidth=1.80f;
 /// <summary>
 /// Both heights are floored at 0.001 to avoid dividing by zero. For example, a base of 0.16 over a
 /// reference of 0.32 gives 0.5.
 /// </summary>
 internal static float UnitScale(float referenceHeight,float baseHeight)=>Math.Max(0.001f,baseHeight)/Math.Max(0.001f,referenceHeight);
 /// <summary>
 /// Clamps to the range minimum..max(minimum, maximum). For example, 2.5 with a maximum of 1.8
 /// gives 1.8, and a negative width gives 0.45.
 /// </summary>
 internal static float ContentWidth(float naturalWidth,float maximum,float minimum=0.45f)=>Math.Max(minimum,Math.Min(Math.Max(minimum,maximum),Math.Max(0f,naturalWidth)));
 /// <summary>
 /// The title sits above the count and the icon sits on the left. For example, a title width of 1
 /// with an icon and no count gives a boardWidth of max(0.94, 1+0.24+0.16) = 1.4.
 /// </summary>
 internal static void Arrange(float titleWidth,float titleHeight,float countWidth,float countHeight,bool icon,bool count,out float boardWidth,out float boardHeight,out float titleX,out float titleY,out float countY,out float iconX){float width=Math.Max(0.45f,Math.Max(titleWidth,count?countWidth:0f));float iconWidth=icon?0.24f:0f;boardWidth=Math.Max(0.94f,width+iconWidth+TitleHeight);float stack=titleHeight+(count?countHeight+0.055f:0f);boardHeight=Math.Max(0.32f,Math.Max(stack,icon?0.18f:0f)+0.13f);titleX=iconWidth*0.5f;titleY=count?(countHeight+0.055f)*0.5f:0f;countY=-(titleHeight+0.055f)*0.5f;iconX=-(width+0.045f)*0.5f;}
 /// <summary>
 /// Placement 0 puts the icon-and-count group left of the title and 1 puts it right; 2 puts it
 /// above and 3 below. Inside the group the icon comes first, then the count, with a 0.04 gap only
 /// when both are shown.
 /// </summary>
 internal static void ArrangeGroup(float tw,float th,float cw,float ch,bool icon,bool count,int placement,float iconScale,out float width,out float height,out float tx,out float ty,out float cx,out float cy,out float ix,out float iy){tx=ty=cx=cy=ix=iy=0f;float iw=0.15f*iconScale,gap=icon&&count?0.04f:0f,group=(icon?iw:0f)+(count?cw:0f)+gap;float groupH=Math.Max(icon?iw:0f,count?ch:0f);float grp=0,grpv=0;if(!icon&&!count){width=tw+TitleHeight;height=th+0.13f;return;}if(placement<2){float s=placement==0?1:-1;tx=s*(group+0.08f)*0.5f;grp=-s*(tw+0.08f)*0.5f;width=tw+group+0.24f;height=Math.Max(th,groupH)+0.13f;}else{float s=placement==2?1:-1;ty=-s*(groupH+0.08f)*0.5f;grpv=s*(th+0.08f)*0.5f;width=Math.Max(tw,group)+TitleHeight;height=th+groupH+0.21f;}ix=grp-group*0.5f+iw*0.5f;iy=grpv;cx=grp-group*0.5f+(icon?iw+gap:0f)+cw*0.5f;cy=grpv;}
 /// <summary>
 /// Half the board height is projected by cos(tilt) and a small sin term is added, with a floor of
 /// 0.025. The result is scaled and 0.04 is added, so a board height of 0.32 with tilt 0 and scale
 /// 1 gives 0.2.
 /// </summary>
 internal static float RimClearance(float boardHeight,float scale,float tilt)=>0.04f+Math.Max(0.025f,boardHeight*0.5f*Math.Abs((float)Math.Cos(tilt*Math.PI/180d))+0.0125f*Math.Abs((float)Math.Sin(tilt*Math.PI/180d)))*scale;
}
